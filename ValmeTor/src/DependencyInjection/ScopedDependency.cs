/*
 * Holds a required scope name and throws ArgumentNullException when it is null.
 */
using System;

using ValmeTor.DependencyInjection;

namespace ValmeTor.DependencyInjection
{
    internal class ScopedDependency : IScopedDependency
    {
        public ScopedDependency(string scope)
        {
            Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        }

        public string Scope { get; }
    }
}
