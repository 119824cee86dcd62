/*
 * Lets each helper's Start run at most once, whether the engine or Run triggers it.
 * AllowNativeStart admits a helper the first time it is seen, or while Run is replaying it. Run
 * marks the helper as started, finds the nearest declared parameterless Start by reflection and
 * invokes it with replaying set.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace OpenCierzo
{
    internal sealed class ResourceLootStartup
    {
        private readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private MonoBehaviour replaying;
        internal bool AllowNativeStart(MonoBehaviour helper)
        {
            return ReferenceEquals(replaying, helper) || started.Add(helper);
        }
        internal void Run(MonoBehaviour helper)
        {
            if (!started.Add(helper)) return;
            MethodInfo start = null;
            for (var type = helper.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                start = type.GetMethod("Start", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (start != null) break;
            }
            if (start == null) throw new System.InvalidOperationException("Missing loot startup: " + helper.GetType().FullName);
            // The previous value is restored even if Start throws, so nested Run calls unwind
            // correctly.
            var saved = replaying;
            try { replaying = helper; start.Invoke(helper, null); }
            finally { replaying = saved; }
        }
    }
}
