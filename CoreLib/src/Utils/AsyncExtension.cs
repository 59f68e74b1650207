using System;
using System.Threading.Tasks;

namespace CoreLib.Utils
{
    /// <summary>
    /// Each call queues the delegate on the thread pool through Task.Run. Exceptions surface
    /// through the returned Task.
    /// </summary>
    public static class AsyncExtension
    {
        /// <summary>
        /// 开启线程执行方法
        /// </summary>
        /// <param name="action">要执行的方法</param>
        /// <returns></returns>
        public static Task Async(this Action action) => Task.Run(action);

        /// <summary>
        /// 开启线程执行方法
        /// </summary>
        /// <param name="func">要执行的方法</param>
        /// <returns></returns>
        public static Task<T> Async<T>(this Func<T> func) => Task.Run(func);
    }
}
