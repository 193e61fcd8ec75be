// Stands in for the Interactive Terminal API plug-in (InteractiveTerminalAPI): the registry of interactive terminal applications by command.
using System;
using System.Collections.Generic;
using InteractiveTerminalAPI.UI.Application;
using UnityEngine;
using Object = UnityEngine.Object;

namespace InteractiveTerminalAPI.UI
{
    public static class InteractiveTerminalManager
    {
        // Command as registered -> the application it opens.
        private static readonly Dictionary<string, Func<InteractiveTerminalApplication>> registeredApplications =
            new Dictionary<string, Func<InteractiveTerminalApplication>>();

        // Lowercased command -> whether it must be typed in its registered case.
        private static readonly Dictionary<string, bool> commandSensitive = new Dictionary<string, bool>();

        /// <summary>Registers <typeparamref name="T"/>, kept on its own object, to open when the command is typed.</summary>
        public static void RegisterApplication<T>(string command, bool caseSensitive = false) where T : InteractiveTerminalApplication
        {
            var holder = new GameObject("InteractiveTerminalApplication " + command);
            Object.DontDestroyOnLoad(holder);
            holder.AddComponent<T>();
            registeredApplications[command] = () => holder.GetComponent<T>();
            commandSensitive[command.ToLower()] = caseSensitive;
        }

        public static bool ContainsApplication(string command) => Find(command) != null;

        /// <summary>Opens the application the command names on the terminal; null when none does.</summary>
        internal static TerminalNode Open(Terminal terminal, string command)
        {
            InteractiveTerminalApplication application = Find(command)?.Invoke();
            return application != null ? application.Open(terminal) : null;
        }

        private static Func<InteractiveTerminalApplication> Find(string command)
        {
            if (string.IsNullOrEmpty(command)) return null;
            if (registeredApplications.TryGetValue(command, out Func<InteractiveTerminalApplication> factory)) return factory;
            if (!commandSensitive.TryGetValue(command.ToLower(), out bool sensitive) || sensitive) return null;
            foreach (KeyValuePair<string, Func<InteractiveTerminalApplication>> pair in registeredApplications)
            {
                if (string.Equals(pair.Key, command, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            }
            return null;
        }
    }
}
