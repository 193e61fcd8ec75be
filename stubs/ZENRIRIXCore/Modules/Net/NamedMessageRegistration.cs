// Stands in for the ZENRIRIXCore shared library: named-message handler sets registered with the current network manager's CustomMessagingManager.
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace ZENRIRIXCore.Modules.Net
{
    public sealed class NamedMessageHandler
    {
        public NamedMessageHandler(string messageName, CustomMessagingManager.HandleNamedMessageDelegate handler)
        {
            if (string.IsNullOrEmpty(messageName)) throw new ArgumentException("A message name is required.", nameof(messageName));
            MessageName = messageName;
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public string MessageName { get; }

        public CustomMessagingManager.HandleNamedMessageDelegate Handler { get; }
    }

    /// <summary>
    /// A set of named-message handlers kept registered with the current network manager. Each
    /// registration with a new manager (a new session) raises <see cref="Registered"/>.
    /// </summary>
    public sealed class NamedMessageRegistration
    {
        private readonly NamedMessageHandler[] _handlers;
        private CustomMessagingManager _messaging;

        public NamedMessageRegistration(string label, params NamedMessageHandler[] handlers)
        {
            Label = label ?? string.Empty;
            _handlers = handlers ?? Array.Empty<NamedMessageHandler>();
        }

        public string Label { get; }

        /// <summary>Raised after the handlers were registered with a manager, with that manager.</summary>
        public event Action<NetworkManager> Registered;

        public NetworkManager RegisteredNetworkManager { get; private set; }

        /// <summary>True while the handlers are registered with the live manager.</summary>
        public bool IsRegistered
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                return manager != null
                    && ReferenceEquals(manager, RegisteredNetworkManager)
                    && ReferenceEquals(manager.CustomMessagingManager, _messaging);
            }
        }

        /// <summary>
        /// Registers the handlers with the current manager when they are not registered with it
        /// yet; handlers left on a previous manager are removed first. Without a manager or its
        /// messaging layer nothing happens, and the next call tries again.
        /// </summary>
        public bool EnsureRegistered()
        {
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
            if (messaging == null) return false;
            if (ReferenceEquals(manager, RegisteredNetworkManager) && ReferenceEquals(messaging, _messaging)) return true;

            Unregister();
            foreach (NamedMessageHandler handler in _handlers)
            {
                messaging.RegisterNamedMessageHandler(handler.MessageName, handler.Handler);
            }
            _messaging = messaging;
            RegisteredNetworkManager = manager;
            Registered?.Invoke(manager);
            return true;
        }

        private void Unregister()
        {
            if (_messaging != null)
            {
                foreach (NamedMessageHandler handler in _handlers)
                {
                    _messaging.UnregisterNamedMessageHandler(handler.MessageName);
                }
            }
            _messaging = null;
            RegisteredNetworkManager = null;
        }
    }
}
