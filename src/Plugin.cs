/*
 * Joins the outdoor region scene to the city scene at runtime. While the city scene is active, the
 * region is loaded additively and its components are disabled. It is then shifted so that its gate
 * meets the city wall, and its parts are handed to helper systems in a fixed, staged order before
 * saving and travel are enabled. Update drives the flow: it retries Begin on a timer, and Begin
 * hands off to StartAfterNotice, StartPreload and then the FinishPreload coroutine, which has
 * timeouts. PrepareRegion records the loaded region in regionScene, and FinishPreload requires
 * that before continuing. Shared state includes the static Armed and Loading flags and the seam
 * point with its outward direction. Many internal methods act as permission checks that consult
 * the helper objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace OpenCierzo {
    /// <summary>
    /// The version string here matches the text that Awake and Begin log and show, and Id is reused
    /// as the base of every Harmony instance ID.
    /// </summary>
    [BepInPlugin(Plugin.Id, "Open Cierzo", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Each Harmony instance gets this ID or this ID plus a suffix, so unpatching by one
        /// instance's ID leaves the other instances' patches in place.
        /// </summary>
        public const string Id = "Torletra.OpenCierzoPrototype";
        /// <summary>
        /// City must be the active scene before Begin proceeds. Region is the additive scene:
        /// IsDonor matches component scenes against it, and RecordLocalTravel compares travel
        /// targets against both names.
        /// </summary>
        internal const string City="CierzoNewTerrain", Region="ChersoneseNewTerrain";
        /// <summary>
        /// Assigned once in Awake.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Armed is set in StartPreload right before the region load and cleared only in
        /// ReleaseWorldForUnload. Loading stays true from that point until FinishPreload has built
        /// the gate and boundary. It drives the 180 s watchdog and blocks donor network
        /// registration.
        /// </summary>
        internal static volatile bool Armed,Loading;
        /// <summary>
        /// Holds the last message so SetStatus can skip logging text that has not changed.
        /// </summary>
        string status="Waiting for Cierzo.";
        /// <summary>
        /// Points are split into town and region sides by the signed distance Dot(position - seam,
        /// outward), where a positive value means outside. regionOffset is the translation applied
        /// to the donor scene in PrepareRegion.
        /// </summary>
        Vector3 regionOffset,seam,outward;HingedGate physicalGate;CoopSession coop;LoadingNotice loadingNotice;bool starting;ImportedBoundaryScope importedBoundary;bool travelPending,hooksReady,menuAfterItemRecovery;Harmony patches;bool ready,failed,outside;Scene cityScene,regionScene;Character player;Vector3 cityGate,regionGate,cityArrival,regionArrival;Quaternion cityRotation,regionRotation;float started,nextAutoStartCheck,presentationStarted;string presentationPhase;bool bringLocalsOutside;
        /// <summary>
        /// Reads the unload state from sessionExit so the flag is kept in one place.
        /// </summary>
        bool unloading{get{return sessionExit.Unloading;}}
        /// <summary>
        /// Every Harmony instance is created separately, and hooksReady becomes true only if every
        /// Install returns. If one throws, hooksReady stays false, so the main-menu callback in
        /// NativeSceneLoaded will not clear failed or WorldPersistence.Faulted.
        /// </summary>
        void Awake(){Instance=this;coop=new CoopSession(this);try{WorldPersistence.Install(new Harmony(Id+".persistence"));LoadingPresentation.Install(new Harmony(Id+".loading"));ActorEvents.Install(new Harmony(Id+".actors"));CoopItemSync.Install(new Harmony(Id+".coopitems"));CoopInboundSync.Install(new Harmony(Id+".coopreceive"));Guards.InstallSessionHooks(new Harmony(Id+".session"));hooksReady=true;}catch(Exception e){WorldPersistence.Stop("Save hooks could not be installed. Close the game before loading a character.",e);}Logger.LogInfo("Open Cierzo 1.2.0 loaded. Experimental online and split-screen co-op; same mod version required on every peer.");}
        /// <summary>
        /// Skips repeated text, so helpers that receive this as a callback can report the same
        /// state every frame while it is logged only once.
        /// </summary>
        internal void SetStatus(string text){if(status==text)return;status=text;Logger.LogInfo(text);}
        internal void LogEvent(string text){Logger.LogInfo(text);}
        /// <summary>
        /// Runs all per-frame work. A single catch turns any exception into a permanent Fail until
        /// the next main-menu reset.
        /// </summary>
        void Update(){
            try{
                // Runs before every early return, so co-op ticking continues during menu return,
                // unload and loading.
                coop.Tick();
                // Nothing else runs while a menu return or a native unload is in progress.
                if(sessionExit.MenuPending||unloading)return;
                // Auto-start is throttled. Begin is retried every 0.5 s, or every 0.05 s while
                // LoadingPresentation.Holding is true, and starting stops retries while a start is
                // already under way.
                if(!Armed&&!failed&&!starting&&Time.realtimeSinceStartup>=nextAutoStartCheck){
                    nextAutoStartCheck=Time.realtimeSinceStartup+(LoadingPresentation.Holding?.05f:.5f);Begin();
                }
                if(!Armed)return;
                // Watchdog measured from started, which StartPreload sets. It can only fire while
                // Loading is still true, so a FinishPreload that has passed the boundary step is
                // never timed out here.
                if(Loading&&Time.realtimeSinceStartup-started>180f&&!failed)Fail("Preload exceeded three minutes. Restart the game; do not keep waiting indefinitely.",null);
                // Terrain ticks as soon as the session is armed, even before ready, and pauses
                // while travel is pending.
                if(!failed&&!unloading&&!travelPending)outdoorTerrain.Tick();
                // Until setup is ready and a player exists with no travel pending, the defense
                // recovery state is reset every frame and no gameplay logic runs.
                if(!ready||failed||!player||travelPending){cityDefense.ResetRecovery();return;}
                // Set by TryBeginMenuReturn. Pending item recovery is finished frame by frame, and
                // only once saving is item-safe does the flag clear and the main menu load. The
                // return skips all other gameplay logic while this is pending.
                if(menuAfterItemRecovery){droppedItems.FinishPending(SetStatus,Time.realtimeSinceStartup);if(droppedItems.SavingSafe){menuAfterItemRecovery=false;NetworkLevelLoader.Instance.GoMainMenu();}return;}
                // Fallen-item recovery runs only when every condition in ItemRecoveryActive holds.
                if(ItemRecoveryActive)droppedItems.Tick(SetStatus);
                // Supported is checked on every frame, so a session that stops being supported
                // after startup is ended through Fail.
                if(!CoopSession.Supported){Fail("Open Cierzo requires one or two local players.",null);return;}
                // Example: with seam (0,0,0) and outward (1,0,0), a player at (3,0,2) gives signed
                // = 3, so outside is true, while a player at (-1,0,0) gives -1 and is inside.
                Vector3 playerPosition=player.transform.position;float signed=Vector3.Dot(playerPosition-seam,outward);outside=signed>0f;
                // Called on every frame that the local player spends outside.
                if(outside)RegionReset.Visit();
                regionalEnvironment.Update(signed);
                // Min picks the living player furthest toward the town side. PlayerGateDistances
                // falls back to the local player's value when no such character exists.
                if(importedBoundary!=null)importedBoundary.Update(PlayerGateDistances(signed).Min());
                // The gate is given the position of every living, player-owned character, local or
                // remote.
                if(physicalGate!=null)physicalGate.Update(CharacterManager.Instance.Characters.Values.Where(c=>c&&c.OwnerPlayerSys!=null&&c.Alive).Select(c=>c.transform.position));
                // Both navigation systems learn the current gate state on every frame.
                navigation.Update(GateIsOpen);townNavigation.Update(GateIsOpen);
                // Only the authority advances city defense, and only while gameplay is not paused.
                // Otherwise recovery is reset, and peers without authority run the remote tick
                // instead.
                if(CoopSession.Authority&&NetworkLevelLoader.Instance&&!NetworkLevelLoader.Instance.IsGameplayPaused)cityDefense.Tick();else{cityDefense.ResetRecovery();if(!CoopSession.Authority)cityDefense.RemoteTick();}
                // The authority judges outdoor events by the world host character, and other peers
                // use their own player. actors.Tick receives true when any living player is
                // outside.
                Character worldHost=CoopSession.Authority?CharacterManager.Instance.GetWorldHostCharacter():player;ActorEvents.Update(worldHost&&WorldPersistence.IsOutside(worldHost.transform.position));CampingNotice.Tick();actors.Tick(PlayerGateDistances(signed).Any(d=>d>0f),SetStatus);
                foreach(SplitPlayer split in SplitScreenManager.Instance.LocalPlayers){
                // One latch per local PlayerID is created on first use. Sample turns the held
                // interact input, with the frame count and unscaled time, into a single press.
                Character user=split.AssignedCharacter;if(!user||user.OwnerPlayerSys==null)continue;int id=user.OwnerPlayerSys.PlayerID;GatePressLatch latch;if(!localGatePresses.TryGetValue(id,out latch)){latch=new GatePressLatch();localGatePresses.Add(id,latch);}bool press=latch.Sample(ControlsInput.InteractHold(id),Time.frameCount,Time.unscaledTime);
                // A press counts only with gate focus and without a quick-slot toggle. Without
                // permission the player only gets a notice, and permitted toggles go through
                // coop.Toggle rather than ToggleGate.
                if(press&&GateFocusFor(user)&&!ControlsInput.QuickSlotToggled(id)){if(GatePermission.Allowed)coop.Toggle(user);else user.CharacterUI.ShowInfoNotification("Speak to Burac Carillon and complete his preparation check before opening the gate.");}
                }
            }catch(Exception e){Fail("Open Cierzo stopped after an error. Restart the game.",e);}
        }
        /// <summary>
        /// Each check returns quietly so that Update calls again at the next retry time. Only a
        /// thrown exception turns into Fail.
        /// </summary>
        void Begin(){
            try{
                if(!LoadingPresentation.NativeReady)return;
                // The active scene must be the city, and that scene is kept as cityScene for all
                // later lookups.
                cityScene=SceneManager.GetActiveScene();if(cityScene.name!=City)return;
                if(!SplitScreenManager.Instance||SaveManager.Instance==null||!CharacterManager.Instance)return;
                player=CharacterManager.Instance.GetFirstLocalCharacter();if(!player||player.OwnerPlayerSys==null||!player.CharacterUI)return;
                if(!CoopSession.Supported)return;
                // A guest waits here until the host's world snapshot has arrived, and Update keeps
                // retrying.
                if(!coop.SnapshotReady){SetStatus("Waiting for the host to send the Open Cierzo world. Both players need version 1.2.0.");return;}
                if(SaveManager.Instance.SaveInProgress||NetworkLevelLoader.Instance.IsSaveInProgress){SetStatus("Waiting for the current save to finish before loading Open Cierzo.");return;}
                // The presentation is cancelled but starting is not set, so Begin keeps being
                // retried. The warning is logged once because SetStatus skips repeated text.
                if(SceneManager.GetSceneByName(Region).isLoaded){LoadingPresentation.Cancel();SetStatus("Chersonese is already loaded unexpectedly. Restart the game before continuing.");return;}
                if(!ActorEvents.CanInitialize(player)){LoadingPresentation.Cancel();SetStatus("Open Cierzo is waiting for a character without an active summon.");return;}
                if(player.IsDead)Logger.LogInfo("Native defeat recovery pending: rebuilding event containers before the game's resurrection callbacks.");
                // starting is set before the coroutine begins, so Update stops calling Begin while
                // the start is under way.
                starting=true;presentationStarted=Time.realtimeSinceStartup;presentationPhase=null;
                // The presentation targets the region when either persistence or native travel
                // says the player resumes outside, and the city otherwise.
                LoadingPresentation.Ensure(WorldPersistence.ResumingOutside||NativeTravel.ResumingOutside?Region:City);
                // The notice is created first so that StartAfterNotice can let it render before
                // the heavy preload.
                loadingNotice=new LoadingNotice(player.CharacterUI,transform);StartCoroutine(StartAfterNotice());}catch(Exception e){Fail("Open Cierzo could not start. Restart before retrying.",e);}
        }
        /// <summary>
        /// Lets the loading notice render, then re-checks Begin's conditions because they can
        /// change over the frames in between.
        /// </summary>
        IEnumerator StartAfterNotice(){
            // Waiting one frame and then to the end of a frame gives the notice a rendered frame
            // before the blocking work starts.
            yield return null;yield return new WaitForEndOfFrame();if(failed){yield break;}
            // If any condition no longer holds, the notice and presentation are undone and
            // starting is cleared, so Update's retry can call Begin again.
            if(!LoadingPresentation.NativeReady||SceneManager.GetActiveScene().name!=City||SaveManager.Instance==null||SaveManager.Instance.SaveInProgress||NetworkLevelLoader.Instance.IsSaveInProgress||!CoopSession.Supported||!ActorEvents.CanInitialize(player)){HideLoadingNotice();LoadingPresentation.Cancel();starting=false;yield break;}
            StartPreload();
        }
        /// <summary>
        /// Reads the city anchors, installs the guard patches, arms the session and starts the
        /// additive region load.
        /// </summary>
        void StartPreload(){
            try{
                Notice("Preparing the world...",0.08f);
                coop.PrepareGuest();
                Logger.LogInfo("Game build verification: "+verifiedBuild.Verify(Application.dataPath,KnownBuild.Files)+" file hashes; unchanged verified files reused within this session.");
                StaticBatchRelocator.ValidateAccessor();
                // Find throws if the anchor is missing, and the catch below then fails without
                // arming.
                var areaSwitch=Find(cityScene,"Environment/AreaSwitchChersonese");cityRotation=Quaternion.LookRotation(Flat(areaSwitch.forward));
                Transform cityWall=Find(cityScene,WorldJoin.GatePath);
                // outward is the wall's flattened backward direction, and seam is the wall's
                // position. Every inside/outside test in this class uses these two values.
                outward=-Flat(cityWall.forward);seam=cityWall.position;
                // The city gate point lies 1.5 units ahead of the area switch, and the arrival
                // point lies 5 units ahead of Spawn1 in the same flattened direction.
                cityGate=areaSwitch.position+Flat(areaSwitch.forward)*1.5f;cityArrival=Find(cityScene,"Environment/Spawn1").position+Flat(areaSwitch.forward)*5f;
                // The guard patches are installed only when patches is null. A failure before
                // arming sets it back to null, so the next attempt installs them again.
                if(patches==null){patches=new Harmony(Id);Guards.Install(patches);DroppedItemRecovery.Install(patches);}
                // From here on the session is armed, the watchdog clock runs, and persistence is
                // marked as waiting.
                Armed=true;Loading=true;started=Time.realtimeSinceStartup;WorldPersistence.Waiting=true;regionalEnvironment.CaptureHost(cityScene);
                SetStatus("Preloading Chersonese. A pause or hitch is expected. Saving resumes after the world is ready.");
                // Suppress quest activations before the new scene or a
                // scene-loaded callback can run. Writing this list after the
                // scene has been added is too late if the donor check is queued.
                navigation.BeforeLoad();townNavigation.BeforeLoad();
                // Additive load, so the city stays the active scene while the region is added
                // beside it.
                var op=SceneManager.LoadSceneAsync(Region,LoadSceneMode.Additive);
                // A null operation is turned into an exception so that the catch below reports it.
                if(op==null)throw new InvalidOperationException("Unity returned no scene-loading operation.");StartCoroutine(FinishPreload(op));
            }catch(Exception e){
                // Harmony patches are removed only when the failure came before Armed was set, and
                // forgotten so the next attempt installs them again; once armed, the patched guards
                // must stay in place to keep saving blocked for the rest of the session.
                if(!Armed&&patches!=null){patches.UnpatchSelf();patches=null;}
                // The message depends on whether Armed had already been set when the failure
                // happened.
                Fail(Armed?"Preload failed. Restart the game; saving remains blocked.":"Test could not start. No area was loaded. Restart before retrying.",e);
            }
        }
        /// <summary>
        /// Completes the join in timed stages. Each stage checks failed and stops the coroutine
        /// once Fail has run.
        /// </summary>
        IEnumerator FinishPreload(AsyncOperation op){
            // Progress is divided by 0.9 and clamped. An operation progress of 0.45 shows 0.12 +
            // 0.48 * 0.5 = 0.36, and anything from 0.9 up shows 0.60.
            while(!op.isDone){Notice("Loading landscape...",.12f+.48f*Mathf.Clamp01(op.progress/.9f));yield return null;}
            if(failed)yield break;
            try{
                // regionScene is assigned only in PrepareRegion, so an invalid or unloaded scene
                // here means the region setup never completed.
                if(!regionScene.IsValid()||!regionScene.isLoaded)throw new InvalidOperationException("The donor scene did not pass the scene-loaded guard.");
                // Syncing transforms makes the colliders relocated in PrepareRegion visible to the
                // ground raycasts that follow.
                Notice("Preparing paths, resources and actors...",.64f);Physics.SyncTransforms();
                // Ground throws when no walkable floor lies under a point, and the catch turns
                // that into Fail.
                cityArrival=Ground(cityArrival,cityScene);regionArrival=Ground(regionArrival,regionScene);
                // Occlusion culling is turned off on every camera. The first original value per
                // camera is kept, and ReleaseWorldForUnload restores it.
                foreach(var cam in Camera.allCameras){if(!originalOcclusion.ContainsKey(cam))originalOcclusion.Add(cam,cam.useOcclusionCulling);cam.useOcclusionCulling=false;}
                // Both city exit objects are disabled, and their triggers are recorded so
                // IsRemovedTravel recognises them later.
                DisableCityExit("Environment/AreaSwitchChersonese");DisableCityExit("Environment/AreaSwitchChersonese (NoCondition)");
                player.ClearMostRelevantInteractableIndex();
                // WorldJoin.Build receives Quarantine, so any component it blocks is recorded in
                // blockedInstances.
                physicalGate=WorldJoin.Build(cityScene,regionScene,seam,outward,Quarantine,SetStatus);
                // The boundary collider comes from the donor scene's map bounds, and the boundary
                // is updated at once with the player's signed distance.
                importedBoundary=new ImportedBoundaryScope(Find(regionScene,"Environment/MapBounds/Cube (41)").GetComponent<BoxCollider>(),s=>Logger.LogInfo(s));importedBoundary.Update(Vector3.Dot(player.transform.position-seam,outward));
                // Clearing Loading ends the watchdog and lifts the block on donor network
                // registration in AllowNetworkRegistration.
                Loading=false;
                WorldPersistence.PrepareInteractionStates();
                // The join transform already exists. Applying it now allows
                // NavMesh.Raycast in each initializing resource to use the
                // outdoor graph instead of an impossible city-to-region line.
                navigation.Activate(regionOffset,seam,outward,SetStatus);
                // Town navigation takes the joined approach triangulation from outdoor navigation,
                // and the field is then reset so it no longer holds that data.
                townNavigation.Begin(cityScene,regionScene,seam,outward,navigation.JoinedApproach,SetStatus);
                navigation.JoinedApproach=default(NavMeshTriangulation);
                // City defense is prepared before resources, fixtures and actors are activated. It
                // receives the actors, town navigation and network views it works with.
                cityDefense.Prepare(cityScene,actors,townNavigation,networkViews,seam,outward,WorldPersistence.SavedCharacters,SetStatus);
                resources.Activate(cityScene,seam,outward,ReleaseResourceScript,SetStatus,WorldPersistence.SavedResourceIDs,WorldPersistence.SavedLooseIDs);
                fixtures.Activate(cityScene,seam,outward,regionOffset,ReleaseResourceScript,SetStatus,WorldPersistence.SavedFixtureIDs,WorldPersistence.SavedSoulSpots);
                // Actor events are prepared before actors.Activate, and inbound co-op data is
                // released only after actors are active.
                ActorEvents.Prepare(actors,WorldPersistence.SavedEventStates);
                actors.Activate(cityScene,ReleaseResourceScript,WorldPersistence.SavedCharacters,SetStatus,WorldPersistence.SavedSoulSpots,WorldPersistence.SavedItems);CoopInboundSync.Release();WorldPersistence.DiscardRepeatedEquipment(actors.DiscardedEquipment);
                OutdoorFoliage.Join(regionScene,seam,outward,SetStatus);
                // Records the ownership rules now, while every helper's ownership is in place, for
                // the coverage report written later.
                coverage.RememberOwnership(CoverageOwner);
            }catch(Exception e){Fail("Gate setup stopped: "+(string.IsNullOrEmpty(e.Message)?e.GetType().Name:e.Message)+". Close the game; saving remains blocked.",e);}
            if(failed)yield break;
            // Two frames pass before the resource polling loop.
            yield return null;yield return null;
            // Resources are validated and polled on every frame for up to 30 seconds. A timeout
            // calls Fail, which sets failed and so ends the loop.
            DateTime resourceDeadline=DateTime.UtcNow.AddSeconds(30);Notice("Preparing interactions...",.76f);bool resourcesReady=false;
            while(!resourcesReady&&!failed){
                try{resources.Validate(WorldPersistence.SavedResourceIDs);resourcesReady=resources.Initialized();if(!resourcesReady&&DateTime.UtcNow>resourceDeadline)Fail("Outdoor resource initialization timed out: "+resources.WaitingFor+". Close the game; saving remains blocked.",null);}catch(Exception e){Fail("Outdoor resource initialization failed. Close the game; saving remains blocked.",e);}
                if(!resourcesReady)yield return null;
            }
            if(failed)yield break;
            // Restore begins only after every resource reports that it is initialized.
            try{WorldPersistence.BeginRestore(player,physicalGate);}catch(Exception e){Fail("Outdoor resource setup failed. Close the game; saving remains blocked.",e);}
            if(failed)yield break;
            // Restore polling is allowed 60 seconds, and the timeout message includes the reason
            // the restore is still waiting.
            DateTime deadline=DateTime.UtcNow.AddSeconds(60);Notice("Restoring your world...",.84f);
            bool restored=false;
            while(!restored&&!failed){
                try{restored=WorldPersistence.PollRestore(player);if(!restored&&DateTime.UtcNow>deadline)Fail("Saved world objects did not finish loading ("+WorldPersistence.RestoreWaitReason+"). Close the game; the previous save has not been overwritten.",null);}catch(Exception e){Fail("World restore failed. Close the game; saving remains blocked.",e);}
                if(!restored)yield return null;
            }
            if(failed)yield break;
            // World restore needs actor dialogue/looting. Native town navigation is
            // prepared separately; no guard has received a movement order yet.
            DateTime navigationDeadline=DateTime.UtcNow.AddSeconds(90);bool navigationReady=false;
            while(!navigationReady&&!failed){
                try{navigationReady=townNavigation.Poll();if(!navigationReady&&DateTime.UtcNow>navigationDeadline)Fail("Town enemy paths did not finish loading; saving remains blocked.",null);}catch(Exception e){Fail("Town enemy navigation setup failed; saving remains blocked.",e);}
                if(!navigationReady){Notice("Preparing town paths...",.91f);yield return null;}
            }
            if(failed)yield break;
            Notice("Finishing the environment...",.93f);
            try{
                // Donors are complete here. Validate before any resident
                // receives a threat or prompt, so failed ownership cannot
                // create partially live hostile state or saved query filters.
                networkViews.ValidateHost();
                // Details, effects, environment, terrain and map markers are activated in this
                // order, and each one can release blocked scripts through ReleaseResourceScript.
                outdoorDetails.Activate(cityScene,seam,outward,ReleaseResourceScript,SetStatus);
                resourceEffects.Activate(resources.Contains,SetStatus);
                outdoorEnvironment.Activate(cityScene,seam,outward,ReleaseResourceScript,SetStatus);
                regionalEnvironment.Activate(cityScene,Vector3.Dot(player.transform.position-seam,outward),ReleaseResourceScript,SetStatus);
                outdoorTerrain.Activate(ReleaseResourceScript,SetStatus);
                mapMarkers.Activate(ReleaseResourceScript,SetStatus);
            }catch(Exception e){Fail("Outdoor details setup failed. Close the game; saving remains blocked.",e);}
            if(failed)yield break;
            // A null result means no arrival override. RegionReset then depends only on the
            // position, and ActorEvents.Complete falls back to the player's inside/outside state.
            bool? forceLocalTransition=null;
            try{
                forceLocalTransition=NativeTravel.RestoreArrival(player,regionScene);
                // Teleports the other local players to their saved poses, or next to the player,
                // before quests and actors complete.
                RestoreLocalTravel();
                fixtures.BeginQuestChecks();
                actors.Complete(SetStatus);
                cityDefense.Complete();
                networkViews.ValidateRuntime();
                navigation.ValidateSpawns(actors.SpawnPositions,SetStatus);
                // One immediate update with the restored gate state and position, before the first
                // Update frame runs.
                navigation.Update(GateIsOpen);townNavigation.Update(GateIsOpen);regionalEnvironment.Update(Vector3.Dot(player.transform.position-seam,outward));
                // The visit is recorded unless arrival explicitly returned false, and only when
                // the player stands outside.
                if((!forceLocalTransition.HasValue||forceLocalTransition.Value)&&WorldPersistence.IsOutside(player.transform.position))RegionReset.Visit();
            }catch(Exception e){Fail("World arrival or quest initialization failed; saving remains blocked.",e);}
            if(failed)yield break;
            // Updates the boundary again for the possibly teleported player, then syncs
            // transforms.
            importedBoundary.Update(Vector3.Dot(player.transform.position-seam,outward));
            Physics.SyncTransforms();
            // The coverage report goes into the BepInEx root folder. Failing to write it only logs
            // a warning and never calls Fail.
            try{coverage.Report(Path.Combine(BepInEx.Paths.BepInExRootPath,"OpenCierzo-world-coverage.tsv"),CoverageOwner,s=>Logger.LogInfo(s),s=>Logger.LogWarning(s));}catch(Exception e){Logger.LogWarning("World coverage report could not be written: "+e.Message);}
            // Shows Ready for at least one rendered frame before the notice is hidden.
            Notice("Ready",1f);yield return null;yield return new WaitForEndOfFrame();
            if(!failed){
                // ready is set before actor events and the first actor tick, so WorldReady and
                // GateFocusFor already see the world as ready.
                ready=true;
                try{ActorEvents.Complete(forceLocalTransition??WorldPersistence.IsOutside(player.transform.position));}catch(Exception e){Fail("Regional actor event startup failed; saving remains blocked.",e);yield break;}
                HideLoadingNotice();LoadingPresentation.Complete();
                try{actors.Tick(WorldPersistence.IsOutside(player.transform.position),SetStatus);}catch(Exception e){Fail("Outdoor encounter startup failed; saving remains blocked.",e);yield break;}
                Logger.LogInfo("Joined-world setup completed in "+(Time.realtimeSinceStartup-presentationStarted).ToString("F2")+" seconds; restored position="+player.transform.position+".");
                // Only the authority asks for a save once the joined world is complete.
                if(CoopSession.Authority)SaveManager.Instance.SetSaveRequired();
                SetStatus("Open Cierzo ready. Saving and native area travel enabled.");
            }
        }
        /// <summary>
        /// Receives the loaded region scene and inerts it. Helpers capture their parts first, while
        /// components are still in their loaded state. Then every script and active system is
        /// disabled and the scene is shifted by the join offset.
        /// </summary>
        internal void PrepareRegion(Scene scene){
            // After a failure, the region scene is hidden rather than prepared.
            if(failed){foreach(var stale in scene.GetRootGameObjects())stale.SetActive(false);return;}
            try{
                regionScene=scene;int blocked=0,colliders=0,renderers=0;var roots=scene.GetRootGameObjects();
                coverage.Capture(scene);
                networkViews.Prepare(cityScene,scene,SetStatus);
                resources.Capture(scene);
                actors.Capture(scene);
                NativeTravel.Capture(scene);
                fixtures.Capture(scene);
                mapMarkers.Capture(scene);
                outdoorDetails.Capture(scene);
                resourceEffects.Capture(scene);
                outdoorEnvironment.Capture(scene);
                regionalEnvironment.Capture(scene);
                outdoorTerrain.Capture(scene);
                OutdoorFoliage.Capture(scene);
                // Every MonoBehaviour is disabled and its instance ID recorded, so IsDonor later
                // reports it as donor without checking its scene.
                foreach(var root in roots){
                    foreach(var mb in root.GetComponentsInChildren<MonoBehaviour>(true)){
                        if(mb){blockedInstances.Add(mb.GetInstanceID());mb.enabled=false;blocked++;}
                    }
                    foreach(var c in root.GetComponentsInChildren<Camera>(true))c.enabled=false;
                    foreach(var a in root.GetComponentsInChildren<AudioListener>(true))a.enabled=false;
                    foreach(var a in root.GetComponentsInChildren<AudioSource>(true)){a.Stop();a.enabled=false;}
                    foreach(var light in root.GetComponentsInChildren<Light>(true))light.enabled=false;
                    foreach(var anim in root.GetComponentsInChildren<Animator>(true))anim.enabled=false;
                    foreach(var anim in root.GetComponentsInChildren<Animation>(true))anim.enabled=false;
                    foreach(var agent in root.GetComponentsInChildren<NavMeshAgent>(true))agent.enabled=false;
                    // Particles are stopped and cleared, and rigidbodies become kinematic with
                    // collision detection off, so nothing moves or collides while the scene is
                    // staged.
                    foreach(var particles in root.GetComponentsInChildren<ParticleSystem>(true))particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                    foreach(var body in root.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.detectCollisions=false;}
                    // Region characters are deactivated outright. Actor helpers captured them
                    // before this step.
                    foreach(var resident in root.GetComponentsInChildren<Character>(true))resident.gameObject.SetActive(false);
                    // Trigger colliders are disabled, while solid colliders stay enabled and are
                    // only counted for the log.
                    foreach(var col in root.GetComponentsInChildren<Collider>(true)){
                        if(col.isTrigger)col.enabled=false;
                        else if(col.enabled)colliders++;
                    }
                    foreach(var renderer in root.GetComponentsInChildren<Renderer>(true))if(renderer.enabled)renderers++;
                    // Every root except Environment is deactivated, so only the environment
                    // geometry stays live.
                    if(root.name!="Environment")root.SetActive(false);
                }
                Physics.SyncTransforms();
                var localApproach=Find(scene,"Interactions/NormalCierzo/mdl_env_buildingWoodWallGateA (2)");
                // Ground heights at the donor gate and at the city seam give the vertical part of
                // the join.
                float donorGround=GroundJoin.AtGate(scene,localApproach.position);
                float cityGround=GroundJoin.AtGate(cityScene,seam);
                // Example: seam (100, _, 50), donor gate (20, _, -10), city ground 12 and donor
                // ground 4 give an offset of (80, 8, 60).
                regionOffset=new Vector3(seam.x-localApproach.position.x,cityGround-donorGround,seam.z-localApproach.position.z);
                // Returns the number of batched renderers it moved, which is used only in the log
                // line below.
                int batched=StaticBatchRelocator.Relocate(scene,roots,regionOffset);
                // The region gate lies 2.5 units ahead of the outdoor area switch, and the region
                // arrival point is the donor Spawn1.
                var outdoorSwitch=Find(scene,"Environment/AreaSwitches/0_AreaSwitchCierzo");regionGate=outdoorSwitch.position+Flat(outdoorSwitch.forward)*2.5f;
                regionArrival=Find(scene,"Environment/Spawn1").position;regionRotation=Quaternion.LookRotation(Flat(outdoorSwitch.forward));
                Logger.LogInfo("Donor scenery prepared: "+blocked+" disabled scripts; "+colliders+" solid colliders; "+renderers+" renderers; "+batched+" batched renderers relocated. Join offset="+regionOffset+"; region gate="+regionGate+"; arrival="+regionArrival);
            }catch(Exception e){foreach(var stale in scene.GetRootGameObjects())stale.SetActive(false);Fail("Chersonese setup stopped: "+e.Message+" Close the game before retrying.",e);}
        }internal bool AllowRegionEntry(NodeTreeWaitForLoading waiter){return actors.AllowRegionEntry(waiter)&&fixtures.AllowQuestStart(waiter);}
        /// <summary>
        /// Targets owned by actors are never suppressed. For any other target, the fixtures decide.
        /// </summary>
        internal bool SuppressQuestActivation(GameObject target){return!actors.Contains(target)&&fixtures.SuppressActivation(target);}
        /// <summary>
        /// Turns off every travel trigger under the exit and records its instance ID, then
        /// deactivates the exit object itself.
        /// </summary>
        void DisableCityExit(string path){
            var exit=Find(cityScene,path);
            foreach(var trigger in exit.GetComponentsInChildren<InteractionTriggerBase>(true)){
                removedTravelTriggers.Add(trigger.GetInstanceID());trigger.CanBeTriggered=false;
                if(trigger.InteractionCollider)trigger.InteractionCollider.enabled=false;
                trigger.enabled=false;
            }
            exit.gameObject.SetActive(false);
        }
        /// <summary>
        /// Removed triggers count only while the session is armed.
        /// </summary>
        internal bool IsRemovedTravel(InteractionTriggerBase trigger){return Armed&&trigger&&removedTravelTriggers.Contains(trigger.GetInstanceID());}
        /// <summary>
        /// GateIsOpen is false whenever no gate has been built.
        /// </summary>
        internal bool IsLocalPlayer(Character character){return character&&SplitScreenManager.Instance&&SplitScreenManager.Instance.LocalPlayers.Any(p=>p.AssignedCharacter==character);}internal bool GateIsOpen{get{return physicalGate!=null&&physicalGate.IsOpen;}}
        /// <summary>
        /// True with no split-screen manager, or with at most two local players.
        /// </summary>
        internal static bool SessionEligible{get{return!SplitScreenManager.Instance||SplitScreenManager.Instance.LocalPlayerCount<=2;}}
        internal static bool PersistenceEligible{get{return CoopSession.Authority;}}
        /// <summary>
        /// Without gate permission the prompt always reads Gate Locked.
        /// </summary>
        internal string GateText{get{return GatePermission.Allowed?physicalGate.Prompt:"Gate Locked";}}internal bool GateFocus{get{return GateFocusFor(player);}}
        /// <summary>
        /// Decides whether a character may use the gate. Within 10 units horizontally and 5
        /// vertically the gate must also be roughly in view, and within 4 units it always counts.
        /// </summary>
        internal bool GateFocusFor(Character user){
            if(!ready||failed||!user||physicalGate==null||user.IsDead)return false;
            var ui=user.CharacterUI;if(!ui||ui.IsMenuFocused||ui.IsDialogueInProgress||ui.IsChatPanelFocused||ui.IsInputFieldFocused)return false;
            // Another interactable takes priority unless it is one of the removed city travel
            // triggers.
            var interactable=user.Interactable;if(interactable&&!IsRemovedTravel(interactable))return false;
            if(!string.IsNullOrEmpty(user.PressText)||!string.IsNullOrEmpty(user.HoldText))return false;
            // Compares squared distances, where 100 means 10 units. A gate 12 units away, or 6
            // units above the player, gives no focus.
            Vector3 delta=physicalGate.Position-user.transform.position;Vector3 flat=delta;flat.y=0;if(flat.sqrMagnitude>100f||Mathf.Abs(delta.y)>5f)return false;
            // At 4 units or less, focus is unconditional. Beyond that, the camera forward (or the
            // body forward when there is no camera) must not point away from the gate; a dot of
            // -0.1 or less, such as -1 when facing away, gives no focus.
            if(flat.sqrMagnitude<=16f)return true;var camera=user.GetComponentInChildren<Camera>();var gaze=camera?camera.transform.forward:user.transform.forward;return Vector3.Dot(Flat(gaze),Flat(delta))>-.1f;
        }
        internal static bool HasMultipleLocalPlayers{get{return SplitScreenManager.Instance&&SplitScreenManager.Instance.LocalPlayerCount>1;}}
        /// <summary>
        /// Matches the character UID against each local player's assigned character, and returns
        /// null when there is no split-screen manager or no match.
        /// </summary>
        internal static Character FindLocalPlayer(string uid){return SplitScreenManager.Instance?SplitScreenManager.Instance.LocalPlayers.Select(p=>p.AssignedCharacter).FirstOrDefault(c=>c&&(string)c.UID==uid):null;}
        /// <summary>
        /// Poses are saved only for an armed, non-defeat return to the city with a negative spawn
        /// index. Travel to the region without defeat sets bringLocalsOutside instead.
        /// </summary>
        internal void RecordLocalTravel(string area,int spawn,bool defeat=false){travelPoses.Clear();bringLocalsOutside=area==Region&&!defeat;if(!defeat&&Armed&&area==City&&spawn<0)foreach(var sp in SplitScreenManager.Instance.LocalPlayers){Character c=sp.AssignedCharacter;if(c)travelPoses[(string)c.UID]=new KeyValuePair<Vector3,Quaternion>(c.transform.position,c.transform.rotation);}}
        /// <summary>
        /// A saved pose wins. Otherwise other local players are grounded 1.25, 2.5, … units to the
        /// +x side of the player in the region. Ground throws if there is no floor, which
        /// FinishPreload turns into Fail.
        /// </summary>
        void RestoreLocalTravel(){int offset=0;foreach(var sp in SplitScreenManager.Instance.LocalPlayers){Character c=sp.AssignedCharacter;if(!c)continue;KeyValuePair<Vector3,Quaternion> pose;if(travelPoses.TryGetValue((string)c.UID,out pose))c.Teleport(pose.Key,pose.Value);else if(bringLocalsOutside&&c!=player)c.Teleport(Ground(player.transform.position+Vector3.right*(1.25f*(++offset)),regionScene),player.transform.rotation);}travelPoses.Clear();bringLocalsOutside=false;}
        /// <summary>
        /// DefaultIfEmpty ensures that Min and Any never see an empty sequence; with no living
        /// players the result is just the fallback.
        /// </summary>
        IEnumerable<float> PlayerGateDistances(float fallback){
            return CharacterManager.Instance.Characters.Values.Where(c=>c&&c.OwnerPlayerSys!=null&&c.Alive).Select(c=>Vector3.Dot(c.transform.position-seam,outward)).DefaultIfEmpty(fallback);
        }
        /// <summary>
        /// A 3D check with squared distance 100, so it holds up to 10 units from the gate.
        /// </summary>
        internal bool NearGate(Character user){return user&&physicalGate!=null&&(user.transform.position-physicalGate.Position).sqrMagnitude<=100f;}
        internal void ToggleGate(){if(physicalGate!=null)physicalGate.Toggle();}
        internal void SetGateState(bool value){if(physicalGate!=null&&physicalGate.IsOpen!=value)physicalGate.SetOpen(value);}internal bool CoopPeerReady(int id){return coop.PeerReady(id);}
        /// <summary>
        /// Walks from the item up through its parent containers, with the UID set stopping at a
        /// repeated UID. An item owned by a player stops the walk with false. An item owned by
        /// resources, actors or defense, or one lying in the world outside, gives true.
        /// </summary>
        internal bool DeferCoopItem(Item item){for(var seen=new HashSet<string>();item&&seen.Add(item.UID);item=item.ParentContainer){var owner=item.OwnerCharacter;if(owner&&owner.OwnerPlayerSys!=null)return false;if(resources.Contains(item)||actors.Contains(item)||owner&&(actors.Contains(owner)||cityDefense.Owns(owner)))return true;if(item.IsInWorld&&WorldPersistence.IsOutside(item.transform.position))return true;}return false;}
        internal Dictionary<string,int> NetworkMap{get{return networkViews.Export();}}
        internal void SetNetworkMap(Dictionary<string,int> map){networkViews.Expect(map);}
        /// <summary>
        /// The result is unit length, or zero when the vector is vertical.
        /// </summary>
        static Vector3 Flat(Vector3 v){v.y=0;return v.normalized;}
        /// <summary>
        /// Example: "Environment/Spawn1" selects the root named Environment and then the child path
        /// "Spawn1". A path without a slash returns the root itself, and a missing object throws.
        /// </summary>
        internal static Transform Find(Scene scene,string path){
            int slash=path.IndexOf('/');string rootName=slash<0?path:path.Substring(0,slash);var objects=scene.GetRootGameObjects();
            GameObject root=objects.FirstOrDefault(g=>g.name==rootName);Transform t=root==null?null:(slash<0?root.transform:root.transform.Find(path.Substring(slash+1)));if(!t)throw new InvalidOperationException("Missing scene anchor: "+scene.name+"/"+path);return t;
        }
        internal static Vector3 Ground(Vector3 intended,Scene scene){
            // Rays start 3 units above the point and reach 8 units down, so they cover from 3
            // above to 5 below. Triggers are ignored, and hits are sorted nearest first.
            var hits=Physics.RaycastAll(intended+Vector3.up*3f,Vector3.down,8f,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance);
            // Only hits in the requested scene with normal.y > 0.6 (a slope under about 53°)
            // count. The result is 0.2 units above the hit.
            foreach(var hit in hits)if(hit.collider&&hit.collider.gameObject.scene==scene&&hit.normal.y>.6f)return hit.point+Vector3.up*.2f;
            throw new InvalidOperationException("No walkable ground found at "+scene.name+" "+intended);
        }
        /// <summary>
        /// Blocks a component in the same way PrepareRegion does, so that IsDonor treats it as
        /// donor.
        /// </summary>
        internal void Quarantine(MonoBehaviour component){if(component){blockedInstances.Add(component.GetInstanceID());component.enabled=false;}}
        /// <summary>
        /// Removing the ID lets IsDonor fall back to its ownership and scene checks for that
        /// component.
        /// </summary>
        void ReleaseResourceScript(MonoBehaviour component){blockedInstances.Remove(component.GetInstanceID());}
        /// <summary>
        /// Returns the first system that owns a component, for the coverage report; the order of
        /// checks decides ties. Null means unclaimed, and anything within 5 units outward of the
        /// seam, which includes the whole town side, counts as overlap.
        /// </summary>
        string CoverageOwner(Component c){
            if(resources.RetiredSource(c))return "saved loose-item source retired; native item save is authoritative";
            if(actors.Contains(c))return "native actor, quest or event hierarchy";
            var mb=c as MonoBehaviour;
            if(resources.Contains(c)&&(!mb||!IsDonor(mb)))return "native resource and item helpers";
            if(fixtures.Contains(c)&&(!mb||fixtures.Owns(mb)))return "native independent fixture";
            if(mb&&(outdoorEnvironment.Owns(mb)||regionalEnvironment.Owns(mb)))return "regional environment adapter";
            if(mb&&mapMarkers.Owns(mb))return "regional native map markers and UI";
            if(mb&&outdoorTerrain.Discarded(mb))return "non-rendering imported terrain tile; streaming intentionally disabled";
            if(mb&&outdoorTerrain.Owns(mb))return "native terrain streaming adapter";
            CentralGatherableAccessPoint shared=c as CentralGatherableAccessPoint;if(shared&&shared.InteractionCollider)return "native shared wood interaction";
            if(Vector3.Dot(c.transform.position-seam,outward)<=5f)return "town-side join overlap";
            return null;
        }
        /// <summary>
        /// Both environment systems must allow a start, and either one can veto it.
        /// </summary>
        internal bool AllowEnvironmentSoundStart(SoundPlayer component){return outdoorEnvironment.AllowSoundStart(component)&&regionalEnvironment.AllowStart(component);}
        internal bool AllowEnvironmentStart(MonoBehaviour component){return regionalEnvironment.AllowStart(component)&&outdoorEnvironment.AllowStart(component);}
        internal bool AllowRegionalAmbience(AmbienceSound component){return regionalEnvironment.AllowAmbience(component);}
        internal bool AllowRegionalAmbiencePlay(AmbienceSound component){return regionalEnvironment.AllowAmbiencePlay(component);}
        internal bool AllowResourceLootStart(MonoBehaviour component){return resources.AllowLootStart(component);}
        internal IEnumerable<string> ResourceIDs{get{return resources.IDs;}}
        internal IEnumerable<string> FixtureIDs{get{return fixtures.IDs;}}
        internal IEnumerable<string> LooseIDs{get{return resources.LooseIDs;}}
        /// <summary>
        /// ActorIDs joins the actor and defense IDs. ActorsReady needs both systems to be ready.
        /// </summary>
        internal IEnumerable<string> ActorIDs{get{return actors.IDs.Concat(cityDefense.IDs);}}internal bool ActorsReady{get{return actors.Ready&&cityDefense.Ready;}}
        /// <summary>
        /// Short-circuits, so reason comes from actors when they are unsettled and from city
        /// defense otherwise.
        /// </summary>
        internal bool ActorsSettled(out string reason){return actors.Settled(out reason)&&cityDefense.Settled(out reason);}
        internal bool WorldReady{get{return ready&&!failed&&!unloading;}}
        /// <summary>
        /// A camping squad belongs to this session only on the authority, in a fully ready world,
        /// for a squad that actors contain, while the player is outside.
        /// </summary>
        internal bool OwnsCampingSquad(AISquad squad){return CoopSession.Authority&&Armed&&WorldReady&&!travelPending&&!sessionExit.MenuPending&&!Loading&&actors.Ready&&squad&&actors.Contains(squad)&&player&&WorldPersistence.IsOutside(player.transform.position);}internal bool CampingQueryFilter(Vector3 center,out NavMeshQueryFilter filter){return townNavigation.CampingFilter(center,out filter);}
        internal void BindCampingActor(CharacterAI ai,NavMeshQueryFilter filter){if(!townNavigation.BindCamping(ai,filter))Logger.LogWarning("Native camping actor could not bind at its selected position: "+(ai&&ai.Character?(string)ai.Character.UID:"missing actor")+".");}
        /// <summary>
        /// Recovery requires a ready world on the authority, with native loading done, gameplay not
        /// paused, no save running, a living player, and both actor systems ready.
        /// </summary>
        internal bool ItemRecoveryActive{get{return WorldReady&&!travelPending&&!sessionExit.MenuPending&&!Loading&&CoopSession.Authority&&CoopSession.Supported&&NetworkLevelLoader.Instance&&NetworkLevelLoader.Instance.IsOverallLoadingDone&&!NetworkLevelLoader.Instance.IsGameplayPaused&&!NetworkLevelLoader.Instance.IsSaveInProgress&&SaveManager.Instance!=null&&!SaveManager.Instance.SaveInProgress&&player&&player.Alive&&actors.Ready&&cityDefense.Ready;}}
        internal bool ItemsSafeToSave{get{return droppedItems.SavingSafe;}}
        /// <summary>
        /// A failure while recording is turned into a persistence stop, which keeps saving blocked,
        /// instead of being thrown to the caller.
        /// </summary>
        internal void RecordFallenItem(Item item){try{droppedItems.BeforeDestroy(item);}catch(Exception e){WorldPersistence.Stop("Fallen item state could not be preserved; saving remains blocked.",e);}}internal void CancelItemRecovery(string id,bool collateral=false){droppedItems.Cancel(id,collateral);}
        internal void SelectMapMarkers(bool outsideMap){mapMarkers.Select(outsideMap);}
        /// <summary>
        /// All four systems must allow the lifecycle call, and the checks stop at the first
        /// refusal.
        /// </summary>
        internal bool AllowFixtureLifecycle(MonoBehaviour c,MethodBase method){return mapMarkers.AllowLifecycle(c,method)&&actors.AllowLifecycle(c,method)&&fixtures.AllowLifecycle(c,method)&&resources.AllowInteractionStart(c,method);}
        internal bool AllowActorMessage(Component c,string name){return actors.AllowMessage(c,name);}
        /// <summary>
        /// Only AI-controlled actor characters, or AI owned by city defense, are routed, and only
        /// on the authority while the world is ready and not paused.
        /// </summary>
        internal void RouteTownActor(CharacterAI ai,bool destinationChanged){if(CoopSession.Authority&&WorldReady&&!travelPending&&!sessionExit.MenuPending&&!Loading&&NetworkLevelLoader.Instance&&!NetworkLevelLoader.Instance.IsGameplayPaused&&((actors.Contains(ai)&&ai.Character&&ai.Character.IsAI)||cityDefense.Owns(ai)))townNavigation.Route(ai,destinationChanged);}
        /// <summary>
        /// filter is reset to default first, so callers get an empty filter whenever this returns
        /// false.
        /// </summary>
        internal bool TownQueryFilter(CharacterAI ai,out NavMeshQueryFilter filter){filter=new NavMeshQueryFilter();if(WorldReady&&!travelPending&&!sessionExit.MenuPending&&!Loading&&((actors.Contains(ai)&&ai.Character&&ai.Character.IsAI)||cityDefense.Owns(ai)))return townNavigation.Filter(ai,out filter);return false;}
        internal bool TownRecovering(CharacterAI ai){NavMeshQueryFilter filter;return TownQueryFilter(ai,out filter)&&townNavigation.Recovering(ai);}
        /// <summary>
        /// Returns false only for agents that do not belong to actors or defense. For owned agents
        /// it returns true and handles activation itself.
        /// </summary>
        internal bool EnableOwnedAgent(CharacterAI ai,NavMeshAgent agent){
            if(!ai||!agent||ai.NavMeshAgent!=agent||(!(actors.Contains(ai)&&ai.Character&&ai.Character.IsAI)&&!cityDefense.Owns(ai)))return false;
            // While the world is not ready, or paused, loading or recovering, an owned agent is
            // forced off rather than left to native handling.
            if(!WorldReady||travelPending||sessionExit.MenuPending||Loading||!ai.Character||!ai.Character.Alive||!NetworkLevelLoader.Instance||NetworkLevelLoader.Instance.IsGameplayPaused||NetworkLevelLoader.Instance.IsGameplayLoading||TownRecovering(ai)){agent.enabled=false;return true;}
            NavMeshQueryFilter filter;bool town=TownQueryFilter(ai,out filter);
            // Outside the town graph, the filter is built from the agent's own type and area mask.
            if(!town)filter=new NavMeshQueryFilter(){agentTypeID=agent.agentTypeID,areaMask=agent.areaMask};
            // Samples within 1.5 units, on the town graph when the actor is routed there and on
            // the native navmesh otherwise.
            bool accepted=AgentActivation.Enable(agent,(Vector3 point,out NavMeshHit hit)=>town?townNavigation.Sample(point,out hit,1.5f,filter):NavMesh.SamplePosition(point,out hit,1.5f,filter));
            // The set's Add result makes the warning appear once per AI until it binds, and
            // success removes the AI from the set.
            if(accepted)waitingAgentBindings.Remove(ai);else if(waitingAgentBindings.Add(ai))Logger.LogWarning("Native navigation activation deferred: "+(string)ai.Character.UID+"; body="+ai.transform.position+"; agent type="+agent.agentTypeID+"; no valid nearby binding floor; physical body and native destination retained.");
            return true;
        }
        /// <summary>
        /// For AI without a town filter, the requested value or the native result passes through
        /// unchanged.
        /// </summary>
        internal Vector3 TownMovementTarget(CharacterAI ai,Vector3 requested){NavMeshQueryFilter filter;if(!TownQueryFilter(ai,out filter))return requested;return townNavigation.MovementTarget(ai,requested);}
        internal bool TownDestinationAgentValid(CharacterAI ai,bool nativeValid){NavMeshQueryFilter filter;if(!TownQueryFilter(ai,out filter))return nativeValid;return townNavigation.DestinationAgentValid(ai,nativeValid);}internal bool TownRequestDestination(CharacterAI ai,NavMeshAgent agent,Vector3 position){NavMeshQueryFilter filter;if(!TownQueryFilter(ai,out filter))return agent.SetDestination(position);return townNavigation.RequestDestination(ai,agent,position);}internal void TownMotionObserved(CharacterAI ai){}
        internal bool TownSample(Vector3 point,out NavMeshHit hit,float distance,NavMeshQueryFilter filter){return townNavigation.Sample(point,out hit,distance,filter);}
        /// <summary>
        /// AI that is not owned by defense or actors always updates. Owned AI updates only on the
        /// authority in a ready, unpaused, fully loaded world.
        /// </summary>
        internal bool GuardAIUpdate(CharacterAI ai){return(!cityDefense.Owns(ai)&&!actors.Contains(ai))||(CoopSession.Authority&&WorldReady&&!travelPending&&!sessionExit.MenuPending&&!Loading&&NetworkLevelLoader.Instance&&!NetworkLevelLoader.Instance.IsGameplayPaused&&!NetworkLevelLoader.Instance.IsGameplayLoading);}
        internal void GuardFacing(CharacterAI ai){if(CoopSession.Authority&&NetworkLevelLoader.Instance&&!NetworkLevelLoader.Instance.IsGameplayPaused)cityDefense.FaceReturnPath(ai);}
        internal void GuardAnimationState(Character body){if(cityDefense.Owns(body))CityGuardAnimation.KeepAnimating(body);}
        internal bool GuardTargetAllowed(TargetingSystem source,Character target){return cityDefense.TargetAllowed(source,target);}
        internal void GuardDestination(CharacterAI ai,ref Vector3 position){cityDefense.Destination(ai,ref position);}
        internal Vector3 GuardMovement(CharacterController controller,Vector3 move){return cityDefense.Clamp(controller,move);}
        /// <summary>
        /// Travel also needs WorldPersistence.AllowSave, so native area travel and saving are
        /// enabled together.
        /// </summary>
        internal bool CanTravel{get{return ready&&!failed&&!Loading&&!unloading&&!travelPending&&WorldPersistence.AllowSave();}}
        internal bool SuppressRegionUnload{get{return Armed||unloading;}}
        internal bool UseOutdoorMap{get{return Armed&&ready&&!failed&&player&&WorldPersistence.IsOutside(player.transform.position);}}
        internal Vector3 RegionTranslation{get{return regionOffset;}}
        internal void MarkTravel(){travelPending=true;}
        /// <summary>
        /// Does nothing unless a session is armed, starting, or waiting on persistence. The
        /// callback passed to sessionExit stops all coroutines, including a running FinishPreload.
        /// </summary>
        internal void BeginMenuReturn(){if(!Armed&&!starting&&!WorldPersistence.Waiting)return;sessionExit.RequestMenu(delegate{StopAllCoroutines();starting=false;LoadingPresentation.ReleaseForMenu();SetStatus("Returning to the main menu; waiting for the native save before releasing the joined world.");});}
        /// <summary>
        /// When fallen items are not yet safe to save, the return is deferred, and Update's
        /// recovery branch calls GoMainMenu once they are.
        /// </summary>
        internal bool TryBeginMenuReturn(){if(Armed&&ready&&!failed&&!droppedItems.SavingSafe){menuAfterItemRecovery=true;SetStatus("Recovering fallen items before the native quit save; menu return will continue when item synchronization finishes.");return false;}BeginMenuReturn();return true;}
        internal void BeforeMenuReset(){if(sessionExit.MenuPending)BeforeNativeUnload();}
        internal void BeforeNativeUnload(){sessionExit.BeforeUnload(travelPending,delegate{ReleaseWorldForUnload();});}
        /// <summary>
        /// Clears the session flags and disposes the systems that hold live world state. Camera
        /// occlusion is restored only for cameras that still exist.
        /// </summary>
        void ReleaseWorldForUnload() {
            ready=Loading=Armed=false;waitingAgentBindings.Clear();coop.Reset();CoopInboundSync.Reset();droppedItems.Clear();fixtures.Dispose();mapMarkers.Dispose();ActorEvents.Dispose();cityDefense.Dispose();actors.Dispose();townNavigation.Dispose();navigation.Dispose();
            foreach(var camera in originalOcclusion)if(camera.Key)camera.Key.useOcclusionCulling=camera.Value;originalOcclusion.Clear();
            WorldPersistence.EndSession();OutdoorFoliage.Clear();WaterSeam.Clear();HideLoadingNotice();
            if(sessionExit.MenuPending)SetStatus("Native quit save finished; joined-world systems released for the main menu.");
        }
        /// <summary>
        /// sessionExit decides which callback runs. On a main-menu load, the failure latch is
        /// cleared only when every hook installed in Awake.
        /// </summary>
        internal void NativeSceneLoaded(bool mainMenu){
            sessionExit.Arrived(mainMenu,ResetWorldSession,delegate{
                WorldPersistence.EndSession();ActorEvents.ClearPending();if(hooksReady){failed=false;WorldPersistence.Faulted=false;}LoadingPresentation.ReleaseForMenu();SetStatus("Main menu ready; Open Cities will initialize on the next Cierzo load.");
            });
        }
        /// <summary>
        /// Creates fresh instances of every helper, so nothing from the previous join carries over.
        /// Setting nextAutoStartCheck to 0 lets Update try Begin on its next frame.
        /// </summary>
        void ResetWorldSession(){LiveTerrainSeam.Clear();mapMarkers.Dispose();mapMarkers=new RegionalMapMarkers();outdoorTerrain.Dispose();outdoorTerrain=new OutdoorTerrain();OwnedAssets.Release();resources=new WorldResources();fixtures=new WorldFixtures();outdoorDetails=new OutdoorDetails();actors=new WorldActors();navigation=new OutdoorNavigation();townNavigation=new TownNavigation();cityDefense=new CityDefense();droppedItems=new DroppedItemRecovery();resourceEffects=new ResourceEffects();outdoorEnvironment=new OutdoorEnvironment();regionalEnvironment=new RegionalEnvironment();coverage=new WorldCoverage();networkViews=new SceneNetworkViews();localGatePresses.Clear();gatePress=new GatePressLatch();physicalGate=null;importedBoundary=null;blockedInstances.Clear();removedTravelTriggers.Clear();waitingAgentBindings.Clear();ready=Loading=starting=travelPending=outside=menuAfterItemRecovery=false;player=null;nextAutoStartCheck=0;SetStatus("Waiting for Cierzo; the joined outdoor world rebuilds automatically on return.");}
        /// <summary>
        /// Before the world and persistence are ready, interactions with components held by
        /// resources, fixtures or actors are blocked. Water triggers are also blocked with no
        /// player, with the player on the town side, or when the player is not near water.
        /// </summary>
        internal bool ResourceInteractionBlocked(Component component){
            if(!Armed)return false;
            if((!ready||!WorldPersistence.Ready)&&(resources.Contains(component)||fixtures.Contains(component)||actors.Contains(component)))return true;
            return fixtures.IsWaterTrigger(component)&&(!player||Vector3.Dot(player.transform.position-seam,outward)<0f||!WaterSeam.NearWater(player.transform.position));
        }
        /// <summary>
        /// While loading, donor views cannot register. Otherwise a failed validation calls Fail and
        /// refuses the registration.
        /// </summary>
        internal bool AllowNetworkRegistration(PhotonView view){
            if(!Armed)return true;if(Loading&&IsDonor(view))return false;
            try{networkViews.ValidateRegistration(view);return true;}catch(Exception e){Fail("Outdoor network registration failed; saving remains blocked.",e);return false;}
        }
        /// <summary>
        /// Components claimed by a helper never count as donor. A blocked ID always counts.
        /// Otherwise the scene name decides, and a positive answer is cached in blockedInstances.
        /// </summary>
        internal bool IsDonor(Component c){
            // Parsed as (!Armed && !unloading) || null reference, so the check stays active during
            // unload after Armed has been cleared.
            if(!Armed&&!unloading||object.ReferenceEquals(c,null))return false;
            var mb=c as MonoBehaviour;
            if(mb&&(actors.Owns(mb)||mapMarkers.Owns(mb)||outdoorEnvironment.Owns(mb)||regionalEnvironment.Owns(mb)||fixtures.Owns(mb)||outdoorTerrain.Owns(mb)))return false;
            // A destroyed component that was never blocked is not treated as donor.
            if(blockedInstances.Contains(c.GetInstanceID()))return true;if(!c)return false;
            bool donor=c.gameObject.scene.name==Region;if(donor)blockedInstances.Add(c.GetInstanceID());return donor;
        }
        /// <summary>
        /// Runs only once, until NativeSceneLoaded clears failed. It suspends actors and defense,
        /// faults persistence and cancels the loading display. The in-game notice is best effort,
        /// so its own failure is only logged as a warning.
        /// </summary>
        internal void Fail(string message,Exception e){
            if(failed)return;failed=true;ready=false;actors.Suspend();cityDefense.Suspend();WorldPersistence.Faulted=true;WorldPersistence.Ready=false;HideLoadingNotice();LoadingPresentation.Cancel();SetStatus(message);Logger.LogError(message);
            try{if(player&&player.CharacterUI)player.CharacterUI.ShowInfoNotification("Open Cierzo: "+message);}catch(Exception ex){Logger.LogWarning(ex);}
            if(e!=null)Logger.LogError(e);
        }
        void HideLoadingNotice(){if(loadingNotice!=null){loadingNotice.Hide();loadingNotice=null;}}
        internal void ClearLoadingNotice(){HideLoadingNotice();}
        /// <summary>
        /// Logs a phase only when its text changes, stamped with the seconds elapsed since Begin.
        /// </summary>
        void Notice(string phase,float progress){if(loadingNotice!=null)loadingNotice.SetPhase(phase,progress);if(presentationPhase!=phase){presentationPhase=phase;Logger.LogInfo("Joined load phase at "+(Time.realtimeSinceStartup-presentationStarted).ToString("F2")+"s: "+phase);}}
        /// <summary>
        /// Disposes the co-op session and removes the loading display when the plugin object is
        /// destroyed.
        /// </summary>
        void OnDestroy(){if(coop!=null)coop.Dispose();HideLoadingNotice();LoadingPresentation.Cancel();}
        /// <summary>
        /// Helper systems that ResetWorldSession replaces. blockedInstances and
        /// removedTravelTriggers hold instance IDs, and travelPoses is keyed by character UID.
        /// </summary>
        WorldResources resources=new WorldResources();readonly Dictionary<int,GatePressLatch> localGatePresses=new Dictionary<int,GatePressLatch>();WorldFixtures fixtures=new WorldFixtures();WorldActors actors=new WorldActors();OutdoorNavigation navigation=new OutdoorNavigation();TownNavigation townNavigation=new TownNavigation();CityDefense cityDefense=new CityDefense();DroppedItemRecovery droppedItems=new DroppedItemRecovery();OutdoorDetails outdoorDetails=new OutdoorDetails();ResourceEffects resourceEffects=new ResourceEffects();OutdoorEnvironment outdoorEnvironment=new OutdoorEnvironment();RegionalEnvironment regionalEnvironment=new RegionalEnvironment();OutdoorTerrain outdoorTerrain=new OutdoorTerrain();WorldCoverage coverage=new WorldCoverage();RegionalMapMarkers mapMarkers=new RegionalMapMarkers();SceneNetworkViews networkViews=new SceneNetworkViews();GatePressLatch gatePress=new GatePressLatch();readonly SessionExit sessionExit=new SessionExit();readonly HashSet<int> blockedInstances=new HashSet<int>();readonly HashSet<CharacterAI> waitingAgentBindings=new HashSet<CharacterAI>();readonly Dictionary<Camera,bool> originalOcclusion=new Dictionary<Camera,bool>();readonly VerifiedBuild verifiedBuild=new VerifiedBuild();readonly HashSet<int> removedTravelTriggers=new HashSet<int>();readonly Dictionary<string,KeyValuePair<Vector3,Quaternion>> travelPoses=new Dictionary<string,KeyValuePair<Vector3,Quaternion>>();
    }
    // Removes every patch that this Harmony instance applied; the installed Harmony has no
    // UnpatchSelf, so it is UnpatchAll with the instance's own ID.
    internal static class HarmonyExtensions { internal static void UnpatchSelf(this Harmony harmony){harmony.UnpatchAll(harmony.Id);} }
}
