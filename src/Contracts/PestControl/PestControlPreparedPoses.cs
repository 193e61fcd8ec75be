namespace TelviVia.Contracts.PestControl;

// Cache for a pose set prepared ahead of time for one key.
internal sealed class PestControlPreparedPoses<TKey, TPoses> where TKey : class
{
    private TKey _key;
    private TPoses _poses;

    internal void Prepare(TKey key, TPoses poses)
    {
        _key = key;
        _poses = poses;
    }

    // The prepared poses are consumed only for the same key; otherwise they are discarded
    // and resolved afresh. The cache is cleared either way.
    internal TPoses TakeOrResolve(TKey currentKey, System.Func<TPoses> resolve, out bool prepared)
    {
        TPoses poses = _poses;
        // Keys are compared by reference, not by equality.
        prepared = _key != null && _key == currentKey;
        Clear();
        return prepared ? poses : resolve();
    }

    internal void Clear()
    {
        _key = null;
        _poses = default;
    }
}
