/*
 * Holds a poll interval, nullable so the setting may be left unset.
 */
namespace ValmeTor.Configurations
{
    internal class PollDataConfig
    {
        public int? PollInterval { get; set; }
    }
}
