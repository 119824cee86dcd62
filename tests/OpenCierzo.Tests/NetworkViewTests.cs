/*
 * Checks that SceneNetworkViews renumbers the region's PhotonViews to IDs the town does not use
 * and exports the resulting map. A guest given that map must reproduce the same IDs, and
 * registrations under a different ID, or by another view under a taken ID, throw
 * InvalidOperationException, as does preparing with an incomplete map. Runtime views reserved
 * while inactive get the next free ID and are validated both before and after going live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace OpenCierzo.Tests
{
    public class NetworkViewTests : Stage
    {
        static PhotonView View(string name, int id, Transform parent = null) { var v = With<PhotonView>(name, parent); v.viewID = id; return v; }

        [Fact]
        public void RegionViewsGetFreeIDsThatAGuestReproduces()
        {
            var city = NewScene("CierzoNewTerrain");
            View("Door", 1); View("Bell", 2);
            var region = NewScene("ChersoneseNewTerrain");
            var interactions = Node("Interactions").transform;
            var a = View("Chest", 1, interactions); var b = View("Lever", 5, interactions);
            var log = new List<string>();

            var host = new SceneNetworkViews();
            // The region's Chest authored as 1 collides with the town's Door. After Prepare,
            // neither region view holds 1 or 2, and the two differ from each other.
            host.Prepare(city, region, log.Add);
            var ids = new[] { a.viewID, b.viewID };
            Assert.DoesNotContain(1, ids); Assert.DoesNotContain(2, ids);
            Assert.NotEqual(a.viewID, b.viewID);
            var map = host.Export();
            Assert.Equal(2, map.Count);

            // Resetting to the authored IDs 1 and 5 makes the guest reach the host's numbers only
            // through the expected map.
            a.viewID = 1; b.viewID = 5;
            var guest = new SceneNetworkViews();
            guest.Expect(map);
            guest.Prepare(city, region, log.Add);
            Assert.Equal(ids, new[] { a.viewID, b.viewID });

            // A region view under another ID, or another view under its ID, fails.
            a.viewID = 77;
            Assert.Throws<InvalidOperationException>(() => guest.ValidateRegistration(a));
            var intruder = View("Intruder", b.viewID);
            Assert.Throws<InvalidOperationException>(() => guest.ValidateRegistration(intruder));

            var partial = new SceneNetworkViews();
            // A map holding only one of the two region views makes the guest's Prepare throw.
            partial.Expect(map.Take(1).ToDictionary(p => p.Key, p => p.Value));
            Assert.Throws<InvalidOperationException>(() => partial.Prepare(city, region, log.Add));
        }

        [Fact]
        public void RuntimeViewsAreCheckedOnceLive()
        {
            var city = NewScene("CierzoNewTerrain"); View("Door", 1);
            var region = NewScene("ChersoneseNewTerrain");
            var views = new SceneNetworkViews();
            views.Prepare(city, region, s => { });
            var body = Node("OCGuard_A_Combat"); body.SetActive(false);
            var view = body.AddComponent<PhotonView>();
            // With the town holding only ID 1, the reserved runtime view receives 2. Validation
            // passes both while its body is inactive and after it is activated.
            views.ReserveRuntime(view, "OCGuard_A:0");
            Assert.Equal(2, view.viewID);
            views.ValidateRuntime();
            body.SetActive(true);
            views.ValidateRuntime();
        }
    }
}
