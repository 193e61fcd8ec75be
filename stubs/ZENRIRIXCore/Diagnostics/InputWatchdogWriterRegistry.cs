// Stands in for the ZENRIRIXCore shared library: the methods modules declare as writers of the local player's input-lock state, for the input watchdog to attribute.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Diagnostics
{
    /// <summary>One method, on its owning type, that writes the watched input state, and the feature it belongs to.</summary>
    public sealed class InputWatchdogWriterTarget
    {
        public InputWatchdogWriterTarget(Type owner, string methodName, string featureLabel)
        {
            Owner = owner ?? throw new ArgumentNullException(nameof(owner));
            MethodName = methodName ?? throw new ArgumentNullException(nameof(methodName));
            FeatureLabel = featureLabel ?? string.Empty;
        }

        public Type Owner { get; }

        public string MethodName { get; }

        public string FeatureLabel { get; }
    }

    public static class InputWatchdogWriterRegistry
    {
        private static readonly List<InputWatchdogWriterTarget> Registered = new List<InputWatchdogWriterTarget>();

        /// <summary>Raised for each target registered after a listener subscribed.</summary>
        public static event Action<InputWatchdogWriterTarget> TargetRegistered;

        public static IReadOnlyList<InputWatchdogWriterTarget> Targets => Registered;
    }
}
