/*
 * Chooses how the quota death penalty applies: off, static or dynamic.
 */
namespace TelviVia.Bootstrap
{
    public enum QuotaDeathPenaltyMode
    {
        Off,
        Static,
        Dynamic
    }
}
