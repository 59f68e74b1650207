using System;
using System.Threading;

namespace CoreLib.Utils
{
    public static class CancellationTokenSourceExtension
    {
        /// <summary>
        /// 创建包含延时取消令牌的令牌源
        /// </summary>
        /// <param name="delay"></param>
        /// <returns></returns>
        public static CancellationTokenSource CreateDelay(TimeSpan? delay = null) => new CancellationTokenSource(delay ?? TimeSpan.FromSeconds(5));

        /// <summary>
        /// 创建包含延时取消令牌的令牌源（与 <paramref name="token"/> 取消令牌关联）
        /// </summary>
        /// <param name="token">取消令牌</param>
        /// <param name="delay"></param>
        /// <returns></returns>
        public static CancellationTokenSource CreateDelay(CancellationToken token, TimeSpan? delay = null) => CancellationTokenSource.CreateLinkedTokenSource(CreateDelay(delay).Token, token);

        /// <summary>
        /// 创建包含延时取消令牌的取消令牌
        /// </summary>
        /// <param name="delay"></param>
        /// <returns></returns>
        public static CancellationToken CreateDelayToken(TimeSpan? delay = null) => CreateDelay(delay).Token;

        /// <summary>
        /// 创建包含延时取消令牌的取消令牌（与 <paramref name="token"/> 取消令牌关联）
        /// </summary>
        /// <param name="token">取消令牌</param>
        /// <param name="delay"></param>
        /// <returns></returns>
        public static CancellationToken CreateDelayToken(CancellationToken token, TimeSpan? delay = null)
        {
            // Only the token leaves here, so the source releases itself once it has cancelled,
            // at the latest when the delay runs out; that also drops its hold on token.
            var source = CreateDelay(token, delay);
            source.Token.Register(source.Dispose);
            return source.Token;
        }

        /// <summary>
        /// 创建无限期取消令牌
        /// </summary>
        /// <returns></returns>
        public static CancellationToken CreateInfinteToken() => new CancellationTokenSource().Token;
    }
}
