// Stand-in for the game's assembly Assembly-CSharp: the script classes the verified build lists.
using UnityEngine;

public partial class AICAlliesHealthRatio : MonoBehaviour { }
public partial class AICEnemyDetection : MonoBehaviour { }
public partial class AICHealthRatio : MonoBehaviour { }
public partial class AICIsPlayingAnim : MonoBehaviour { }
public partial class AICIsSneaking : MonoBehaviour { }
public partial class AICQuiverEmpty : MonoBehaviour { }
public partial class AICRandomRoll : MonoBehaviour { }
public partial class AICTargetHealthRatio : MonoBehaviour { }
public partial class AICTargetInRange : MonoBehaviour { }
public partial class AIESetLockingPointActive : MonoBehaviour { }
public partial class AIESheathe : MonoBehaviour { }
public partial class AIESneak : MonoBehaviour { }
public partial class AIESwitchState : MonoBehaviour { }
public partial class AIEUseSkill : MonoBehaviour { }
public partial class AIRoot : MonoBehaviour { }
public partial class AISCombatFlee { }
public partial class AISCombatMelee { }
public partial class AISCombatMeleeHound { }
public partial class AISCombatRanged { }
public partial class AISSuspicious { }
public partial class AISWander { }
public partial class AISceneManager : MonoBehaviour { }
public partial class AISquad : MonoBehaviour { }
public partial class AISquadManager : MonoBehaviour { }
public partial class AISquadMember : MonoBehaviour { }
public partial class AISquadSpawnPoint : MonoBehaviour { }
public partial class AQUAS_Camera : MonoBehaviour { }
public partial class AchievementManager : MonoBehaviour { }
public partial class AchievementOnCharacterDeath : MonoBehaviour { }
public partial class AchievementOnGather : MonoBehaviour { }
public partial class AddStatusEffect : MonoBehaviour { }
public partial class AddStatusEffectBuildUp : MonoBehaviour { }
public partial class AdvancedMover : MonoBehaviour { }
public partial class AffectCorruption : MonoBehaviour { }
public partial class AmbienceSound { }
public partial class AmbienceZone { }
public partial class Ammunition : MonoBehaviour { }
public partial class AnimEventPlaySound : MonoBehaviour { }
public partial class AreaManager : MonoBehaviour { }
public partial class Armor { }
public partial class ArmorVisualExtra : MonoBehaviour { }
public partial class ArmorVisuals { }
public partial class BackpackVisualSlot : MonoBehaviour { }
public partial class Bag { }
public partial class BagSlotVisual : MonoBehaviour { }
public partial class BlackFade : MonoBehaviour { }
public partial class BodyVisualSlot : MonoBehaviour { }
public partial class BoundsScaler : MonoBehaviour { }
public partial class Bowstring : MonoBehaviour { }
public partial class BuildingResourcesManager : MonoBehaviour { }
public partial class CameraQuality : MonoBehaviour { }
public partial class CameraShaker : MonoBehaviour { }
public partial class CampingEvent : MonoBehaviour { }
public partial class CampingEventHolder : MonoBehaviour { }
public partial class CampingEventManager : MonoBehaviour { }
public partial class CampingZone : MonoBehaviour { }
public partial class CentralGatherableAccessPoint : MonoBehaviour { }
public partial class Character : MonoBehaviour { }
public partial class CharacterAI : MonoBehaviour { }
public partial class CharacterBarManager : MonoBehaviour { }
public partial class CharacterEquipment : MonoBehaviour { }
public partial class CharacterInventory : MonoBehaviour { }
public partial class CharacterManager : MonoBehaviour { }
public partial class CharacterSoundManager : MonoBehaviour { }
public partial class CharacterStats : MonoBehaviour { }
public partial class CharacterVisuals : MonoBehaviour { }
public partial class ConnectPhotonMaster : MonoBehaviour { }
public partial class Contraption : MonoBehaviour { }
public partial class ControllerAssignationInstance : MonoBehaviour { }
public partial class ControllerAssignationPanel : MonoBehaviour { }
public partial class CorruptionSourceBox : MonoBehaviour { }
public partial class CraftingStation : MonoBehaviour { }
public partial class CrossFade : MonoBehaviour { }
public partial class Decal : MonoBehaviour { }
public partial class DefeatCoinLost : MonoBehaviour { }
public partial class DefeatPlayerSpawn : MonoBehaviour { }
public partial class DefeatScatterEquipment : MonoBehaviour { }
public partial class DefeatScenarioChangeScene : MonoBehaviour { }
public partial class DefeatScenarioRespawn : MonoBehaviour { }
public partial class DefeatScenariosContainer : MonoBehaviour { }
public partial class DefeatScenariosManager : MonoBehaviour { }
public partial class DefeatSpawn : MonoBehaviour { }
public partial class DeployableColliderDetection : MonoBehaviour { }
public partial class DepthDistort : MonoBehaviour { }
public partial class DetectabilityEmitter : MonoBehaviour { }
public partial class DialogueActorLocalize : MonoBehaviour { }
public partial class DialogueAudio : MonoBehaviour { }
public partial class DialogueCondition_HasQuestEventOccured : MonoBehaviour { }
public partial class DialogueInteractionCondition : MonoBehaviour { }
public partial class DialogueStarter : MonoBehaviour { }
public partial class DisableParticlesWhenFar : MonoBehaviour { }
public partial class DrinkWaterInteraction : MonoBehaviour { }
public partial class DropTable : MonoBehaviour { }
public partial class DungeonSpearTrapFix : MonoBehaviour { }
public partial class EditorArmorDebugShow : MonoBehaviour { }
public partial class EditorCharacterAILoadAI : MonoBehaviour { }
public partial class EditorCharacterLoadVisual : MonoBehaviour { }
public partial class EditorItemLoadVisual : MonoBehaviour { }
public partial class EditorLoadSceneUID : MonoBehaviour { }
public partial class EditorLoadTriggerContraption : MonoBehaviour { }
public partial class EffectConditionTester : MonoBehaviour { }
public partial class EnvironmentConditions : MonoBehaviour { }
public partial class EnvironmentTrap : MonoBehaviour { }
public partial class EquipmentSlot : MonoBehaviour { }
public partial class EquipmentStats : MonoBehaviour { }
public partial class ExternalInteractionCondition : MonoBehaviour { }
public partial class FPSDisplay : MonoBehaviour { }
public partial class FixClothBoundsCamera : MonoBehaviour { }
public partial class FootVisualSlot : MonoBehaviour { }
public partial class FooterButtonHolder : MonoBehaviour { }
public partial class ForceSceneViewID : MonoBehaviour { }
public partial class FramerateLimiter : MonoBehaviour { }
public partial class GC_ComplexeCondition : MonoBehaviour { }
public partial class GC_DefeatCount : MonoBehaviour { }
public partial class GC_EnemyProximity : MonoBehaviour { }
public partial class GC_HasQuestEvent : MonoBehaviour { }
public partial class GC_InDefeatArea : MonoBehaviour { }
public partial class GC_NeedLevel : MonoBehaviour { }
public partial class GameDisplayInUI : MonoBehaviour { }
public partial class GatherWaterInteraction : MonoBehaviour { }
public partial class GatherWaterInteractionTrigger : MonoBehaviour { }
public partial class Gatherable { }
public partial class GizmoMarker : MonoBehaviour { }
public partial class Global : MonoBehaviour { }
public partial class GlobalAudioManager : MonoBehaviour { }
public partial class GlobalCombatManager : MonoBehaviour { }
public partial class GlobalWorldStateManager : MonoBehaviour { }
public partial class GrassFlattener : MonoBehaviour { }
public partial class GrassPlacer : MonoBehaviour { }
public partial class GrassPlacerAuto : MonoBehaviour { }
public partial class GroundSplashParticles : MonoBehaviour { }
public partial class HUDFPS : MonoBehaviour { }
public partial class HasQuestEventOccuredInteractionCondition : MonoBehaviour { }
public partial class HelmetVisualSlot : MonoBehaviour { }
public partial class HighlightSlot : MonoBehaviour { }
public partial class HitTrans : MonoBehaviour { }
public partial class Hitbox : MonoBehaviour { }
public partial class IKControl : MonoBehaviour { }
public partial class InputDisplay : MonoBehaviour { }
public partial class InteractionActivator : MonoBehaviour { }
public partial class InteractionActivatorCommutator : MonoBehaviour { }
public partial class InteractionHelp : MonoBehaviour { }
public partial class InteractionLearnSkill : MonoBehaviour { }
public partial class InteractionMerchantDialogue : MonoBehaviour { }
public partial class InteractionSwitchArea : MonoBehaviour { }
public partial class InteractionToggleContraption : MonoBehaviour { }
public partial class InteractionTrainerDialogue : MonoBehaviour { }
public partial class InteractionTriggerBase : MonoBehaviour { }
public partial class InteractionTriggerSendNotification : MonoBehaviour { }
public partial class InteractionTriggerToggle : MonoBehaviour { }
public partial class InteractionWarp : MonoBehaviour { }
public partial class IsEquipSlotFilledCondition : MonoBehaviour { }
public partial class Item : MonoBehaviour { }
public partial class ItemAddOn : MonoBehaviour { }
public partial class ItemContainerStatic : MonoBehaviour { }
public partial class ItemHighlight : MonoBehaviour { }
public partial class ItemLanternVisual : MonoBehaviour { }
public partial class ItemManager : MonoBehaviour { }
public partial class ItemSpawner : MonoBehaviour { }
public partial class ItemSpawnerFueledContainer : MonoBehaviour { }
public partial class ItemSpawnerPreview : MonoBehaviour { }
public partial class ItemStats : MonoBehaviour { }
public partial class ItemSynchronizeFromDatabase : MonoBehaviour { }
public partial class ItemVisual : MonoBehaviour { }
public partial class LargeTerrainData : MonoBehaviour { }
public partial class LeftHandEquipmentSlot : MonoBehaviour { }
public partial class LeftHandVisualSlot : MonoBehaviour { }
public partial class LightFlicker : MonoBehaviour { }
public partial class LightProbesFromNavmesh : MonoBehaviour { }
public partial class LightQuality : MonoBehaviour { }
public partial class LoadingFade : MonoBehaviour { }
public partial class LoadoutVisualSlot : MonoBehaviour { }
public partial class LobbySystem : MonoBehaviour { }
public partial class LocalizationManager : MonoBehaviour { }
public partial class LockingPoint : MonoBehaviour { }
public partial class LootableOnDeath : MonoBehaviour { }
public partial class MainHandVisualSlot : MonoBehaviour { }
public partial class MapBackground : MonoBehaviour { }
public partial class MapDisplay : MonoBehaviour { }
public partial class MapMarkerLocalize : MonoBehaviour { }
public partial class MapMarkerSimpleDisplay : MonoBehaviour { }
public partial class MapWorldMarker : MonoBehaviour { }
public partial class MapWorldMarkerDisplay : MonoBehaviour { }
public partial class MeleeHitDetector : MonoBehaviour { }
public partial class MeleeWeapon : MonoBehaviour { }
public partial class MenuManager : MonoBehaviour { }
public partial class MenuPanel : MonoBehaviour { }
public partial class Merchant : MonoBehaviour { }
public partial class MerchantFastTravel : MonoBehaviour { }
public partial class MessagePanel : MonoBehaviour { }
public partial class MultipleUsage : MonoBehaviour { }
public partial class NPCInteraction : MonoBehaviour { }
public partial class NPCItemInteraction : MonoBehaviour { }
public partial class NetworkEnvironment : MonoBehaviour { }
public partial class NetworkInstantiateManager : MonoBehaviour { }
public partial class NetworkLevelLoader : MonoBehaviour { }
public partial class NodeTreeWaitForLoading : MonoBehaviour { }
public partial class OnDisableLogEditor : MonoBehaviour { }
public partial class OptionManager : MonoBehaviour { }
public partial class OwnItemInteractionCondition : MonoBehaviour { }
public partial class OwnsItemCondition : MonoBehaviour { }
public partial class Panel : MonoBehaviour { }
public partial class PermanentItemZone : MonoBehaviour { }
public partial class PhotonView : MonoBehaviour { }
public partial class PositionSyncOnChange : MonoBehaviour { }
public partial class ProjectileWeapon : MonoBehaviour { }
public partial class ProloguePanel : MonoBehaviour { }
public partial class PrologueScreenDisplay : MonoBehaviour { }
public partial class PunctualDamage : MonoBehaviour { }
public partial class QuestEventManager : MonoBehaviour { }
public partial class QuestEventOnDeath : MonoBehaviour { }
public partial class QuickSlot : MonoBehaviour { }
public partial class QuiverVisualSlot : MonoBehaviour { }
public partial class RPCManager : MonoBehaviour { }
public partial class RadialSelector : MonoBehaviour { }
public partial class RadialSelectorItem : MonoBehaviour { }
public partial class Rainchecker : MonoBehaviour { }
public partial class RandomPositionOnStart : MonoBehaviour { }
public partial class RecipeItem : MonoBehaviour { }
public partial class ReflectionProbeQuality : MonoBehaviour { }
public partial class ReflectionProbeUpdate : MonoBehaviour { }
public partial class ResolutionController : MonoBehaviour { }
public partial class RewiredInputs : MonoBehaviour { }
public partial class RigidbodyFollow : MonoBehaviour { }
public partial class Rotator : MonoBehaviour { }
public partial class SEScreenSpaceShadows : MonoBehaviour { }
public partial class SNPC : MonoBehaviour { }
public partial class SNPCManager : MonoBehaviour { }
public partial class SNPCMoving : MonoBehaviour { }
public partial class SafeFalling : MonoBehaviour { }
public partial class SceneInteractionManager : MonoBehaviour { }
public partial class SceneUniqueItemSpawnGroup : MonoBehaviour { }
public partial class ScreenshotTaker : MonoBehaviour { }
public partial class ScrollIntoView : MonoBehaviour { }
public partial class Season { }
public partial class SelectOnPointerEnter : MonoBehaviour { }
public partial class SendQuestEventInteraction : MonoBehaviour { }
public partial class ShootBlast : MonoBehaviour { }
public partial class ShootItem : MonoBehaviour { }
public partial class ShooterTransform : MonoBehaviour { }
public partial class Sleepable : MonoBehaviour { }
public partial class SliderMessagePanel : MonoBehaviour { }
public partial class SnowRemover : MonoBehaviour { }
public partial class SnowRemoverChar : MonoBehaviour { }
public partial class SoulSpot : MonoBehaviour { }
public partial class SoundOnEventTrigger : MonoBehaviour { }
public partial class SoundPlayer : MonoBehaviour { }
public partial class SpawnPointManager : MonoBehaviour { }
public partial class SplitScreenManager : MonoBehaviour { }
public partial class StartAnimRandomDelay : MonoBehaviour { }
public partial class StartingEquipment : MonoBehaviour { }
public partial class StaticMapMarkerHolder : MonoBehaviour { }
public partial class StealthLight : MonoBehaviour { }
public partial class SuperScrollbar : MonoBehaviour { }
public partial class TODMaterialColor : MonoBehaviour { }
public partial class TOD_Animation : MonoBehaviour { }
public partial class TOD_Billboard : MonoBehaviour { }
public partial class TOD_Camera : MonoBehaviour { }
public partial class TOD_Components : MonoBehaviour { }
public partial class TOD_Rays : MonoBehaviour { }
public partial class TOD_Resources : MonoBehaviour { }
public partial class TOD_Scattering : MonoBehaviour { }
public partial class TOD_Sky : MonoBehaviour { }
public partial class TOD_Time : MonoBehaviour { }
public partial class TagSource : MonoBehaviour { }
public partial class TargetingSystem : MonoBehaviour { }
public partial class TemperatureSource : MonoBehaviour { }
public partial class TerrainManager : MonoBehaviour { }
public partial class TerrainMeshQualityManager : MonoBehaviour { }
public partial class TerrainMeshRenderControl : MonoBehaviour { }
public partial class TimeOfDayCondition : MonoBehaviour { }
public partial class Trainer : MonoBehaviour { }
public partial class TrapContraption : MonoBehaviour { }
public partial class TrapTrigger : MonoBehaviour { }
public partial class TreasureChest { }
public partial class TreeProximity : MonoBehaviour { }
public partial class UBER_GlobalParams : MonoBehaviour { }
public partial class UBER_MaterialPresetCollectionReference : MonoBehaviour { }
public partial class UIElement : MonoBehaviour { }
public partial class UILocalize : MonoBehaviour { }
public partial class UIPulser : MonoBehaviour { }
public partial class VFXFadeColor : MonoBehaviour { }
public partial class VFXPlayStopParticles : MonoBehaviour { }
public partial class VFXSystemOnDeath : MonoBehaviour { }
public partial class VideoCamera : MonoBehaviour { }
public partial class WaitForOthersScreen : MonoBehaviour { }
public partial class WaterContainer : MonoBehaviour { }
public partial class WaterQuality : MonoBehaviour { }
public partial class WaterRender : MonoBehaviour { }
public partial class WaterSource : MonoBehaviour { }
public partial class Waypoint : MonoBehaviour { }
public partial class WaypointGroup : MonoBehaviour { }
public partial class WeaponCharger : MonoBehaviour { }
public partial class WeaponLoadoutItem : MonoBehaviour { }
public partial class WeaponStats : MonoBehaviour { }
public partial class WeaponTrail : MonoBehaviour { }
public partial class WeatherFollowCharacter : MonoBehaviour { }
public partial class WeatherManagerNew : MonoBehaviour { }
public partial class WorldItems : MonoBehaviour { }
namespace NodeCanvas.BehaviourTrees
{
    public partial class BehaviourTree : MonoBehaviour { }
    public partial class BehaviourTreeOwner { }
}
namespace NodeCanvas.DialogueTrees
{
    public partial class DialogueActor : MonoBehaviour { }
    public partial class DialogueTreeController { }
    public partial class DialogueTreeExt : MonoBehaviour { }
}
namespace NodeCanvas.Framework
{
    public partial class Blackboard : MonoBehaviour { }
    public partial class GlobalBlackboard : MonoBehaviour { }
}
namespace Rewired
{
    public partial class InputManager : MonoBehaviour { }
}
namespace Rewired.Integration.UnityUI
{
    public partial class RewiredMultiplayerInputModule : MonoBehaviour { }
    public partial class RewiredStandaloneInputModule : MonoBehaviour { }
}
namespace UnityEngine.UI
{
    public partial class NavigationRestriction : MonoBehaviour { }
}
namespace uNature.Core.FoliageClasses
{
    public partial class FoliageCore_Chunk : MonoBehaviour { }
    public partial class FoliageCore_MainManager : MonoBehaviour { }
    public partial class FoliageCore_Sector : MonoBehaviour { }
    public partial class FoliageManagerInstance : MonoBehaviour { }
}
namespace uNature.Core.Seekers
{
    public partial class UNSeeker : MonoBehaviour { }
}
namespace uNature.Core.Threading
{
    public partial class UNThreadManager : MonoBehaviour { }
}
