/*
 * Provides one lazily created process-wide instance per T. Each instance holds an extra object and
 * a set of named on/off switches, guarded by a single lock. GlobalHelper fixes T to
 * BaseGlobalHelperExtraObject, which creates a container host whose setup callback captures a
 * logger, and which offers language switching with a change event. A switch name is added to the
 * dictionary on its first Set and stays there afterwards.
 */
using CoreLib.Abstractions;
using CoreLib.Configurations;
using CoreLib.DependencyInjection;
using CoreLib.Resources.Language;
using CoreLib.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Threading.Channels;

namespace CoreLib
{
    public sealed class GlobalHelper : GlobalHelperCore<BaseGlobalHelperExtraObject>
    {
        /// <summary>
        /// 开关_加载文件
        /// </summary>
        public const string SWITCH_LOAD = "LOAD";

        /// <summary>
        /// 主窗体
        /// </summary>
        public const string MAIN_WINDOW = "MAIN_WINDOW";

        public static readonly string[] DIALOGs = new string[]
        {
            MAIN_WINDOW
        };
    }

    public class BaseGlobalHelperExtraObject
    {
        /// <summary>
        /// Stays null until the container host runs the callback passed in the constructor.
        /// </summary>
        private ILogger logger;

        public BaseGlobalHelperExtraObject()
        {
            ContainerHost = new AutofacContainerHost(c =>
            {
                // The callback's argument is cast to IOCContainerHost so that
                // ILogger<GlobalHelper> can be resolved from it.
                logger = ((IOCContainerHost)c).Resolve<ILogger<GlobalHelper>>();
            });
        }

        public EventHandler<string> LanguageChanged
        {
            get; set;
        }

        public IOCContainerHost ContainerHost { get; }

        /// <summary>
        /// Until the logger is resolved, each access returns a new EmptyLogger, so callers never
        /// get null.
        /// </summary>
        public ILogger Logger => logger ?? new Logging.EmptyLogger();

        public void SetLanguage(string lang)
        {
            // The culture is set before the event is raised, so handlers already read resources in
            // the new language. An unknown culture name throws here, and then the event is not
            // raised.
            Resources.Language.Resources.Culture = new CultureInfo(lang);
            LanguageChanged?.Invoke(this, lang);
        }
    }

    public class GlobalHelperCore<T> where T : new()
    {
        public static GlobalHelperCore<T> Default => lazy.Value;

        public T ExtraObject { get; }

        /// <summary>
        /// Lazy's default thread-safety mode builds a single instance even when several threads ask
        /// for Default at the same time.
        /// </summary>
        private static readonly Lazy<GlobalHelperCore<T>> lazy =
            new Lazy<GlobalHelperCore<T>>(() => new GlobalHelperCore<T>());

        /// <summary>
        /// All reads and writes of switches take this lock, because Dictionary is not safe for
        /// concurrent use.
        /// </summary>
        private object switchLock = new object();

        private IDictionary<string, bool> switches
            = new Dictionary<string, bool>();

        protected GlobalHelperCore()
        {
            // Relies on the new() constraint on T.
            ExtraObject = Activator.CreateInstance<T>();
        }

        public bool CheckSwitch(params string[] names)
        {
            return CheckSwitchCore(names);
        }

        public bool SetSwitch(string name)
        {
            return SetSwitchCore(name);
        }

        public bool CloseSwitch(string name)
        {
            return CloseSwitchCore(name);
        }

        #region 开关检查
        /// <summary>
        /// 内部开关方法
        /// </summary>
        /// <param name="names">开关名称</param>
        /// <returns></returns>
        private bool CheckSwitchCore(params string[] names)
        {
            // Returns true if any listed switch is on. Unknown names count as off, and an empty
            // list gives false. Example: A on and B unknown gives true.
            lock (switchLock)
            {
                var flag = false;

                foreach (var name in names)
                {
                    switches.TryGetValue(name, out var flagSwitch);
                    flag = flag || flagSwitch;
                }

                return flag;
            }
        }

        /// <summary>
        /// 设置开关
        /// </summary>
        /// <param name="name">开关名称</param>
        /// <returns></returns>
        private bool SetSwitchCore(string name)
        {
            lock (switchLock)
            {
                // Returns false only when the switch is already on, so a true result means this
                // call turned it on.
                if (switches.TryGetValue(name, out var flag))
                {
                    if (flag)
                    {
                        return false;
                    }

                    switches[name] = true;
                    return true;
                }

                switches.Add(name, true);
                return true;
            }
        }

        /// <summary>
        /// 关闭开关
        /// </summary>
        /// <param name="name">开关名称</param>
        /// <returns></returns>
        private bool CloseSwitchCore(string name)
        {
            lock (switchLock)
            {
                // Returns false only when the switch exists and is already off. An unknown name
                // returns true and adds no entry.
                if (switches.TryGetValue(name, out var flag))
                {
                    if (!flag)
                    {
                        return false;
                    }

                    switches[name] = false;
                    return true;
                }

                return true;
            }
        }

        #endregion
    }
}
