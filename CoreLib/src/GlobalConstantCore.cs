/*
 * Defines process exit codes in the 10001 to 10005 range and reads typed values from environment
 * variables. The generic reader converts the raw string with the TypeDescriptor converter for T,
 * and returns the caller's default when the variable is unset or empty. The string overload builds
 * on it to insert the value into a format string.
 */
using System;
using System.ComponentModel;

namespace CoreLib
{
    public class GlobalConstantCore
    {
        #region 全局退出代码
        /// <summary>
        /// 程序正在运行
        /// </summary>
        public const int EXITCODE_APP_ALREADY_RUNNING = 10001;

        /// <summary>
        /// 命令行参数不正确
        /// </summary>
        public const int EXITCODE_APP_ARGS_INVALID = 10002;

        /// <summary>
        /// 程序初始化错误
        /// </summary>
        public const int EXITCODE_APP_INIT_ERROR = 10003;

        /// <summary>
        /// 程序启动错误
        /// </summary>
        public const int EXITCODE_APP_START_ERROR = 10004;

        /// <summary>
        /// 程序升级重启
        /// </summary>
        public const int EXITCODE_APP_UPGRADE = 10005;
        #endregion

        /// <summary>
        /// 从环境变量中取出指定值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <returns></returns>
        public static T GetEnvironmentVariable<T>(string key, T defaultValue = default)
        {
            // A null or empty key throws before the environment is read.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            var value = Environment.GetEnvironmentVariable(key);

            // Unset and empty values both return defaultValue directly, so the default never goes
            // through the converter.
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            // Text the converter cannot parse, such as "abc" for int, makes ConvertFrom throw
            // instead of returning defaultValue.
            var converter = TypeDescriptor.GetConverter(typeof(T));
            return (T)converter.ConvertFrom(value);
        }

        /// <summary>
        /// 从环境变量中取出值，并使用格式化字符串拼接成新的字符串
        /// </summary>
        /// <param name="key">环境变量键名</param>
        /// <param name="format">格式化字符串，例如 "NoticeUrl/device/{0}"</param>
        /// <param name="defaultValue">默认值（当环境变量不存在时返回）</param>
        /// <returns>拼接后的字符串，若环境变量不存在则返回默认值</returns>
        public static string GetEnvironmentVariable(
            string key,
            string format,
            string defaultValue = "")
        {
            // The generic default is null here, so an unset variable falls through to defaultValue
            // below.
            var str = GetEnvironmentVariable<string>(key);

            if (string.IsNullOrEmpty(str))
            {
                return defaultValue;
            }

            // Example: with the variable set to "42" and format "NoticeUrl/device/{0}", the result
            // is "NoticeUrl/device/42".
            return string.Format(format, str);
        }
    }
}
