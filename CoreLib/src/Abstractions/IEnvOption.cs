/*
 * Read-only option source; the out modifier lets an IEnvOption<Derived> be used where
 * IEnvOption<Base> is expected.
 */
namespace CoreLib.Abstractions
{
    public interface IEnvOption<out TOption>
    {
        public TOption Get();
    }
}
