/*
 * Holds a storage path, nullable so the setting may be left unset.
 */
namespace ValmeTor.Configurations
{
    internal class DataStorageConfig
    {
        public string? Path { get; set; }
    }
}
