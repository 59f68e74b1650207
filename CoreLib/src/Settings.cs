/*
 * Library-wide constants: the Serilog output template, a file size of 31·1024·1024 = 32,505,856,
 * 31 retained files, and zh-Hans as the default language.
 */
namespace CoreLib
{
    public static class Settings
    {
        public const string SERILOG_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{EventId:x8}] [{Properties:j}] [{ThreadId},{ThreadName}] {Message:lj}{NewLine}{Exception}";
        public const int SERILOG_FILE_SIZE = 31 * 1024 * 1024;
        public const int SERILOG_RETAINED_FILE_COUNT_LIMIT = 31;
        public const string DEFAULT_LANG = "zh-Hans";
    }
}
