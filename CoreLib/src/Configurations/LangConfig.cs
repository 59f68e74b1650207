/*
 * Settings object carrying a language name; Lang stays null until assigned.
 */
namespace CoreLib.Configurations
{
    public class LangConfig
    {
        public string Lang { get; set; } = null!;
    }
}
