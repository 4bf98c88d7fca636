// Stand-in for the GuardNet package, which the package registry here does not serve: only the
// member that this library calls.
using System;

namespace GuardNet
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Throws an <see cref="ArgumentNullException"/> for the named parameter when the value is null.
        /// </summary>
        /// <param name="value">value to check</param>
        /// <param name="name">parameter name</param>
        public static void NotNull(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }
    }
}
