using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using uNature.Core;
using uNature.Core.FoliageClasses;
namespace OpenCierzo { internal static class Guards {
 /// <summary>
 /// Binding mask over every visibility and both instance and static members. Callers below add
 /// DeclaredOnly, so inherited methods are reached only by walking the base chain explicitly rather
 /// than being returned from every subclass.
 /// </summary>
 const BindingFlags All=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
 /// <summary>
 /// Unity message names. A declared method on a listed script type whose name is in this set gets a
 /// lifecycle prefix. Any other method is left unpatched unless it is an OnAfterDeserialize
 /// implementation.
 /// </summary>
 static readonly HashSet<string> Messages=new HashSet<string>{"Awake","OnEnable","Start","Update","LateUpdate","FixedUpdate","OnDisable","OnDestroy","OnApplicationQuit","OnApplicationPause","OnApplicationFocus","OnLevelWasLoaded","OnBecameVisible","OnBecameInvisible","OnWillRenderObject","OnRenderObject","OnPreCull","OnPreRender","OnPostRender","OnRenderImage","OnGUI","OnValidate","Reset","OnTriggerEnter","OnTriggerStay","OnTriggerExit","OnCollisionEnter","OnCollisionStay","OnCollisionExit","OnAnimatorMove","OnAnimatorIK","OnTransformParentChanged","OnTransformChildrenChanged"};
 /// <summary>
 /// Looks the guard up by name among this class's own members, so every prefix string passed to
 /// Patch or Named must match a method declared in this class.
 /// </summary>
 static HarmonyMethod Prefix(string name){
  return new HarmonyMethod(typeof(Guards).GetMethod(name,All));
 }
 /// <summary>
 /// A null, abstract or bodiless target throws instead of being skipped, so a hook that cannot be
 /// found stops installation rather than leaving that behaviour unguarded. When m is null, the
 /// message shows the prefix name because there is no method to print.
 /// </summary>
 static void Patch(Harmony h,MethodInfo m,string prefix){
  if(m==null||m.IsAbstract||m.GetMethodBody()==null){
   throw new InvalidOperationException("Missing managed hook: "+(m==null?prefix:m.ToString()));
  }
  h.Patch(m,Prefix(prefix));
 }
 /// <summary>
 /// Patches every overload declared directly on t with that name; for example, each LoadLevel
 /// overload gets AllowTravel. Because DeclaredOnly excludes inherited methods, a name that exists
 /// only on a base type counts as missing and throws.
 /// </summary>
 static void Named(Harmony h,Type t,string name,string prefix){
  MethodInfo[] ms=t.GetMethods(All|BindingFlags.DeclaredOnly).Where(delegate(MethodInfo m){return m.Name==name;}).ToArray();
  if(ms.Length==0){throw new InvalidOperationException("Missing guard "+t.Name+"."+name);}
  foreach(MethodInfo m in ms){Patch(h,m,prefix);}
 }
 /// <summary>
 /// Hooks for returning to the menu, resetting saves, and Unity's internal scene loaded and
 /// unloaded callbacks, installed through a separate entry point from Install.
 /// </summary>
 internal static void InstallSessionHooks(Harmony h){
  Named(h,typeof(NetworkLevelLoader),"GoMainMenu","MenuReturn");
  Named(h,typeof(SaveManager),"Reset","MenuReset");
  Named(h,typeof(UnityEngine.SceneManagement.SceneManager),"Internal_SceneLoaded","SceneLoaded");
  Named(h,typeof(UnityEngine.SceneManagement.SceneManager),"Internal_SceneUnloaded","SceneUnloaded");
 }
 /// <summary>
 /// The four helper installers run first, then the named hooks, then the generic script sweep. Any
 /// failed lookup throws before the status line at the end is set.
 /// </summary>
 internal static void Install(Harmony h){
  RegionalMap.Install(h);
  OutdoorTerrain.Install(h);
  TownNativeQueries.Install(h);
  CampingSpawn.Install(h);
  Named(h,typeof(PhotonView).Assembly.GetType("NetworkingPeer",true),"RegisterPhotonView","NetworkRegistration");
  Named(h,typeof(NetworkLevelLoader),"RequestSwitchArea","AllowTravel");
  Named(h,typeof(NetworkLevelLoader),"LoadLevel","AllowTravel");
  Named(h,typeof(NetworkLevelLoader),"LoadLevelFromSave","AllowTravel");
  Named(h,typeof(NetworkLevelLoader),"BaseLoadLevel","PrepareTravel");
  Named(h,typeof(NetworkLevelLoader),"OnFadeDone","NativeUnload");
  Named(h,typeof(SplitScreenManager),"AddLocalPlayer","AllowSessionChange");
  // Each room creation, join and rejoin entry point shares the gate used for adding a local
  // split-screen player.
  foreach(string name in new[]{"CreateRoom","JoinRoom","JoinRandomRoom","JoinOrCreateRoom","ReJoinRoom","ReconnectAndRejoin"}){
   Named(h,typeof(PhotonNetwork),name,"AllowSessionChange");
  }
  foreach(string name in new[]{"ReceiveMeshAsset","ReceiveGameObjectAsset"}){
   Named(h,typeof(TerrainMeshRenderControl),name,"DonorMessage");
  }
  Named(h,typeof(TerrainMeshRenderControl),"SetMeshToRender","TerrainDetail");
  Named(h,typeof(InteractionTriggerBase),"get_CanBeTriggered","TravelTriggerAllowed");
  Named(h,typeof(InteractionTriggerBase),"TryActivateBasicAction","AllowGateInteraction");
  Named(h,typeof(InteractionTriggerBase),"ActivateBasicAction","AllowGateInteraction");
  Named(h,typeof(InteractionTriggerBase),"StartHolding","AllowGateInteraction");
  Named(h,typeof(InteractionTriggerBase),"TryActivateHoldAction","AllowGateInteraction");
  Named(h,typeof(CharacterUI),"UpdateInteractDisplay","GateDisplay");
  Named(h,typeof(Character),"OnInteractButtonDown","GateInput");
  Named(h,typeof(InteractionDisplay),"SetValues","GatePresentation");
  Named(h,typeof(FootStepPlayer),"FootStep","VisibleWaterFootstep");
  Named(h,typeof(NodeCanvas.Tasks.Actions.SetObjectActive),"OnExecute","QuestObjectActivation");
  Named(h,typeof(NodeTreeWaitForLoading),"StartTree","RegionalQuestEntry");
  Named(h,typeof(CharacterAI),"Update","TownActorMovement");
  // Update already has the TownActorMovement prefix. This postfix is added separately, and Harmony
  // runs postfixes even when a prefix has skipped the original.
  h.Patch(typeof(CharacterAI).GetMethod("Update",All),postfix:new HarmonyMethod(typeof(Guards).GetMethod("TownActorMotionObserved",All)));
  h.Patch(typeof(Character).GetMethod("SetRagdollActive",All),postfix:new HarmonyMethod(typeof(Guards).GetMethod("CityGuardAnimationState",All)));
  // Only the (Vector3, bool) overload is patched. The prefix may rewrite the destination by ref
  // before the original uses it, and the postfix re-routes the actor afterwards.
  h.Patch(typeof(CharacterAI).GetMethod("SetDestination",All,null,new[]{typeof(Vector3),typeof(bool)},null),prefix:Prefix("CityGuardDestination"),postfix:new HarmonyMethod(typeof(Guards).GetMethod("TownActorDestination",All)));
  h.Patch(typeof(TargetingSystem).GetMethod("IsTargetable",All,null,new[]{typeof(Character)},null),prefix:Prefix("CityGuardTarget"));
  Named(h,typeof(Dropable),"Start","ResourceLootStart");
  Named(h,typeof(DropTable),"Start","ResourceLootStart");
  Named(h,typeof(SoundPlayer),"Start","EnvironmentSoundStart");
  foreach(Type t in new[]{typeof(WaterRender),typeof(WaterQuality),typeof(WeatherFollowCharacter),typeof(GroundSplashParticles),typeof(LightQuality)}){
   Named(h,t,"Start","EnvironmentStart");
  }
  Named(h,typeof(AmbienceSound),"Play","RegionalAmbiencePlay");
  Named(h,typeof(AmbienceSound),"OnUpdate","RegionalAmbienceUpdate");
  Named(h,typeof(AmbienceZone),"OnUpdate","RegionalAmbienceUpdate");
  // Neighbour lookup is looked up directly rather than through Named, so its absence is reported
  // with MissingMethodException.
  MethodInfo foliageNeighbors=typeof(uNature.Core.Utility.UNStandaloneUtility).GetMethod("GetFoliageChunksNeighbors",All);
  if(foliageNeighbors==null){throw new MissingMethodException("Native foliage neighbors API");}
  h.Patch(foliageNeighbors,prefix:Prefix("FoliageCache"),postfix:new HarmonyMethod(typeof(Guards).GetMethod("FoliageNeighbors",All)));
  // Seeded with the Start methods that already have specific prefixes above, so the generic sweep
  // below does not patch them a second time. patched.Add returning false also skips any method
  // reached again through another listed type.
  HashSet<MethodInfo> patched=new HashSet<MethodInfo>{typeof(SoundPlayer).GetMethod("Start",All),typeof(Dropable).GetMethod("Start",All),typeof(DropTable).GetMethod("Start",All)};
  foreach(Type t in new[]{typeof(WaterRender),typeof(WaterQuality),typeof(WeatherFollowCharacter),typeof(GroundSplashParticles),typeof(LightQuality)}){
   patched.Add(t.GetMethod("Start",All));
  }
  // Type.GetType with throwOnError true makes an unknown script name abort installation. The loop
  // climbs base types, stopping before Unity's own MonoBehaviour, Behaviour and Component.
  foreach(string name in KnownBuild.Scripts){
   Type t=Type.GetType(name,true);
   // Decided once from the most derived type. Methods inherited from a MonoBehaviour base are
   // therefore treated by the listed type's kind.
   bool behaviour=typeof(MonoBehaviour).IsAssignableFrom(t);
   for(;t!=null&&t!=typeof(MonoBehaviour)&&t!=typeof(Behaviour)&&t!=typeof(Component);t=t.BaseType){
    foreach(MethodInfo m in t.GetMethods(All|BindingFlags.DeclaredOnly)){
     // patched.Add runs before the body check, so a bodiless method is still recorded as seen and
     // is not revisited.
     if(m.IsStatic||m.IsAbstract||!patched.Add(m)||m.GetMethodBody()==null){continue;}
     if(Messages.Contains(m.Name)){
      // Example: on a MonoBehaviour, Awake gets DonorLifecycle, OnLevelWasLoaded gets
      // LegacyLoaded, and Update gets DonorMessage. On a non-MonoBehaviour type, every message
      // name gets Deserialize.
      Patch(h,m,!behaviour?"Deserialize":m.Name=="OnLevelWasLoaded"?"LegacyLoaded":m.Name=="Awake"||m.Name=="Start"?"DonorLifecycle":"DonorMessage");
     }else if(m.Name=="OnAfterDeserialize"||m.Name.EndsWith(".OnAfterDeserialize")){
      // The EndsWith test also catches explicit interface implementations, whose method name
      // carries the interface prefix.
      Patch(h,m,"Deserialize");
     }
    }
   }
  }
  Plugin.Instance.SetStatus("Scene lifecycle guards installed. Starting joined-world load.");
 }
 /// <summary>
 /// Returning false cancels the call. While the plugin is not armed, nothing is blocked.
 /// </summary>
 static bool AllowSessionChange(){return !Plugin.Armed||Plugin.Instance.CanTravel;}
 static bool NetworkRegistration(PhotonView __0){return Plugin.Instance.AllowNetworkRegistration(__0);}
 static bool AllowTravel(){return !Plugin.Armed||Plugin.Instance.CanTravel;}
 /// <summary>
 /// Harmony injects private fields through the triple underscore and arguments by position. The
 /// first two arguments are taken by ref so NativeTravel.Prepare can rewrite them before the
 /// original load runs.
 /// </summary>
 static bool PrepareTravel(ref string ___m_lastLoadedLevelName,ref int ___m_lastLoadedLevelIndex,ref int __0,ref float __1,bool ___m_loadingLevel){
  // A call made while a load is already in progress passes straight through, so it is neither
  // gated nor recorded.
  if(___m_loadingLevel){return true;}
  if(Plugin.Armed&&!Plugin.Instance.CanTravel){return false;}
  if(!CoopSession.Supported){return true;}
  try{
   string from=___m_lastLoadedLevelName;
   // Defeat travel requires the manager to exist, a defeat scene to be loaded, and no hardcore
   // death; any missing piece makes it ordinary travel.
   bool defeat=DefeatScenariosManager.Instance&&DefeatScenariosManager.Instance.LoadedSceneForDefeat&&!CharacterManager.Instance.HardcoreDeathTriggered;
   Plugin.Instance.RecordLocalTravel(from,__0,defeat);
   NativeTravel.Prepare(ref ___m_lastLoadedLevelName,ref __0,ref __1,Plugin.Armed,CharacterManager.Instance.GetFirstLocalCharacter(),defeat);
   // If Prepare changed the level name, the cached index is cleared to -1 so it no longer pairs
   // with the new name.
   if(from!=___m_lastLoadedLevelName){___m_lastLoadedLevelIndex=-1;}
   if(Plugin.Armed){Plugin.Instance.MarkTravel();}
   return true;
  }catch(Exception exception){
   // Any exception reports failure and cancels the load rather than letting the original run on
   // half-prepared arguments.
   Plugin.Instance.Fail("Area travel preparation failed; saving remains blocked.",exception);
   return false;
  }
 }
 static void NativeUnload(){Plugin.Instance.BeforeNativeUnload();}
 static bool MenuReturn(){return Plugin.Instance.TryBeginMenuReturn();}
 static void MenuReset(){Plugin.Instance.BeforeMenuReset();}
 static bool RegionalQuestEntry(NodeTreeWaitForLoading __instance){return Plugin.Instance.AllowRegionEntry(__instance);}
 static bool QuestObjectActivation(NodeCanvas.Tasks.Actions.SetObjectActive __instance){
  if(Plugin.Armed&&__instance.agent&&Plugin.Instance.SuppressQuestActivation(__instance.agent.gameObject)){
   // The task is ended through reflection so the node finishes normally even though the activation
   // itself is skipped.
   HarmonyLib.AccessTools.Method(typeof(NodeCanvas.Framework.ActionTask),"EndAction",Type.EmptyTypes).Invoke(__instance,null);
   return false;
  }
  return true;
 }
 static void VisibleWaterFootstep(RaycastHit __0,ref float __2){
  // The third argument is replaced with the seam's water depth at the hit point only when armed,
  // the seam is ready and the hit struck a collider.
  if(Plugin.Armed&&WaterSeam.Ready&&__0.collider){__2=WaterSeam.DepthAt(__0.point);}
 }
 static bool TravelTriggerAllowed(InteractionTriggerBase __instance,ref bool __result){
  // Getter prefix: for removed travel or blocked resource triggers, it forces the result to false
  // and skips the original. Otherwise the original getter decides.
  if(Plugin.Instance.IsRemovedTravel(__instance)||Plugin.Instance.ResourceInteractionBlocked(__instance)){__result=false;return false;}
  return true;
 }
 static bool AllowGateInteraction(InteractionTriggerBase __instance){
  return !Plugin.Instance.IsRemovedTravel(__instance)&&!Plugin.Instance.ResourceInteractionBlocked(__instance);
 }
 static bool GateInput(Character __instance){
  // The interact button is swallowed only for a local player who currently has gate focus.
  return !Plugin.Instance.IsLocalPlayer(__instance)||!Plugin.Instance.GateFocusFor(__instance);
 }
 static bool TerrainDetail(TerrainMeshRenderControl __instance,ref Mesh __0){
  // Donor controls never receive the mesh. Others have the mesh adapted by ref before the original
  // applies it.
  if(Plugin.Instance.IsDonor(__instance)){return false;}
  try{
   LiveTerrainSeam.Adapt(__instance,ref __0);
   return true;
  }catch(Exception exception){
   Plugin.Instance.Fail("Terrain detail update failed. Restart the test.",exception);
   return false;
  }
 }
 static bool GateDisplay(CharacterUI __instance,InteractionDisplay ___m_interactionPanel,Character ___m_targetCharacter,bool ___m_isInputReady){
  // The panel is only taken over when input is ready, the panel has started, and the target is a
  // local player with gate focus. Otherwise the original display logic runs unchanged.
  if(!___m_isInputReady||!___m_interactionPanel||!___m_interactionPanel.StartDone||!Plugin.Instance.IsLocalPlayer(___m_targetCharacter)||!Plugin.Instance.GateFocusFor(___m_targetCharacter)){return true;}
  // The gate text replaces the prompt, with an empty second value, the button off and progress at
  // zero. Returning false then stops the original from overwriting the panel.
  ___m_interactionPanel.SetValues(Plugin.Instance.GateText,String.Empty);
  ___m_interactionPanel.InteractButton(false);
  ___m_interactionPanel.SetProgressRatio(0.0f);
  if(!___m_interactionPanel.IsDisplayed){___m_interactionPanel.Show();}
  return false;
 }
 /// <summary>
 /// Void prefix, so the original SetValues still runs afterwards. While gate focus is set, the
 /// preview and bag and drag prompts are hidden first.
 /// </summary>
 static void GatePresentation(Panel ___m_itemPreviewPanel,InputDisplay ___m_interactionBag,InputDisplay ___m_interactionDrag){
  if(!Plugin.Instance.GateFocus){return;}
  if(___m_itemPreviewPanel){___m_itemPreviewPanel.Hide();}
  if(___m_interactionBag){___m_interactionBag.Hide();}
  if(___m_interactionDrag){___m_interactionDrag.Hide();}
 }
 static bool DonorMessage(UnityEngine.Component __instance,MethodBase __originalMethod){
  // Shared by the named asset hooks and the generic message sweep. The original method's name
  // tells the plugin which message is being filtered.
  return !Plugin.Instance.IsDonor(__instance)&&Plugin.Instance.AllowActorMessage(__instance,__originalMethod.Name);
 }
 static bool TownActorMovement(CharacterAI __instance){
  // Refusal skips the whole AI update. Otherwise routing and facing are applied before the
  // original update runs.
  if(!Plugin.Instance.GuardAIUpdate(__instance)){return false;}
  Plugin.Instance.RouteTownActor(__instance,false);
  Plugin.Instance.GuardFacing(__instance);
  return true;
 }
 static void CityGuardAnimationState(Character __instance){
  // Unlike the other guards, this one tolerates a missing plugin instance.
  if(Plugin.Instance){Plugin.Instance.GuardAnimationState(__instance);}
 }
 static void CityGuardDestination(CharacterAI __instance,ref Vector3 __0){
  Plugin.Instance.GuardDestination(__instance,ref __0);
 }
 static bool CityGuardTarget(TargetingSystem __instance,Character __0){
  return Plugin.Instance.GuardTargetAllowed(__instance,__0);
 }
 static void TownActorDestination(CharacterAI __instance){
  // The postfix routes with true, and the Update prefix routes with false.
  Plugin.Instance.RouteTownActor(__instance,true);
 }
 static void TownActorMotionObserved(CharacterAI __instance){
  Plugin.Instance.TownMotionObserved(__instance);
 }
 static bool DonorLifecycle(MonoBehaviour __instance,MethodBase __originalMethod){
  return !Plugin.Instance.IsDonor(__instance)&&Plugin.Instance.AllowFixtureLifecycle(__instance,__originalMethod);
 }
 static bool EnvironmentSoundStart(SoundPlayer __instance,MethodBase __originalMethod){
  // Checks run left to right and stop at the first refusal, so donors never reach the lifecycle or
  // sound checks.
  return !Plugin.Instance.IsDonor(__instance)&&Plugin.Instance.AllowFixtureLifecycle(__instance,__originalMethod)&&Plugin.Instance.AllowEnvironmentSoundStart(__instance);
 }
 static bool EnvironmentStart(MonoBehaviour __instance,MethodBase __originalMethod){
  // Here the environment check precedes the fixture lifecycle check, the reverse of the sound and
  // loot guards.
  return !Plugin.Instance.IsDonor(__instance)&&Plugin.Instance.AllowEnvironmentStart(__instance)&&Plugin.Instance.AllowFixtureLifecycle(__instance,__originalMethod);
 }
 static bool RegionalAmbiencePlay(AmbienceSound __instance){
  return !Plugin.Instance.IsDonor(__instance)&&Plugin.Instance.AllowRegionalAmbiencePlay(__instance);
 }
 static bool RegionalAmbienceUpdate(AmbienceSound __instance){
  return !Plugin.Instance.IsDonor(__instance)&&Plugin.Instance.AllowRegionalAmbience(__instance);
 }
 static bool ResourceLootStart(MonoBehaviour __instance,MethodBase __originalMethod){
  return !Plugin.Instance.IsDonor(__instance)&&Plugin.Instance.AllowFixtureLifecycle(__instance,__originalMethod)&&Plugin.Instance.AllowResourceLootStart(__instance);
 }
 /// <summary>
 /// Prefix prepares the second argument, the chunk array, by ref before the neighbour lookup. The
 /// postfix then appends to the returned array.
 /// </summary>
 static void FoliageCache(ref FoliageCore_Chunk[] __1){OutdoorFoliage.PrepareCache(ref __1);}
 static void FoliageNeighbors(ref FoliageCore_Chunk[] __result){OutdoorFoliage.Append(ref __result);}
 /// <summary>
 /// While the plugin is loading, every deserialization and non-behaviour message hook is skipped.
 /// </summary>
 static bool Deserialize(){return !Plugin.Loading;}
 static bool LegacyLoaded(UnityEngine.Component __instance){return !Plugin.Loading&&!Plugin.Instance.IsDonor(__instance);}
 static bool SceneLoaded(UnityEngine.SceneManagement.Scene __0,UnityEngine.SceneManagement.LoadSceneMode __1){
  // Outside loading, each single-mode load notifies the plugin, passing true only for build index
  // 0.
  if(!Plugin.Loading&&__1==UnityEngine.SceneManagement.LoadSceneMode.Single){Plugin.Instance.NativeSceneLoaded(__0.buildIndex==0);}
  // Only an additive load of this terrain scene while armed is intercepted. The region is prepared
  // and the engine's loaded callback for it is skipped.
  if(!Plugin.Armed||__0.name!="ChersoneseNewTerrain"||__1!=UnityEngine.SceneManagement.LoadSceneMode.Additive){return true;}
  Plugin.Instance.PrepareRegion(__0);
  return false;
 }
 static bool SceneUnloaded(UnityEngine.SceneManagement.Scene __0){
  // The unload callback is suppressed only for that terrain scene, and only while
  // SuppressRegionUnload is set.
  return !Plugin.Instance.SuppressRegionUnload||__0.name!="ChersoneseNewTerrain";
 }
}}
