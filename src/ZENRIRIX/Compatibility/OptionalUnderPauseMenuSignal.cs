/*
 * Resolves public static members of a given signal type into delegates by name. The five
 * pause-independent members are used only if all of them bind; otherwise the three legacy
 * visibility members are bound and a warning is sent through warn, which leaves the probe and
 * publish delegates null.
 */
using System;
using System.Reflection;

namespace ZENRIRIX.Compatibility
{
  // Binds the HUD visibility signal that stays independent of the pause menu,
  // falling back to the legacy visibility members when any part is missing.
  internal sealed class OptionalUnderPauseMenuSignal
  {
    private readonly Func<bool> _read;
    private readonly Action<Action<bool>> _subscribe;
    private readonly Action<Action<bool>> _unsubscribe;
    private readonly Action<Func<bool>> _installProbe;
    private readonly Action<bool> _publish;

    internal OptionalUnderPauseMenuSignal(Type signal, Action<string> warn)
    {
      // get_, add_ and remove_ are the compiled accessor names of a static property and event,
      // which GetMethod finds like ordinary methods.
      Func<bool> read = Bind<Func<bool>>(signal, "get_IsVisibleUnderPauseMenu");
      Action<Action<bool>> subscribe = Bind<Action<Action<bool>>>(signal, "add_UnderPauseMenuChanged");
      Action<Action<bool>> unsubscribe = Bind<Action<Action<bool>>>(signal, "remove_UnderPauseMenuChanged");
      Action<Func<bool>> installProbe = Bind<Action<Func<bool>>>(signal, "InstallUnderPauseMenuLiveProbe");
      Action<bool> publish = Bind<Action<bool>>(signal, "SetUnderPauseMenu");
      if (read != null && subscribe != null && unsubscribe != null && installProbe != null && publish != null)
      {
        _read = read;
        _subscribe = subscribe;
        _unsubscribe = unsubscribe;
        _installProbe = installProbe;
        _publish = publish;
        return;
      }
      _read = Bind<Func<bool>>(signal, "get_IsVisible");
      _subscribe = Bind<Action<Action<bool>>>(signal, "add_Changed");
      _unsubscribe = Bind<Action<Action<bool>>>(signal, "remove_Changed");
      warn?.Invoke("[HUD compatibility] Core lacks the pause-independent visibility channel. Using legacy visibility (HUD hides during pause); install the rebuilt ZENRIRIXCore package.");
    }

    internal bool IsVisible => _read();

    internal void Subscribe(Action<bool> handler) => _subscribe(handler);

    internal void Unsubscribe(Action<bool> handler) => _unsubscribe(handler);

    /// <summary>
    /// In legacy mode this call and Publish do nothing, while IsVisible, Subscribe and Unsubscribe
    /// always call their delegates directly.
    /// </summary>
    internal void InstallLiveProbe(Func<bool> probe) => _installProbe?.Invoke(probe);

    internal void Publish(bool visible) => _publish?.Invoke(visible);

    private static T Bind<T>(Type signal, string member) where T : Delegate
    {
      MethodInfo method = signal.GetMethod(member, BindingFlags.Public | BindingFlags.Static);
      if (method == null) return default(T);
      // With throwOnBindFailure false, a member whose signature does not fit T yields null and is
      // treated as missing.
      return Delegate.CreateDelegate(typeof(T), method, false) as T;
    }
  }
}
