using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using HarmonyLib;
using UnityEngine;

namespace OpenCierzo
{
    // Brings back world items that fall out of the joined world: the item's save record is kept
    // with a safe place on the ground, the item is re-created under its own UID through the game's
    // item loading and tracked until it is back in its place. Saving, travel and the menu return
    // wait while anything is pending; an item that leaves legitimately is forgotten.
    internal sealed class DroppedItemRecovery
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        // A menu return waits at most this long for pending items.
        const float FinishLimit = 10f;
        readonly List<BasicSaveData> submit = new List<BasicSaveData>();
        readonly Dictionary<string, string> containers = new Dictionary<string, string>();
        readonly Dictionary<string, BasicSaveData> recordsById = new Dictionary<string, BasicSaveData>();
        ItemRecovery tracking;
        float finishing = -1f;

        internal static void Install(Harmony h)
        {
            Hook(h, typeof(Item), "OnFellOutOfWorld", nameof(Fell));
            Hook(h, typeof(Item), "ChangeParentContainer", nameof(Left));
            Hook(h, typeof(ItemManager), "DestroyItem", nameof(Destroyed));
        }
        static void Hook(Harmony h, Type type, string name, string prefix)
        {
            var method = AccessTools.Method(type, name);
            if (method == null || method.GetMethodBody() == null) throw new MissingMethodException(type.Name, name);
            h.Patch(method, prefix: new HarmonyMethod(typeof(DroppedItemRecovery).GetMethod(prefix, All)));
        }
        static void Fell(Item __instance) { if (Plugin.Instance) Plugin.Instance.RecordFallenItem(__instance); }
        static void Left(Item __instance) { if (Plugin.Instance && __instance) Plugin.Instance.CancelItemRecovery(__instance.UID); }
        // A destroyed container takes its contents with it.
        static void Destroyed(string __0)
        {
            if (!Plugin.Instance) return;
            Plugin.Instance.CancelItemRecovery(__0);
            var item = ItemManager.Instance ? ItemManager.Instance.GetItem(__0) : null;
            if (item) foreach (var content in item.GetComponentsInChildren<Item>(true)) if (content != item) Plugin.Instance.CancelItemRecovery(content.UID, true);
        }

        internal bool SavingSafe { get { return submit.Count == 0 && containers.Count == 0; } }

        /// <summary>Records a falling item (and its contents) with a safe place on the ground; only for the authority of a ready world.</summary>
        internal void BeforeDestroy(Item item)
        {
            if (!item || !Plugin.Instance.WorldReady || !CoopSession.Authority || string.IsNullOrEmpty(item.UID)) return;
            Vector3 place = SafePlace(item.transform.position);
            foreach (var fallen in item.GetComponentsInChildren<Item>(true))
            {
                if (string.IsNullOrEmpty(fallen.UID) || containers.ContainsKey(fallen.UID)) continue;
                var record = fallen.ToSaveData();
                if (fallen == item) record = Placed(record, place);
                submit.Add(record); recordsById[fallen.UID] = record;
                containers[fallen.UID] = SavedItemPlacement.ExpectedContainer(record) ?? "";
            }
        }

        // The highest walkable ground under the item, else beside the first local player.
        static Vector3 SafePlace(Vector3 lost)
        {
            var hits = Physics.RaycastAll(new Vector3(lost.x, 2000f, lost.z), Vector3.down, 4000f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits.OrderBy(h => h.distance))
                if (hit.normal.y > .6f) return hit.point + Vector3.up * .2f;
            var player = CharacterManager.Instance ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (!player) throw new InvalidOperationException("No safe place for a fallen item.");
            return player.transform.position + player.transform.forward + Vector3.up * .2f;
        }

        static BasicSaveData Placed(BasicSaveData record, Vector3 place)
        {
            var xml = new XmlDocument { XmlResolver = null };
            xml.LoadXml(record.SyncData);
            var root = xml["Item"];
            if (root == null) throw new InvalidDataException("Missing native Item save data.");
            var position = root["Position"] ?? (XmlElement)root.AppendChild(xml.CreateElement("Position"));
            position.InnerText = string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", place.x, place.y, place.z);
            return new BasicSaveData(record.Identifier, root.OuterXml);
        }

        internal void Tick(Action<string> status) { Step(status, Time.realtimeSinceStartup); }

        void Step(Action<string> status, float now)
        {
            if (submit.Count > 0)
            {
                // New records join the tracking; their first load is right away and retries follow
                // the ItemRecovery schedule.
                var batch = submit.ToList(); submit.Clear();
                tracking = new ItemRecovery(recordsById.Values.ToList(), now);
                ItemManager.Instance.LoadItems(batch, false);
                status("Recovering " + containers.Count + " fallen items under their original IDs; saving waits until they are back.");
            }
            if (tracking == null) return;
            if (tracking.Reconcile(now, WorldPersistence.ProbeItem, id => ItemManager.Instance.GetItem(id) != null, r => ItemManager.Instance.LoadItems(r, false)))
            {
                status("Fallen items recovered: " + containers.Count + " back in place. Saving enabled.");
                Clear();
            }
        }

        /// <summary>While a menu return waits (the game may be paused): finishes or gives up within a bounded time.</summary>
        internal void FinishPending(Action<string> status, float now)
        {
            if (SavingSafe) { finishing = -1f; return; }
            if (finishing < 0f) finishing = now;
            try { Step(status, now); }
            catch (InvalidOperationException e) { status(e.Message); Clear(); return; }
            if (!SavingSafe && now - finishing >= FinishLimit)
            {
                status("Fallen item recovery gave up after " + FinishLimit + " s; " + containers.Count + " items stay lost.");
                Clear();
            }
        }

        /// <summary>An item that left legitimately stops blocking; a container takes its contents along. Never throws.</summary>
        internal void Cancel(string id, bool collateral)
        {
            if (string.IsNullOrEmpty(id) || !containers.ContainsKey(id)) return;
            var gone = new List<string> { id };
            if (!collateral) gone.AddRange(containers.Where(p => p.Value == id).Select(p => p.Key));
            foreach (var uid in gone)
            {
                containers.Remove(uid); recordsById.Remove(uid);
                submit.RemoveAll(r => r.Identifier.ToString() == uid);
                if (tracking != null) tracking.Forget(uid);
            }
            if (SavingSafe) Clear();
        }

        internal void Clear() { submit.Clear(); containers.Clear(); recordsById.Clear(); tracking = null; finishing = -1f; }
    }
}
