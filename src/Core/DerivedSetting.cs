using System;

namespace TelviVia.Core
{
    /// <summary>
    /// Companion-authored setting computed at read time, never stored.
    /// It cannot be assigned.
    /// </summary>
    public sealed class DerivedSetting<T>
    {
        private readonly Func<T> _get;

        public DerivedSetting(Func<T> get)
        {
            _get = get;
        }

        /// <summary>
        /// Invokes the delegate on every read, so a null delegate fails here, not at construction.
        /// </summary>
        public T Value => _get();
    }
}
