/*
 * Disposes through MethodExtensions.TryDo. The null-conditional call skips a null target.
 */
using System;

namespace CoreLib.Utils
{
    public static class DisposeExtension
    {
        public static void TryDispose(this IDisposable action)
        {
            MethodExtensions.TryDo(() => action?.Dispose());
        }
    }
}
