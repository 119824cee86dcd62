/*
 * Makes the native map treat "ChersoneseNewTerrain" as the current scene when the plugin wants the
 * outdoor map. Install puts a transpiler on MapDisplay's Show, FetchMap and OnHide that swaps
 * ActiveSceneName reads for SceneName. It also adds a prefix on Show that fixes the scene and a
 * postfix on OnHide that forgets it. A prefix on MapWorldMarker.CalculateMapPosition shifts marker
 * offsets by the region translation while that scene is shown. openedScene is set by Begin,
 * cleared by Clear and read by SceneName.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace OpenCierzo
{
    internal static class RegionalMap
    {
        private static string openedScene;
        private static readonly MethodInfo ActiveScene = AccessTools.PropertyGetter(typeof(SceneManagerHelper), "ActiveSceneName");

        internal static void Install(Harmony harmony)
        {
            // Every declared instance method with a matching name is patched, so overloads are
            // each patched; a name with no match patches nothing.
            foreach (var name in new[] { "Show", "FetchMap", "OnHide" })
                foreach (var method in typeof(MapDisplay).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (method.Name == name)
                        harmony.Patch(method,
                            name == "Show" ? new HarmonyMethod(typeof(RegionalMap).GetMethod(nameof(Begin), BindingFlags.Static | BindingFlags.NonPublic)) : null,
                            name == "OnHide" ? new HarmonyMethod(typeof(RegionalMap).GetMethod(nameof(Clear), BindingFlags.Static | BindingFlags.NonPublic)) : null,
                            new HarmonyMethod(typeof(RegionalMap).GetMethod(nameof(SceneCalls), BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(AccessTools.Method(typeof(MapWorldMarker), "CalculateMapPosition"),
                new HarmonyMethod(typeof(RegionalMap).GetMethod(nameof(MarkerCoordinates), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        private static void Begin()
        {
            // The choice is fixed at Show, so FetchMap calls during the same opening see the same
            // scene even if UseOutdoorMap changes meanwhile.
            openedScene = Plugin.Instance.UseOutdoorMap
                ? "ChersoneseNewTerrain"
                : SceneManagerHelper.ActiveSceneName;
            Plugin.Instance.SelectMapMarkers(openedScene == "ChersoneseNewTerrain");
        }
        private static void Clear() { openedScene = null; }

        /// <summary>
        /// When the map is not open, the scene is worked out on the spot by the same rule Begin
        /// uses.
        /// </summary>
        internal static string SceneName() { return openedScene ?? (Plugin.Instance.UseOutdoorMap ? "ChersoneseNewTerrain" : SceneManagerHelper.ActiveSceneName); }

        private static IEnumerable<CodeInstruction> SceneCalls(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                // Both getters are static, take no arguments and return a string, so only the call
                // operand needs replacing.
                if (instruction.Calls(ActiveScene))
                    instruction.operand = typeof(RegionalMap).GetMethod(nameof(SceneName), BindingFlags.NonPublic | BindingFlags.Static);
                yield return instruction;
            }
        }

        private static void MarkerCoordinates(ref MapDependingScene __0)
        {
            if (!Plugin.Armed || SceneName() != "ChersoneseNewTerrain" || __0 == null) return;
            var translation = Plugin.Instance.RegionTranslation;
            // A new instance is assigned to the ref argument, leaving the instance passed in
            // unmodified. With translation (100,0,50) and MarkerScale (0.5,0.5), the offset drops
            // by (50,25).
            __0 = new MapDependingScene
            {
                Area = __0.Area,
                MapAssociated = __0.MapAssociated,
                TextAssociated = __0.TextAssociated,
                MarkerScale = __0.MarkerScale,
                Rotation = __0.Rotation,
                MarkerOffset = __0.MarkerOffset - new Vector2(translation.x * __0.MarkerScale.x, translation.z * __0.MarkerScale.y)
            };
        }
    }
}
