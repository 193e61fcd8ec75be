// Stands in for the ZENRIRIXCore shared library: asks the sales module to make room in its sale table for store items; no sales module is present here.
namespace ZENRIRIXCore.Modules.Sales
{
    public static class SalesCapacity
    {
        /// <summary>False: no sales-capacity provider is registered, so no sale slots are reserved.</summary>
        public static bool EnsureCapacity(int itemCount, int vehicleCount)
        {
            return false;
        }

        /// <summary>False: no sales-capacity provider is registered for the appended item.</summary>
        public static bool EnsureCapacityForAppendedItem(int itemCount, int vehicleCount)
        {
            return EnsureCapacity(itemCount + 1, vehicleCount);
        }
    }
}
