/*
 * Names the six containment voice cues: entry, lockdown, three waves and end.
 */
using LethalLib.Modules;
using UnityEngine;

namespace TelviVia.Contracts.ContainmentBreach
{
    internal enum ContainmentVoiceLine
    {
        Entry,
        Lockdown,
        Wave1,
        Wave2,
        Wave3,
        End
    }
}
