/*
 * Exposes a read-only Scope string that every implementing dependency must supply.
 */
namespace ValmeTor.DependencyInjection;

public interface IScopedDependency
{
    string Scope { get; }
}
