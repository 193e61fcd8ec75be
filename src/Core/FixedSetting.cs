namespace TelviVia.Core
{
    /// <summary>
    /// Companion-authored setting whose value is supplied at construction.
    /// </summary>
    public sealed class FixedSetting<T>
    {
        public FixedSetting(T value)
        {
            Value = value;
        }

        /// <summary>
        /// The setter is public, so the value can still be replaced after construction.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Static factory used at the knob declaration site.
    /// </summary>
    public static class FixedSetting
    {
        /// <summary>
        /// Lets T be inferred from the argument.
        /// </summary>
        public static FixedSetting<T> Of<T>(T value) => new FixedSetting<T>(value);
    }
}
