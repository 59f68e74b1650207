/*
 * Internal settings object holding one flag, Json, which is off by default.
 */
namespace CoreLib.Configurations
{
    internal class FileLoggingConfiguration
    {
        public bool Json { get; set; } = false;
    }
}
