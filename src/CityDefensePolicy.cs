using System;
using UnityEngine;

namespace OpenCierzo {
    // Pure rules of the city defense. It rejects friendly, inactive, dead and
    // non-combat actors.
    internal static class CityDefensePolicy {
        /// <summary>
        /// Side below -1 means more than one unit inside the town; exactly -1 is not an intruder.
        /// </summary>
        internal static bool Intruder(bool imported,bool alive,bool active,bool combatActor,
            bool friendly,float side) {
            return imported && alive && active && combatActor && !friendly && side < -1f;
        }
        internal static bool CanEngage(bool intruder,bool talking,bool pathComplete) {
            return intruder && !talking && pathComplete;
        }
        // A guard may resume a local patrol only when not fighting, not in
        // dialogue and without a nearby threat.
        internal static bool QuietReturn(bool fighting,bool talking,bool nearbyThreat) {
            return !fighting && !talking && !nearbyThreat;
        }
        // A defender may close on a trespasser only until its own -0.8 boundary.
        // Never grant an already-blocked actor outward progress past that boundary.
        internal static float AllowedOutwardMove(float side,float outwardMove) {
            // Inward or zero moves pass unchanged; only outward moves are capped.
            if (outwardMove <= 0f) { return outwardMove; }
            // Example: side -1.0 and move 0.5 allow 0.2; at side -0.8 or beyond the cap is 0.
            return Math.Min(outwardMove,Math.Max(0f,-0.8f-side));
        }
    }
}
