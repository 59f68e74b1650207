namespace CoreLib.NativeClasses
{
    public static class Shell32Helper
    {
        /// <summary>
        /// Moves every file and folder inside <paramref name="from"/> into <paramref name="to"/>,
        /// replacing files of the same name; returns false when any of it fails or, as the shell's
        /// move does, when <paramref name="to"/> is <paramref name="from"/> or lies inside it.
        /// </summary>
        public static bool MoveDirectoryContent(string from, string to)
        {
            try
            {
                var source = new DirectoryInfo(from);
                if ((Path.TrimEndingDirectorySeparator(Path.GetFullPath(to)) + Path.DirectorySeparatorChar)
                    .StartsWith(Path.TrimEndingDirectorySeparator(source.FullName) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return false;
                Directory.CreateDirectory(to);
                foreach (var file in source.GetFiles())
                    file.MoveTo(Path.Combine(to, file.Name), true);
                foreach (var dir in source.GetDirectories())
                {
                    if (!MoveDirectoryContent(dir.FullName, Path.Combine(to, dir.Name)))
                        return false;
                    dir.Delete();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
