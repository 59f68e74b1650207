/*
 * Appends to, reads and deletes text files in the cache directory named by the CacheConfig option.
 * Each operation catches any exception, logs a warning with the file name and carries on, so
 * callers get no error signal. A failed append or delete does nothing, and a failed read returns
 * an empty array.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text;
using CoreLib.Configurations;
using CoreLib.Abstractions;

namespace CoreLib.Utils
{
    /// <summary>
    /// 缓存文件助手类
    /// </summary>
    public class CacheFilesHelper
    {
        private readonly ILogger<CacheFilesHelper> logger;
        private readonly IEnvOption<CacheConfig> dbConfig;

        public CacheFilesHelper(ILogger<CacheFilesHelper> logger, IEnvOption<CacheConfig> dbConfig)
        {
            this.logger = logger;
            this.dbConfig = dbConfig;
        }

        /// <summary>
        /// 将字符串追加到指定文件名的文本文件，每次自动添加换行符在追加的末尾
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="content">文件内容</param>
        public void AppendToFile(string fileName,
                             string content)
        {
            // The directory is read from the option on every call, not cached in the constructor.
            var path = Path.Combine(dbConfig.Get().CachePath, fileName);

            var sb = new StringBuilder(content);
            // The newline after the content makes each call add one line. AppendAllText creates a
            // missing file, but the directory must already exist.
            sb.AppendLine();

            try
            {
                File.AppendAllText(path, sb.ToString());
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "AppendToFile {a0} failed!", fileName);
                return;
            }
        }

        /// <summary>
        /// 读取指定文件中的所有行并以数组形式返回，空行也会作为一个行数据
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <returns>文件中的全部行</returns>
        public string[] ReadAllFileLine(string fileName)
        {
            string path = Path.Combine(dbConfig.Get().CachePath, fileName);
            logger.LogTrace("CacheFilesHelper.ReadAllFileLine {0}", path);
            try
            {
                // A missing file throws here and ends up as an empty array, which looks the same
                // as an existing empty file.
                return File.ReadAllLines(path);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "ReadAllFileLine {a0} failed!", fileName);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// 清空文件内容
        /// 建议定时执行一次，清空过大的文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        public void ClearFile(string fileName)
        {
            string path = Path.Combine(dbConfig.Get().CachePath, fileName);
            logger.LogTrace("CacheFilesHelper.ClearFile {0}", path);
            try
            {
                // The file is deleted rather than truncated, and the next append creates it again.
                // Deleting a file that does not exist does not throw.
                File.Delete(path);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "ClearFile {a0} failed!", fileName);
                return;
            }
        }
    }
}
