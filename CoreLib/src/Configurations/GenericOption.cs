/*
 * Wraps a factory in Lazy<T>, so the factory runs only on the first Get and later calls reuse that
 * value thread-safely.
 */
using CoreLib.Abstractions;

namespace CoreLib.Configurations
{
    public class GenericOption<TOption> : IEnvOption<TOption>
    {
        private readonly Lazy<TOption> lazy;
        public GenericOption(Func<TOption> func)
        {
            this.lazy = new Lazy<TOption>(func);
        }
        public TOption Get()
        {
            return this.lazy.Value;
        }
    }
}
