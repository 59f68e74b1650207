/*
 * Loads and saves JSON option files under a relative config folder. Each file is tracked under a
 * caller-chosen key in a concurrent map. Every entry is a loader that starts reading and
 * deserializing its file on the thread pool as soon as it is created. Getters await the loader's
 * current task. Saves serialize an object to disk and then start a fresh load, and reloads wait
 * for the current load before starting another.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using CoreLib.Events;


namespace CoreLib.Configurations
{
    public class ConfigHelper
    {
        /// <summary>
        /// Paths are combined under this relative folder, so file access resolves against the
        /// process's current working directory.
        /// </summary>
        public const string CONFIG_DIR = "config";

        /// <summary>
        /// Registering the same key again replaces the earlier loader, and the replaced loader's
        /// pending load is simply dropped from the map.
        /// </summary>
        private ConcurrentDictionary<string, IExtendedConfigTask> extendedConfigFileTask;

        /// <summary>
        /// Non-generic view of ExtendedConfigTask&lt;T&gt;, so loaders for different option types
        /// can share one dictionary; the typed methods check the requested type against T at run
        /// time.
        /// </summary>
        private interface IExtendedConfigTask
        {
            public Encoding Encoding { get; }
            Task<TOption> GetOption<TOption>()
                where TOption : class;
            Task SetOption<TOption>(TOption option)
                where TOption : class;
            Task SetOption(JsonDocument option);
            Task Reload();
        }

        public ConfigHelper()
        {
            this.extendedConfigFileTask = new();
        }

        /// <summary>
        /// Returns the shared static instance used when serializing saved files.
        /// </summary>
        public static JsonSerializerOptions JsonOptions { get => jsonOptions; }

        /// <summary>
        ///  添加扩展配置文件
        /// </summary>
        /// <param name="key">配置键</param>
        /// <param name="path">配置文件路径(相对路径)</param>
        /// <param name="optional">可选的</param>
        /// <param name="encoding">编码</param>
        public void AddJsonFileConfig<TOption>(string key, string path, bool optional = true, Encoding encoding = null!)
            where TOption : class
        {

            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Can not be null or empty", nameof(key));
            }

            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Can not be null or empty", nameof(path));
            }

            // Example: "app.json" becomes "config/app.json" with the platform separator; a rooted
            // path replaces the folder entirely, per Path.Combine.
            string combinePath = Path.Combine(CONFIG_DIR, path);

            // Only a required file is checked up front; a missing optional file later loads as
            // null.
            if (!File.Exists(combinePath) && !optional) { throw new FileNotFoundException(combinePath); }

            // Constructing the loader already starts the background read.
            ExtendedConfigTask<TOption> newLoadTask = new(combinePath, encoding, optional);
            this.extendedConfigFileTask.AddOrUpdate(key, newLoadTask, (k, v) =>
            {
                return newLoadTask;
            });
        }

        /// <summary>
        /// 异步获取配置
        /// </summary>
        /// <param name="key">配置键</param>
        public async Task<TOption> GetJsonFileConfigAsync<TOption>(string key)
            where TOption : class
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Can not be null or empty", nameof(key));
            }

            if (this.extendedConfigFileTask.TryGetValue(key, out var v))
            {
                // Awaits whatever load task is current and throws if TOption is neither T nor a
                // base class of T.
                return await v.GetOption<TOption>().ConfigureAwait(false);
            }

            throw new KeyNotFoundException("Can not find config file " + key);
        }

        /// <summary>
        /// If the key is unknown, a required loader is registered for newFilePath under config (or
        /// key + ".json" when that is empty), and the object from optionCreator is written.
        /// optionSetter is not applied in that case.
        /// </summary>
        public async Task SaveJsonFileConfigAsync<TOption>(string key,
            Action<TOption> optionSetter,
            string newFilePath,
            Func<TOption> optionCreator,
            Encoding encoding = null!)
            where TOption : class
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Can not be null or empty", nameof(key));
            }
            if (optionSetter == null)
            {
                throw new ArgumentNullException("Can not be null or empty", nameof(optionSetter));
            }
            if (this.extendedConfigFileTask.TryGetValue(key, out var val))
            {
                // Goes through the public getter, so a faulted load, such as a missing required
                // file, surfaces here as an exception.
                var option = await GetJsonFileConfigAsync<TOption>(key);
                if (option == null)
                {
                    // A null loaded value is replaced by a fresh object from optionCreator, and
                    // optionSetter is not run on it.
                    await val.SetOption(this.NewOption(optionCreator));
                }
                else
                {
                    optionSetter(option);
                    // Writes the mutated object back, which also starts a fresh load from disk.
                    await val.SetOption(option);
                }
            }
            else
            {
                var option = this.NewOption(optionCreator);

                // Created as required; its first background load may fault because the file may
                // not exist yet, but SetOption below replaces that task after writing the file.
                ExtendedConfigTask<TOption> newLoadTask = new(
                    Path.Combine(CONFIG_DIR, string.IsNullOrEmpty(newFilePath) ? key + ".json" : newFilePath),
                    encoding,
                    false);
                this.extendedConfigFileTask.AddOrUpdate(key, newLoadTask, (k, v) =>
                {
                    return newLoadTask;
                });

                await newLoadTask.SetOption(option);
            }

        }

        public async Task ReloadJsonFile(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Can not be null or empty", nameof(key));
            }

            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Can not be null or empty", nameof(key));
            }

            if (this.extendedConfigFileTask.TryGetValue(key, out var val))
            {
                await val.Reload().ConfigureAwait(false);
            }
            else
            {
                throw new KeyNotFoundException("Can not find config file " + key);
            }
        }

        private TOption NewOption<TOption>(Func<TOption> optionCreator)
            where TOption : class
        {
            if (optionCreator == null)
            {
                throw new ArgumentNullException("Can not be null or empty", nameof(optionCreator));
            }
            return optionCreator();
        }

        /// <summary>
        /// Owns one file: its path, whether it may be absent, its encoding, and the task for the
        /// latest load; T is fixed at registration.
        /// </summary>
        class ExtendedConfigTask<T> : IExtendedConfigTask where T : class
        {
            private readonly string filePath;

            private readonly bool optional;

            Encoding encoding;
            public ExtendedConfigTask(string filePath, Encoding encoding, bool optional)
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentException("message", nameof(filePath));
                }

                // Defaults to UTF-8 without a byte-order mark, used for both reading and writing.
                this.encoding = encoding ?? new UTF8Encoding(false);

                this.filePath = filePath;
                this.optional = optional;
                // Starts the first read immediately, so the constructor does not wait on I/O.
                this.loadTask = Task.Run(LoadConfigAsync);
            }

            /// <summary>
            /// Replaced after each save or reload; a caller gets whichever task is current when it
            /// asks, so a read racing a save may see the old value.
            /// </summary>
            public Task<T> loadTask { get; set; }

            public Encoding Encoding => this.encoding;

            public async Task<TOption> GetOption<TOption>() where TOption : class
            {
                // IsSubclassOf ignores interfaces. With T = Derived, TOption = Derived or Base
                // passes, while an interface that Derived implements throws.
                if (typeof(T) == typeof(TOption) || typeof(T).IsSubclassOf(typeof(TOption)))
                {
                    var option = await this.loadTask.ConfigureAwait(false);
                    // Yields null when an optional file was missing.
                    return option as TOption;
                }
                else
                {
                    throw new Exception(typeof(TOption).FullName + " can not cast to " + typeof(T).FullName);
                }
            }

            public async Task SetOption<TOption>(TOption option) where TOption : class
            {
                if (typeof(T) == typeof(TOption) || typeof(T).IsSubclassOf(typeof(TOption)))
                {
                    await Task.Run(() =>
                    {
                        // Creates the target folder first, so the write still works when the
                        // folder does not exist yet.
                        var fileDir = Path.GetDirectoryName(this.filePath);
                        if (fileDir != null && !Directory.Exists(fileDir))
                        {
                            Directory.CreateDirectory(fileDir);
                        }
                        // Serialized indented, with null properties omitted and relaxed escaping.
                        var str = JsonSerializer.Serialize(option, jsonOptions);
                        File.WriteAllText(this.filePath, str, this.encoding);
                    });
                    // Reloads from disk after writing, so later reads return the deserialized file
                    // content rather than the object passed in.
                    this.loadTask = Task.Run(LoadConfigAsync);
                }
                else
                {
                    throw new Exception(typeof(TOption).FullName + " can not cast to " + typeof(T).FullName);
                }
            }
            /// <summary>
            /// Writes a raw JSON document regardless of T and then reloads it; if the text cannot
            /// be deserialized into T, the new load faults and the next GetOption throws.
            /// </summary>
            public async Task SetOption(JsonDocument option)
            {
                if (option == null)
                {
                    throw new Exception("option can not be null!");
                }

                await Task.Run(() =>
                  {
                      var fileDir = Path.GetDirectoryName(this.filePath);
                      if (fileDir != null && !Directory.Exists(fileDir))
                      {
                          Directory.CreateDirectory(fileDir);
                      }
                      var str = JsonSerializer.Serialize(option, jsonOptions);
                      File.WriteAllText(this.filePath, str, this.encoding);
                  });
                this.loadTask = Task.Run(LoadConfigAsync);
            }

            public async Task Reload()
            {
                // Waits for the current load first; if that load faulted, its exception propagates
                // here and no new load is started.
                await this.loadTask;
                this.loadTask = Task.Run(LoadConfigAsync);
            }

            /// <summary>
            /// A missing optional file yields null, and a missing required one faults the task with
            /// FileNotFoundException. Deserialization uses default serializer options, not
            /// jsonOptions.
            /// </summary>
            private Task<T> LoadConfigAsync()
            {
                return Task.Run(() =>
                {
                    if (!File.Exists(this.filePath))
                    {
                        if (!optional) throw new FileNotFoundException(this.filePath);
                        else return default;
                    }
                    var data = File.ReadAllText(this.filePath, this.encoding);
                    return JsonSerializer.Deserialize<T>(data);
                });
            }
        }

        /// <summary>
        /// Write-side options only; because null properties are dropped from saved files, they come
        /// back on read as whatever the type initializes them to.
        /// </summary>
        private static JsonSerializerOptions jsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            IncludeFields = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }
}
