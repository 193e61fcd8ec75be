namespace TelviVia.RoundSetup
{
  // A forced round-setup value that only applies once a landing has started.
  // Non-sticky values are consumed on use or when the ship leaves.
  internal sealed class RoundSetupForce<T>
  {
    internal bool IsSet { get; private set; }
    internal T Value { get; private set; }
    internal bool Sticky { get; private set; }
    internal bool BoundToLanding { get; private set; }

    internal void Set(T value, bool sticky)
    {
      IsSet = true;
      Value = value;
      Sticky = sticky;
      BoundToLanding = false;
    }

    internal void NoteLandingStarted()
    {
      // A value set before a landing starts does not bind until this is called; TryUse refuses
      // unbound values.
      if (IsSet) BoundToLanding = true;
    }

    internal bool TryUse(out T value)
    {
      value = default(T);
      if (!IsSet || !BoundToLanding) return false;
      value = Value;
      // Non-sticky values are cleared on first use, so later reads in the same round return false.
      if (!Sticky) Clear();
      return true;
    }

    internal void NoteShipLeft()
    {
      if (!IsSet || !BoundToLanding) return;
      if (Sticky)
      {
        // A sticky value survives leaving but must be rebound by the next landing before use.
        BoundToLanding = false;
        return;
      }
      Clear();
    }

    internal void Clear()
    {
      IsSet = false;
      Value = default(T);
      Sticky = false;
      BoundToLanding = false;
    }
  }
}
