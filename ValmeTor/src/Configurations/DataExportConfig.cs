/*
 * Holds an export path and an hour, both nullable so either may stay unset.
 */
namespace ValmeTor.Configurations
{
    internal class DataExportConfig
    {
        public string? Path { get; set; }

        public int? Hour { get; set; }
    }
}
