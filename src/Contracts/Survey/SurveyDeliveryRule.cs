using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using DunGen;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TelviVia.Contracts.Survey
{
    /// <summary>
    /// What a long-haul tick is allowed to do, decided here so the decision is a pure function.
    /// </summary>
    internal static class SurveyDeliveryRule
    {
        /// <summary>
        /// The order an objective's long-haul branch tries things in.
        /// </summary>
        internal static SurveyDeliveryStep Next(bool dropshipPresent, bool carrying, bool deliveringOrder,
            bool deliveringVehicle, bool doorsOpened, bool itemOrderPending, bool vehicleOrderPending)
        {
            // With no dropship every other flag is meaningless, so this check comes first.
            if (!dropshipPresent)
                return SurveyDeliveryStep.NoDropship;

            // Carrying beacons while the ship is no longer delivering an order means it left with
            // them aboard.
            if (carrying && !deliveringOrder)
                return SurveyDeliveryStep.DropshipLeftWithoutBeacons;

            // Opened doors during an item delivery mean the beacons were not brought out in time.
            if (deliveringOrder && !deliveringVehicle)
                return doorsOpened ? SurveyDeliveryStep.DropshipOpenedWithoutBeacons : SurveyDeliveryStep.Ride;

            // A vehicle delivery or pending vehicle order holds the dropship; a pending item order
            // still waits behind it.
            if (deliveringVehicle || vehicleOrderPending)
                return itemOrderPending ? SurveyDeliveryStep.Wait : SurveyDeliveryStep.VehicleHoldsDropship;

            return itemOrderPending ? SurveyDeliveryStep.Wait : SurveyDeliveryStep.RequestDropship;
        }

        /// <summary>
        /// Whether the long-haul branch waits for the dropship.
        /// </summary>
        internal static bool AwaitDropship(bool sitesReady, bool carrying, bool delivered,
            bool shipFallbackSpent)
            => sitesReady && carrying && !delivered && !shipFallbackSpent;
    }
}
