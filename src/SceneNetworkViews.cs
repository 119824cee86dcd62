using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Gives the region's imported network views and the runtime guard views IDs that cannot
    // collide with the town's, the same on every peer: the host chooses them deterministically and
    // exports the map; a guest takes every ID from the host's map. Registration is then checked
    // against the assignment.
    internal sealed class SceneNetworkViews
    {
        sealed class Assignment { internal string Key; internal int ID; internal bool Runtime; }
        readonly HashSet<int> cityIDs = new HashSet<int>();
        readonly Dictionary<PhotonView, Assignment> assigned = new Dictionary<PhotonView, Assignment>();
        readonly Dictionary<int, PhotonView> owners = new Dictionary<int, PhotonView>();
        Dictionary<string, int> expected;

        /// <summary>A guest's map from the host: every key gets exactly this ID.</summary>
        internal void Expect(Dictionary<string, int> map) { expected = new Dictionary<string, int>(map); }

        internal Dictionary<string, int> Export() { return assigned.Values.ToDictionary(a => a.Key, a => a.ID); }

        internal void Prepare(Scene city, Scene region, Action<string> log)
        {
            foreach (var root in city.GetRootGameObjects())
                foreach (var view in root.GetComponentsInChildren<PhotonView>(true))
                    if (view.viewID > 0) cityIDs.Add(view.viewID);
            // Keys are the view's path in the region, numbered when a path repeats, so every peer
            // derives the same key from the same scene.
            var views = new List<KeyValuePair<string, PhotonView>>();
            var seen = new Dictionary<string, int>();
            foreach (var root in region.GetRootGameObjects())
                foreach (var view in root.GetComponentsInChildren<PhotonView>(true))
                {
                    string path = region.name + "/" + OutdoorEnvironment.PathOf(view.transform);
                    int n; seen.TryGetValue(path, out n); seen[path] = n + 1;
                    views.Add(new KeyValuePair<string, PhotonView>(path + "#" + n, view));
                }
            views.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            if (expected == null)
            {
                // The host keeps an authored ID while it is free and gives the rest the lowest free
                // IDs, in key order.
                var later = new List<KeyValuePair<string, PhotonView>>();
                foreach (var pair in views)
                    if (pair.Value.viewID > 0 && pair.Value.viewID < PhotonNetwork.MAX_VIEW_IDS && Free(pair.Value.viewID)) Assign(pair.Value, pair.Key, pair.Value.viewID, false);
                    else later.Add(pair);
                foreach (var pair in later) Assign(pair.Value, pair.Key, NextFree(), false);
            }
            else foreach (var pair in views) Assign(pair.Value, pair.Key, Expected(pair.Key), false);
            log("Outdoor network views prepared: " + views.Count + " imported views keyed; " + cityIDs.Count + " town view IDs kept; " +
                (expected == null ? "host assignment." : "host map applied."));
        }

        /// <summary>A runtime view (a guard body's) gets its ID the same way while its body is inactive.</summary>
        internal void ReserveRuntime(PhotonView view, string key)
        {
            Assign(view, key, expected == null ? NextFree() : Expected(key), true);
        }

        bool Free(int id) { return !cityIDs.Contains(id) && !owners.ContainsKey(id); }
        int NextFree()
        {
            for (int id = 1; id < PhotonNetwork.MAX_VIEW_IDS; id++) if (Free(id)) return id;
            throw new InvalidOperationException("No free network view ID remains for the joined world.");
        }
        int Expected(string key)
        {
            int id;
            if (!expected.TryGetValue(key, out id)) throw new InvalidOperationException("The host's world has no network view " + key + ".");
            return id;
        }
        void Assign(PhotonView view, string key, int id, bool runtime)
        {
            if (!view) throw new InvalidOperationException("Missing network view " + key + ".");
            if (assigned.ContainsKey(view) || assigned.Values.Any(a => a.Key == key)) throw new InvalidOperationException("Network view assigned twice: " + key + ".");
            if (id < 1 || id >= PhotonNetwork.MAX_VIEW_IDS || !Free(id)) throw new InvalidOperationException("Network view ID " + id + " for " + key + " collides or is out of range.");
            assigned.Add(view, new Assignment { Key = key, ID = id, Runtime = runtime });
            owners.Add(id, view);
            view.viewID = id;
        }

        internal void ValidateHost() { Validate(false); }
        internal void ValidateRuntime() { Validate(true); }
        // Every live view of that kind must be registered under its assigned ID.
        void Validate(bool runtime)
        {
            foreach (var pair in assigned)
            {
                if (pair.Value.Runtime != runtime || !pair.Key || !pair.Key.isActiveAndEnabled) continue;
                if (pair.Key.viewID != pair.Value.ID || PhotonView.Find(pair.Value.ID) != pair.Key)
                    throw new InvalidOperationException("Network view " + pair.Value.Key + " is not registered under its assigned ID " + pair.Value.ID + ".");
            }
        }

        /// <summary>Throws when a view claims another's assigned ID, or an assigned view registers under another ID.</summary>
        internal void ValidateRegistration(PhotonView view)
        {
            Assignment assignment;
            if (assigned.TryGetValue(view, out assignment))
            {
                if (view.viewID != assignment.ID) throw new InvalidOperationException("Network view " + assignment.Key + " registered as " + view.viewID + " instead of " + assignment.ID + ".");
                return;
            }
            PhotonView owner;
            if (owners.TryGetValue(view.viewID, out owner) && owner != view)
                throw new InvalidOperationException("Network view ID " + view.viewID + " is assigned to " + assigned[owner].Key + " but claimed by " + view.name + ".");
        }
    }
}
