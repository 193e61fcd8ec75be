/*
 * Locates another mod's API type by reflection at runtime, behind a retry throttle, an attempt
 * budget and a protocol check. A caller polls Due with the current time and, when it returns true,
 * calls Find with a source of loaded assemblies. Find uses Scan to search the candidate assemblies
 * first and then all of them, then reads a static ProtocolVersion from the type. Each definite
 * failure goes through GoInert, which runs the onInert callback and logs the reason once. Info and
 * Warning add a shared prefix and drop the message when no logger was given.
 */
using System;
using System.Reflection;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// The find-the-other-mod-once state held by every MoonContracts soft bridge.
    /// It looks the other mod's API type up on a throttle, checks the protocol version
    /// it exports, and turns the feature off for the run when that fails.
    /// </summary>
    internal sealed class BlacksiteSoftBridgeResolver
    {
        private const string LogPrefix = "[MoonContracts.Blacksite] ";

        private readonly string _apiTypeFullName;
        private readonly string _apiName;
        private readonly string[] _candidates;
        private readonly bool _nameEveryMatch;
        private readonly string _loadedVerb;
        private readonly int _protocol;
        private readonly float _retrySeconds;
        private readonly int _maximumAttempts;
        private readonly string _feature;
        private readonly string _absent;
        private readonly string _budgetSpent;
        private readonly Action<string> _info;
        private readonly Action<string> _warning;
        private readonly Action _onInert;

        /// <summary>
        /// Negative infinity lets the first Due call pass at any time.
        /// </summary>
        private float _nextAttemptAt = float.NegativeInfinity;
        private int _attempts;
        /// <summary>
        /// Keeps the scan exception warning to one per resolver.
        /// </summary>
        private bool _scanFailureLogged;

        internal BlacksiteSoftBridgeResolver(
            string apiTypeFullName,
            string[] candidates,
            bool nameEveryMatch,
            string loadedVerb,
            int protocol,
            float retrySeconds,
            int maximumAttempts,
            string feature,
            string absent,
            string budgetSpent,
            Action<string> info,
            Action<string> warning,
            Action onInert)
        {
            _apiTypeFullName = apiTypeFullName;
            // Keeps the text after the last dot: "A.B.Api" gives "Api". With no dot, LastIndexOf
            // gives -1 and the whole name is kept.
            _apiName = apiTypeFullName.Substring(apiTypeFullName.LastIndexOf('.') + 1);
            _candidates = candidates;
            _nameEveryMatch = nameEveryMatch;
            _loadedVerb = loadedVerb;
            _protocol = protocol;
            _retrySeconds = retrySeconds;
            _maximumAttempts = maximumAttempts;
            _feature = feature;
            _absent = absent;
            _budgetSpent = budgetSpent;
            _info = info;
            _warning = warning;
            _onInert = onInert;
        }

        internal bool IsInert { get; private set; }

        /// <summary>
        /// True when a lookup may run now, and advances the throttle. Calling this more
        /// often does not lengthen the wait.
        /// </summary>
        internal bool Due(float now)
        {
            // The next slot is set from the time of the granted call. With retrySeconds 5, calls
            // at 0, 3 and 5 return true, false, true.
            if (now < _nextAttemptAt) return false;
            _nextAttemptAt = now + _retrySeconds;
            return true;
        }

        /// <summary>
        /// The API type, or null when a lookup failed. A lookup that finds a loaded
        /// candidate without the type, or a type with the wrong protocol, goes inert;
        /// one that finds no candidate counts against the budget.
        /// </summary>
        internal Type Find(Func<Assembly[]> loadedAssemblies)
        {
            Type apiType = Scan(loadedAssemblies, out string loaded);

            if (apiType == null)
            {
                // Every null scan counts, including those that go inert.
                _attempts++;

                // A loaded candidate that lacks the type goes inert at once, before the budget
                // check. Only the first plain miss logs the not-bound message, so later retries
                // stay quiet until the budget runs out.
                if (loaded != null)
                    GoInert(loaded + " " + _loadedVerb + ", but no loaded assembly exposes " + _apiTypeFullName);
                else if (_attempts >= _maximumAttempts)
                    GoInert(_budgetSpent);
                else if (_attempts == 1)
                    Info(string.Format(
                        "{0} not bound yet: {1}; it stays off after {2} throttled lookups.",
                        _feature, _absent, _maximumAttempts));

                return null;
            }

            // A found type still yields null, and the resolver goes inert, when its protocol is
            // unreadable or differs. Only an exact match returns the type.
            if (!TryReadProtocolVersion(apiType, out int foreignProtocol))
                GoInert(_apiName + " exposes no readable ProtocolVersion");
            else if (foreignProtocol != _protocol)
                GoInert(string.Format(
                    "{0} speaks protocol {1}, this build understands only {2}",
                    _apiName, foreignProtocol, _protocol));
            else
                return apiType;

            return null;
        }

        internal void GoInert(string reason)
        {
            // Repeat calls are ignored, so onInert runs and the reason is logged once.
            if (IsInert) return;
            IsInert = true;
            _onInert();
            Info(_feature + " stays off: " + reason + ".");
        }

        internal void Info(string message)
        {
            // A null logger means no output.
            _info?.Invoke(LogPrefix + message);
        }

        internal void Warning(string message)
        {
            _warning?.Invoke(LogPrefix + message);
        }

        /// <summary>
        /// The API type, looked up first in the loaded candidate assemblies, then in every
        /// loaded assembly. <paramref name="loaded"/> names the candidates that are loaded.
        /// </summary>
        private Type Scan(Func<Assembly[]> loadedAssemblies, out string loaded)
        {
            // Assigned before the try, so the out value is set even when the scan throws.
            loaded = null;

            try
            {
                Assembly[] assemblies = loadedAssemblies();
                Type apiType = null;

                // Candidates are searched in their given order. With _nameEveryMatch, later loaded
                // candidates are joined with " and ", and the loop continues after a hit so the
                // message names them all.
                foreach (string simpleName in _candidates)
                {
                    for (int i = 0; i < assemblies.Length; i++)
                    {
                        if (!HasSimpleName(assemblies[i], simpleName)) continue;

                        if (loaded == null) loaded = simpleName;
                        else if (_nameEveryMatch) loaded += " and " + simpleName;

                        // The first assembly that exposes the type is kept.
                        if (apiType == null)
                            apiType = assemblies[i].GetType(_apiTypeFullName, throwOnError: false);

                        if (apiType != null && !_nameEveryMatch) return apiType;
                    }
                }

                if (apiType != null) return apiType;

                // Falls back to every loaded assembly; the first match in array order wins.
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Type found = assemblies[i].GetType(_apiTypeFullName, throwOnError: false);
                    if (found != null) return found;
                }
            }
            catch (Exception ex)
            {
                // A throwing scan returns null like a miss, so Find counts it; only the first
                // exception is logged.
                if (!_scanFailureLogged)
                {
                    _scanFailureLogged = true;
                    Warning(string.Format(
                        "Scanning loaded assemblies for {0} threw: {1}. Logged once.", _apiTypeFullName, ex));
                }
            }

            return null;
        }

        private static bool HasSimpleName(Assembly assembly, string simpleName)
        {
            string fullName = assembly.FullName;

            // The simple name must be a prefix of FullName followed directly by a comma, compared
            // ordinally and case-sensitively. So "Foo" matches "Foo, Version=…" but not "FooBar,
            // …".
            return fullName != null
                   && fullName.Length > simpleName.Length
                   && fullName[simpleName.Length] == ','
                   && string.CompareOrdinal(fullName, 0, simpleName, 0, simpleName.Length) == 0;
        }

        private static bool TryReadProtocolVersion(Type apiType, out int protocol)
        {
            protocol = 0;

            try
            {
                FieldInfo field = apiType.GetField(
                    "ProtocolVersion",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (field == null) return false;

                // A const is read from metadata with GetRawConstantValue; any other static field
                // is read with GetValue(null).
                object value = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                // Only a boxed int counts; a long or string field is treated as unreadable.
                if (!(value is int version)) return false;

                protocol = version;
                return true;
            }
            catch
            {
                // A reflection exception also reads as no protocol, which sends Find to GoInert.
                return false;
            }
        }
    }
}
