/*
 * Runs city defense end to end in a joined town. WithGuards builds the town and outdoor region
 * through ActorWorldTests.Build: the first outdoor actor becomes an equipped humanoid, the second
 * a hyena intruder, and the town gets one gate guard plus a sword prefab. Inside beforeActivate it
 * starts town navigation and prepares CityDefense. It then waits for both to settle, calls
 * Complete, marks the world ready and armed, and hands the spawned guard, the intruder and the log
 * to a scenario. Dispose puts the shared World fields and the prefab registry back to empty, so
 * tests do not leak into one another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;

namespace OpenCierzo.Tests
{
    public class CityDefenseTests : Stage
    {
        /// <summary>
        /// Reflection flags used both for Plugin's private fields in Dispose and for the private
        /// fields that Set writes.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public override void Dispose()
        {
            ActorEvents.Dispose();
            // Each named Plugin field is replaced with a new instance of its own declared type,
            // created through its parameterless constructor, so the next test starts with no
            // actors, defense or town paths left over.
            foreach (var field in new[] { "actors", "cityDefense", "townNavigation" }) World.Use(field, System.Activator.CreateInstance(typeof(Plugin).GetField(field, Private).FieldType));
            World.Use<Character>("player", null); World.Use("outward", Vector3.zero);
            // Sword registers item 2000100 here; clearing it stops the next test from finding that
            // weapon.
            ResourcesPrefabManager.Instance.Prefabs.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Resets the local position after Node so the child sits exactly on its parent's origin,
        /// whatever position Node gave it.
        /// </summary>
        static GameObject Local(string name, Transform parent) { var go = Node(name, parent); go.transform.localPosition = Vector3.zero; return go; }
        /// <summary>
        /// Writes a private instance field by name; GetField returns null for a missing name, so a
        /// typo throws a NullReferenceException here.
        /// </summary>
        static void Set(object target, string field, object value) => target.GetType().GetField(field, Private).SetValue(target, value);

        // A humanoid rig as the game's bandits and guards carry it: visuals with a head mesh
        // skinned to hips, spine and head bones.
        static CharacterVisuals Rig(Transform body)
        {
            var visuals = Local("Visuals", body).AddComponent<CharacterVisuals>();
            // The chain Visuals/Hips/Spine/Head is the hierarchy that the avatar bone paths in
            // Donor point at, so renaming a node breaks that mapping.
            var hips = Local("Hips", visuals.transform).transform; var spine = Local("Spine", hips).transform; var head = Local("Head", spine).transform;
            var face = Local("HeadMesh", visuals.transform).AddComponent<SkinnedMeshRenderer>();
            face.bones = new[] { hips, spine, head }; face.rootBone = hips;
            face.sharedMesh = new Mesh { name = "Face" }; face.sharedMaterials = new[] { new Material((Shader)null) { name = "guard_skin" } };
            // Head is set to the skinned mesh's transform, not to the Head bone.
            visuals.Head = face.transform;
            return visuals;
        }

        /// <summary>
        /// Gives the first outdoor actor a full combat humanoid setup: the rig, an animator with
        /// controller and avatar, movement, targeting and navigation components, an AI loader,
        /// equipment with both hand slots, and an AI tree with wander and melee states.
        /// </summary>
        static void Donor(Character bandit)
        {
            var go = bandit.gameObject; go.name = "NewBanditEquip_StandardBasic_A";
            Rig(go.transform);
            var controller = new RuntimeAnimatorController { name = "HumanoidCombat" };
            var avatar = new Avatar { name = "HumanAvatar" };
            // Each path is relative to the actor root and must match the node names Rig creates,
            // hips through head.
            avatar.BonePaths[HumanBodyBones.Hips] = "Visuals/Hips"; avatar.BonePaths[HumanBodyBones.Spine] = "Visuals/Hips/Spine"; avatar.BonePaths[HumanBodyBones.Head] = "Visuals/Hips/Spine/Head";
            var animator = go.AddComponent<Animator>(); animator.runtimeAnimatorController = controller; animator.avatar = avatar;
            go.AddComponent<CharacterController>(); go.AddComponent<TargetingSystem>(); go.AddComponent<NavMeshAgent>();
            go.AddComponent<EditorCharacterAILoadAI>();
            go.AddComponent<CharacterEquipment>();
            // Creates one EquipmentSlot child per hand, named after its slot ID.
            foreach (var slot in new[] { EquipmentSlot.EquipmentSlotIDs.RightHand, EquipmentSlot.EquipmentSlotIDs.LeftHand })
                Node(slot.ToString(), go.transform).AddComponent<EquipmentSlot>().SlotType = slot;
            var ai = Node("AI", go.transform);
            // State IDs 1 and 2 tell the wander state apart from the melee combat state.
            ai.AddComponent<AIRoot>(); ai.AddComponent<AISWander>().StateID = 1; ai.AddComponent<AISCombatMelee>().StateID = 2; ai.AddComponent<AICondition>();
        }

        /// <summary>
        /// Makes the second outdoor actor a hyena-faction intruder at x -20, on the town side of
        /// the seam at x 0, since outward is +x. Its locking point starts at the body origin; the
        /// gate scenario later moves it 4 m outward.
        /// </summary>
        static void Intruder(Character hyena)
        {
            hyena.Faction = Character.Factions.Hyena;
            hyena.transform.position = new Vector3(-20, 0, 0);
            Local("LockingPoint", hyena.transform).AddComponent<LockingPoint>();
        }

        /// <summary>
        /// The private m_uid "GuardA" is what the spawned defender's UID is built from: WithGuards
        /// looks it up as "OCGuard_GuardA". The child named "2000100_Sword" carries the same item
        /// ID as the Sword prefab, and the test expects the guard to end up holding that weapon.
        /// </summary>
        static SNPC Guard(Transform parent, Vector3 post)
        {
            var npc = Node("HumanSNPC_CierzoGuard_Gate", parent, post).AddComponent<SNPC>();
            Set(npc, "m_uid", (UID)"GuardA");
            Node("2000100_Sword", npc.transform);
            Rig(npc.transform);
            npc.gameObject.AddComponent<MeshRenderer>();
            return npc;
        }

        /// <summary>
        /// Registers a right-hand Weapon with item ID 2000100, plus a matching ItemVisual, so
        /// lookups by that ID find it.
        /// </summary>
        static void Sword(Transform holder)
        {
            var sword = Node("Sword", holder).AddComponent<Weapon>();
            sword.ItemID = 2000100; sword.EquipSlot = EquipmentSlot.EquipmentSlotIDs.RightHand;
            Node("SwordVisual", sword.transform).AddComponent<ItemVisual>().ItemID = 2000100;
            ResourcesPrefabManager.Instance.Prefabs[2000100] = sword;
        }

        /// <summary>
        /// Health starts at 50 so that healing shows later. The first 40 steps of 0.05 s, 2 s in
        /// all, must log the engagement and bring the guard at least 3 m closer to the intruder
        /// than it was at the start.
        /// </summary>
        [Fact]
        public void AGuardEngagesAnIntruderStaysInsideReturnsToItsPostAndHeals() => WithGuards((guard, hyena, npc, log) =>
        {
            guard.Stats.SetHealth(50f);
            float start = Vector3.Distance(guard.transform.position, hyena.transform.position);
            for (int i = 0; i < 40; i++) Engine.Step(.05f);
            Assert.Contains(log, l => l == "City defender engaging intruder: HumanSNPC_CierzoGuard_Gate -> Outdoor_Bandit1");
            Assert.True(Vector3.Distance(guard.transform.position, hyena.transform.position) < start - 3f);

            // An intruder at the gate whose body reaches past it is chased only up to the gate line.
            hyena.Teleport(new Vector3(-1.5f, 0, 0), Quaternion.identity);
            // The body now stands at x -1.5, but its locking point is at local +4, which is x 2.5
            // and past the gate line at x 0.
            hyena.GetComponentInChildren<LockingPoint>().transform.localPosition = new Vector3(4, 0, 0);
            float farthest = float.NegativeInfinity;
            // Tracks the guard's largest x over 10 s of chasing.
            for (int i = 0; i < 200; i++) { Engine.Step(.05f); farthest = Mathf.Max(farthest, guard.transform.position.x); }
            // The guard may come up to the gate but must stop between x -2 and x -0.8, with a
            // small tolerance, instead of following the locking point outside.
            Assert.InRange(farthest, -2f, -.8f + 1e-3f);

            // Once the intruder leaves the town, the guard walks back to its post and heals after the quiet delay.
            hyena.Teleport(new Vector3(20, 0, 0), Quaternion.identity);
            // 300 steps of 0.05 s give the guard 15 s to notice the intruder has left and walk
            // back.
            for (int i = 0; i < 300; i++) Engine.Step(.05f);
            Assert.Contains(log, l => l == "City defender returning to post: HumanSNPC_CierzoGuard_Gate");
            // Only horizontal distance to the post counts, so a height difference from the floor
            // does not fail the check.
            Assert.True(new Vector2(guard.transform.position.x - npc.transform.position.x, guard.transform.position.z - npc.transform.position.z).magnitude < .7f);
            // Health is still exactly 50 right after the return, because healing waits for the
            // quiet delay.
            Assert.Equal(50f, guard.Stats.CurrentHealth);
            // A further 70 s (700 steps of 0.1 s) is long enough for the delay to pass and healing
            // to begin.
            for (int i = 0; i < 700; i++) Engine.Step(.1f);
            Assert.True(guard.Stats.CurrentHealth > 50f);
        });

        /// <summary>
        /// Covers leaving for the main menu and coming back. A player save in the city is chosen
        /// first, and the main menu scene is registered with an empty builder.
        /// </summary>
        [Fact]
        public void AMenuReturnReleasesTheJoinedWorldAndTheNextTownLoadRebuildsIt() => WithGuards((guard, hyena, npc, log) =>
        {
            WorldPersistence.Ready = true;
            Assert.True(World.Plugin.CanTravel);
            // The player plays a save of the town.
            var holder = SaveManager.Instance.HolderFor((string)World.Player.UID);
            holder.Saves.Add(new CharacterSave { PSave = new PlayerSaveData { UID = (string)World.Player.UID, AreaName = Plugin.City, Position = World.Player.transform.position, Forward = Vector3.forward } });
            holder.ChooseCharacterSaveInstance(holder.Saves.Count - 1);
            SceneManager.RegisterBuilder(Game.MainMenu, scene => { }, 0);
            NetworkLevelLoader.Instance.GoMainMenu();
            Assert.Contains(World.Log, l => l.StartsWith("Returning to the main menu; waiting for the native save"));
            // Steps until the last log line starts with "Main menu ready" and loading has
            // finished, or until 300 steps have passed.
            for (int i = 0; i < 300 && !(World.Log.Last().StartsWith("Main menu ready") && NetworkLevelLoader.Instance.IsOverallLoadingDone); i++) Engine.Step();
            Assert.Contains(World.Log, l => l == "Native quit save finished; joined-world systems released for the main menu.");
            Assert.False(Plugin.Armed);
            Assert.False(World.Plugin.WorldReady);
            Assert.StartsWith("Main menu ready", World.Log.Last());
            // The native save must have completed before the test loads the town again.
            Assert.True(SaveManager.Instance.SaveSync());

            // Log lines before this index belong to the first session, so the following checks
            // look only at lines from the reload.
            int before = World.Log.Count;
            Game.LoadTown();
            // Stops early if a "Test could not start" line appears; otherwise it runs 600 steps.
            // Either way, the reload must have reached the world preparation phase.
            for (int i = 0; i < 600 && !World.Log.Skip(before).Any(l => l.StartsWith("Test could not start")); i++) Engine.Step();
            Assert.Contains(World.Log.Skip(before), l => l.Contains("Joined load phase") && l.EndsWith("Preparing the world..."));
            // Returns to the menu once more so the test ends in a settled state.
            NetworkLevelLoader.Instance.GoMainMenu();
            for (int i = 0; i < 300 && !(World.Log.Last().StartsWith("Main menu ready") && NetworkLevelLoader.Instance.IsOverallLoadingDone); i++) Engine.Step();
        });

        // The joined town with its guards prepared and completed as FinishPreload does, then the
        // scenario run with the world ready and armed.
        void WithGuards(System.Action<Character, Character, SNPC, List<string>> scenario)
        {
            SNPC npc = null;
            var log = new List<string>();
            var townMesh = NavMesh.AddNavMeshData(TownNavigationTests.Plane(-40, 0, -30, 30));
            var navigation = new TownNavigation();
            var defense = new CityDefense();
            // Declared outside try so the finally block can remove the outdoor mesh that
            // beforeActivate adds.
            NavMeshDataInstance outdoorMesh = default;
            try
            {
                // The index n is the outdoor actor's creation order: actor 0 becomes the humanoid
                // with the equipment setup, and actor 1 becomes the intruder.
                var w = ActorWorldTests.Build(customize: (n, actor) => { if (n == 0) Donor(actor); else if (n == 1) Intruder(actor); },
                    town: city =>
                    {
                        var environment = Node("Environment").transform;
                        Node("MapBounds", environment);
                        Tile("TownFloor", Node("Terrain", Node("Assets", environment).transform).transform, Grid(-40, 20, -30, 30, 5, 0f));
                        npc = Guard(environment, new Vector3(-8, 0, 5));
                        // The holder is inactive, so the sword prefab never runs as a live object
                        // in the town.
                        var prefabs = Node("Prefabs"); prefabs.SetActive(false); Sword(prefabs.transform);
                    },
                    regionEnvironment: environment =>
                    {
                        Node("MapBounds", environment);
                        Tile("RegionFloor", Node("Terrain", Node("Assets", environment).transform).transform, Grid(-20, 120, -60, 60, 5, 0f));
                    },
                    beforeActivate: world =>
                    {
                        // What FinishPreload does before the actors start: town paths, then the guards.
                        navigation.BeforeLoad();
                        // The triangulation is taken before the outdoor mesh is added. Added then
                        // yields only the region's new triangles, and those are what Begin
                        // receives.
                        var before = NavMesh.CalculateTriangulation();
                        outdoorMesh = NavMesh.AddNavMeshData(TownNavigationTests.Plane(0, 120, -60, 60));
                        navigation.Begin(world.City, world.Region, Vector3.zero, Vector3.right, NavigationTriangles.Added(before, NavMesh.CalculateTriangulation()), log.Add);
                        // Both objects are registered with World before Prepare runs, matching the
                        // order of the preload.
                        World.Use("townNavigation", navigation);
                        World.Use("cityDefense", defense);
                        // No saved characters are passed in, so the guards are built only from the
                        // town's own NPCs.
                        defense.Prepare(world.City, world.Actors, navigation, new SceneNetworkViews(), Vector3.zero, Vector3.right, new CharacterSaveData[0], log.Add);
                    });
                // Polls navigation for up to 10 steps until it reports done.
                for (int i = 0; i < 10 && !navigation.Poll(); i++) Engine.Step();
                string reason = null;
                for (int i = 0; i < 10 && !defense.Settled(out reason); i++) Engine.Step();
                // Settled is checked once more so that a failure shows its reason as the assertion
                // message.
                Assert.True(defense.Settled(out reason), reason);
                defense.Complete();
                var guard = CharacterManager.Instance.GetCharacter("OCGuard_GuardA");
                Assert.NotNull(guard);
                Assert.Equal(2000100, guard.CurrentWeapon.ItemID);

                // Sets ready, player and outward in the same way a joined world would before the
                // scenario runs.
                World.Use("ready", true); World.Use("player", World.Player); World.Use("outward", Vector3.right);
                Plugin.Armed = true;
                // The player is moved away from the gate, to (-30, 0, 20).
                World.Player.Teleport(new Vector3(-30, 0, 20), Quaternion.identity);
                // "Outdoor_Bandit1" is the UID of the second outdoor actor, which Intruder turned
                // into the hyena.
                scenario(guard, CharacterManager.Instance.GetCharacter("Outdoor_Bandit1"), npc, log);
            }
            finally { navigation.Dispose(); townMesh.Remove(); outdoorMesh.Remove(); }
        }
    }
}
