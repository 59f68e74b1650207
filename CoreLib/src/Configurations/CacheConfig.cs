/*
 * Sets up a cache folder when CachePath is set: it builds "<common application
 * data>/<value>/Cache" and creates it, so the path exists afterwards, while an unset CachePath
 * stays ".".
 */
namespace CoreLib.Configurations;

public class CacheConfig
{
    private string cachePath = ".";

    public string CachePath
    {
        get => cachePath;
        init
        {
            var appPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            cachePath = Path.Combine(appPath, value, "Cache");

            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }
            
            Directory.CreateDirectory(cachePath);
        }
    }
}
