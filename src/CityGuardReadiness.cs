/*
 * Reports whether a guard has finished native startup. While it waits, it returns false with a
 * reason naming the stage and the guard's UID. It throws only when the body is not classified as
 * AI.
 */
using System;
using UnityEngine;

namespace OpenCierzo {
    // Readiness gate: native startup must be complete before the guard is reported
    // usable.
    internal static class CityGuardReadiness {
        internal static bool Initialized(Character body,out string reason) {
            CityGuardAppearance.RequireGuard(body);
            if (!body.IsAI) { throw new InvalidOperationException("City defender is missing native AI classification: "+body.UID); }
            if (!body.IsStartInitDone || !body.Inventory || !body.Inventory.Pouch
                 || !ItemManager.Instance.IsAllItemSynced) {
                reason="city guard inventory "+body.UID; return false;
            }
            // LateInit runs here only after start init, the inventory pouch and item sync are all
            // in place. Initialized is checked afterwards either way.
            if (!body.IsLateInitDone) { body.LateInit(); }
            if (!body.Initialized) { reason="city guard native initialization "+body.UID; return false; }
            reason=null; return true;
        }
    }

}
