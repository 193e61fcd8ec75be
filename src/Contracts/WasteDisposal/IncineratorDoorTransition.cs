/*
 * Remembers the last door state; ChangeTo reports true only on a real change, never on its first
 * call.
 */
namespace TelviVia.Contracts.WasteDisposal
{
    internal struct IncineratorDoorTransition
    {
        private bool _initialized;
        private bool _open;

        internal bool ChangeTo(bool open)
        {
            bool changed = _initialized && _open != open;
            _initialized = true;
            _open = open;
            return changed;
        }
    }
}
