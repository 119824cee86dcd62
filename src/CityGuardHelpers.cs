/*
 * Turns a spawned character into a city guard and keeps it behaving and looking like one.
 * CityGuardAI swaps the native AI for a guard root and idle state, and CityGuardMotion,
 * CityGuardTarget and CityGuardFacing drive how it moves, chooses targets and faces.
 * CityGuardEquipment builds the slot array that CityGuardAppearance.EquipmentReady later checks
 * against. CityGuardAppearance edits private engine fields through reflection: ClearDonorDefaults
 * must run while the body is still inactive, and MatchSkin and RestoreHead copy the authored skin,
 * face and hair onto the live rig afterward. RequireGuard gates every appearance method, so only
 * characters with an "OCGuard_" UID and no player owner are ever changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace OpenCierzo
{
    /// <summary>
    /// Because this component defines OnAnimatorMove, Unity hands root motion to it instead of
    /// moving the transform itself. Each animator step goes through the controller, and only while
    /// the plugin reports that this guard's AI is updating.
    /// </summary>
    internal sealed class CityGuardMotion : MonoBehaviour
    {
        Animator animator;
        CharacterController controller;
        CharacterAI ai;

        /// <summary>
        /// Components are cached once from this GameObject. If the animator or controller is
        /// missing, every later OnAnimatorMove returns early.
        /// </summary>
        void Awake()
        {
            animator = GetComponent<Animator>();
            controller = GetComponent<CharacterController>();
            ai = GetComponent<CharacterAI>();
        }

        void OnAnimatorMove()
        {
            if (!animator || !controller || !controller.enabled || !animator.applyRootMotion || !Plugin.Instance || !Plugin.Instance.GuardAIUpdate(ai))
                return;
            // The plugin may rewrite the animator's position delta before the controller applies
            // it, so collisions still come from the controller.
            controller.Move(Plugin.Instance.GuardMovement(controller, animator.deltaPosition));
            // The delta rotation is multiplied onto the current rotation, so turns accumulate
            // frame by frame.
            transform.rotation = transform.rotation * animator.deltaRotation;
        }
    }

    internal static class CityGuardTarget
    {
        /// <summary>
        /// Target priority runs as follows. While talking there is no target. A current target that
        /// is still an intruder is kept without testing reachability. Otherwise the first candidate
        /// in the given order that is both an intruder and reachable wins. Example: current is no
        /// longer an intruder, nearest is [A intruder but unreachable, B intruder and reachable],
        /// so B is returned. An empty or fully rejected sequence gives null.
        /// </summary>
        internal static T Choose<T>(T current, bool talking, IEnumerable<T> nearest,
            Func<T,bool> intruder, Func<T,bool> reachable) where T : class
        {
            if (talking) return null;
            if (current != null && intruder(current)) return current;
            foreach (var target in nearest)
                if (intruder(target) && reachable(target)) return target;
            return null;
        }
    }

    internal static class CityGuardAI
    {
        /// <summary>
        /// Removes every AICondition and every AIState except the given combat state, searching
        /// children and inactive objects. It also removes the AIRoot components on the guard object
        /// itself, then adds the guard root and a new idle state. DestroyImmediate removes the old
        /// components at once rather than at frame end, so they never coexist with the added ones.
        /// </summary>
        internal static CityGuardRoot ReplaceRoot(AIRoot root, AISCombatMelee combat, out CityGuardIdle idle)
        {
            var guard = root.gameObject;
            foreach (var condition in guard.GetComponentsInChildren<AICondition>(true))
                UnityEngine.Object.DestroyImmediate(condition);
            foreach (var state in guard.GetComponentsInChildren<AIState>(true))
                if (state != combat) UnityEngine.Object.DestroyImmediate(state);
            foreach (var native in guard.GetComponents<AIRoot>())
                UnityEngine.Object.DestroyImmediate(native);
            var city = guard.AddComponent<CityGuardRoot>();
            idle = guard.AddComponent<CityGuardIdle>();
            idle.ForceNotCombat = true;
            return city;
        }
    }

    /// <summary>
    /// These empty subclasses add no behaviour. They give the guard's replacement root and idle
    /// state their own component types.
    /// </summary>
    internal sealed class CityGuardRoot : AIRoot { }
    internal sealed class CityGuardIdle : AIState { }

    internal static class CityGuardFacing
    {
        /// <summary>
        /// Acts only while the AI is in the given idle state and its character is alive. At the
        /// post the guard looks along the facing rotation. Away from it, the guard looks toward the
        /// recovery point when one is given. Otherwise it looks at the nav agent's current steering
        /// corner once a path is ready, or at the post itself.
        /// </summary>
        internal static void Update(CharacterAI ai, AIState idle, bool atPost, Vector3 post, Quaternion facing,
            Vector3? recovery = null)
        {
            if (!ai || !idle || ai.CurrentAiState != idle || !ai.Character || ai.Character.IsDead) return;
            var body = ai.Character;
            var target = recovery ?? post;
            if (!atPost)
            {
                var agent = ai.NavMeshAgent;
                if (recovery == null && agent && agent.enabled && agent.isOnNavMesh && agent.hasPath &&
                    !agent.pathPending)
                    target = agent.steeringTarget;
            }
            var direction = atPost ? facing * Vector3.forward : target - body.transform.position;
            // Height is dropped so the guard only turns horizontally. Example: body at (0,0,0),
            // target (3,5,4) gives direction (3,0,4), which normalizes to (0.6,0,0.8), so the look
            // target is the body's centre plus (6,0,8).
            direction.y = 0f;
            // Below 0.0001 squared, meaning within 1 cm of the target, the direction is unusable.
            // The guard falls back to its post facing instead of normalizing a zero vector.
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = facing * Vector3.forward;
                direction.y = 0f;
            }
            ai.CurrentLookTarget = body.CenterPosition + direction.normalized * 10f;
            ai.TurnModif = 1f;
            ai.SpeedModif = 0.3f;
        }
    }

    internal static class CityGuardEquipment
    {
        /// <summary>
        /// Builds a nine-entry array indexed by each item's EquipSlot value. The fallback weapon is
        /// appended only when no authored entry is a Weapon. A missing prefab or an out-of-range
        /// slot throws. Two items in one slot are allowed only with the same ItemID, and the later
        /// one is stored. Empty slots stay null, and EquipmentReady skips them.
        /// </summary>
        internal static Equipment[] Slots(IEnumerable<Equipment> authored, Weapon fallback)
        {
            var list = new List<Equipment>(authored);
            if (!list.OfType<Weapon>().Any())
            {
                if (!fallback) throw new InvalidOperationException("City guard fallback weapon is missing.");
                list.Add(fallback);
            }
            var slots = new Equipment[9];
            foreach (var equipment in list)
            {
                if (!equipment) throw new InvalidOperationException("An authored city guard equipment prefab is missing.");
                int slot = (int)equipment.EquipSlot;
                if (slot < 0 || slot >= slots.Length)
                    throw new InvalidOperationException("Invalid city guard equipment slot: " + slot);
                if (slots[slot] && slots[slot].ItemID != equipment.ItemID)
                    throw new InvalidOperationException("Conflicting authored city guard equipment in slot " + slot);
                slots[slot] = equipment;
            }
            return slots;
        }
    }

    internal static class CityGuardAppearance
    {
        /// <summary>
        /// Only private and internal instance fields are reached. Field throws
        /// MissingFieldException when a name is absent, so a changed engine layout fails loudly
        /// instead of silently skipping a step.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;

        static FieldInfo Field(Type type, string name)
        {
            var field = type.GetField(name, Fields);
            if (field == null) throw new MissingFieldException(type.FullName, name);
            return field;
        }

        /// <summary>
        /// Strips the equipment visuals a donor prefab brings along, before the guard starts or
        /// becomes active; either case throws. The default visual names are blanked, and VisualData
        /// is replaced with a new instance built from the current one.
        /// </summary>
        internal static void ClearDonorDefaults(Character body)
        {
            RequireGuard(body);
            if (body.IsStartInitDone || body.gameObject.activeInHierarchy)
                throw new InvalidOperationException("Inherited guard visuals must be cleared before activation.");

            foreach (var name in new[] {"m_defaultHelmVisual", "m_defaultBodyVisual", "m_defaultFootVisual"})
                Field(typeof(Character),name).SetValue(body,"");
            body.VisualData = new CharacterVisualData(body.VisualData);

            var visuals = body.GetComponentInChildren<CharacterVisuals>(true);
            if (!visuals || !visuals.Head) throw new InvalidOperationException("Inherited guard visual rig is missing.");
            var disposable = new HashSet<ItemVisual>();
            // The equipped array must hold 3 entries and the default array 5. Only the first three
            // of each are emptied, so default entries 3 and 4 survive for RestoreHead to fill.
            // Array.Clone is a shallow copy, so the component receives a fresh array and the
            // original array object is not edited.
            foreach (var name in new[] { "m_editorEquippedVisuals", "m_editorDefaultVisuals" })
            {
                var field = Field(typeof(CharacterVisuals),name);
                var old = field.GetValue(visuals) as ArmorVisuals[];
                if (old == null || old.Length != (name == "m_editorDefaultVisuals" ? 5 : 3))
                    throw new InvalidOperationException("Native guard visual slot layout changed.");
                var slots = (ArmorVisuals[])old.Clone();
                for (int i = 0; i < 3; i++)
                {
                    if (slots[i]) disposable.Add(slots[i]);
                    slots[i]=null;
                }
                field.SetValue(visuals,slots);
            }
            // Each visual slot drops both its recorded visuals and its current item. The visuals
            // are collected for destruction, and the HashSet keeps one that appears in several
            // fields from being destroyed twice.
            foreach (var slot in body.GetComponentsInChildren<VisualSlot>(true))
            {
                foreach (var name in new[] { "m_editorCurrentVisuals", "m_currentVisual" })
                {
                    var field = Field(typeof(VisualSlot),name);
                    var item = field.GetValue(slot) as ItemVisual;
                    if (item) disposable.Add(item);
                    field.SetValue(slot,null);
                }
                Field(typeof(VisualSlot),"m_currentItem").SetValue(slot,null);
            }
            foreach (var slot in body.GetComponentsInChildren<EquipmentSlot>(true))
                foreach (var name in new[] { "m_editorEquippedItem", "m_lastEquippedItem" })
                    Field(typeof(EquipmentSlot),name).SetValue(slot,null);
            foreach (var name in new[] {"m_equippedHelmVisuals","m_equippedBodyVisuals","m_equippedFootVisuals",
                "m_defaultHelmVisuals","m_defaultBodyVisuals","m_defaultFootVisuals"})
                Field(typeof(CharacterVisuals),name).SetValue(visuals,null);
            // A visual is destroyed only if it sits under the body, is not the head, and lies
            // under none of the head mesh's bones. Otherwise destroying it would take rig bones
            // with it, so the code throws instead.
            var donorHead = visuals.Head.GetComponent<SkinnedMeshRenderer>();
            foreach (var item in disposable)
            {
                // An entry can already be gone, for example as a child of a visual destroyed
                // earlier in this loop, and Unity's null check skips it.
                if (!item) continue;
                if (!item.transform.IsChildOf(body.transform) || item.transform == visuals.Head ||
                    (donorHead && donorHead.bones.Any(bone => bone && item.transform.IsChildOf(bone))))
                    throw new InvalidOperationException("Inherited guard equipment visual is not an owned disposable mesh.");
                item.StoreOnDisable=false;
                UnityEngine.Object.DestroyImmediate(item.gameObject);
            }
            visuals.UseDefaultVisuals=true;
        }

        /// <summary>
        /// Returns false while an expected item is not yet equipped or has no visual, so callers
        /// can wait and retry. It throws when a visual exists but carries another ItemID or lives
        /// outside this body. Slot indexes line up with the array from CityGuardEquipment.Slots,
        /// and an all-null array returns true.
        /// </summary>
        internal static bool EquipmentReady(Character body, Equipment[] expected)
        {
            RequireGuard(body);
            var equipment = body.Inventory.Equipment;
            for (int slot = 0; slot < expected.Length; slot++)
            {
                if (!expected[slot]) continue;
                var equipped = equipment.GetMatchingSlot((EquipmentSlot.EquipmentSlotIDs)slot);
                var item = equipped ? equipped.EquippedItem : null;
                if (!item || item.ItemID != expected[slot].ItemID) return false;
                var visual = item.CurrentVisual;
                if (!visual) return false;
                if (visual.ItemID != item.ItemID || !visual.transform.IsChildOf(body.transform))
                    throw new InvalidOperationException("Guard item visual does not match its owned equipped item: " +
                        body.UID + "; item=" + item.ItemID + "; visual=" + visual.ItemID + ".");
            }
            return true;
        }

        /// <summary>
        /// A null body, a UID without the ordinal "OCGuard_" prefix, or a player-owned character
        /// throws before any field is touched.
        /// </summary>
        internal static void RequireGuard(Character body)
        {
            if (!body || !((string)body.UID).StartsWith("OCGuard_", StringComparison.Ordinal) || body.OwnerPlayerSys)
                throw new InvalidOperationException("Guard correction requested for an ordinary character.");
        }

        /// <summary>
        /// Takes the first head material whose name contains "_skin" and stores it as the private
        /// skin material. It then puts it in every "_skin" material slot of every skinned renderer
        /// under the target visuals. InitDefaultVisuals runs even when no skin is found.
        /// </summary>
        internal static void MatchSkin(SNPC npc, Character body)
        {
            RequireGuard(body);
            var sourceVisuals = npc.GetComponentInChildren<CharacterVisuals>(true);
            var targetVisuals = body.Visuals;
            if (!sourceVisuals || !sourceVisuals.Head || !targetVisuals)
                throw new InvalidOperationException("Guard skin source or combat visuals missing.");
            var sourceSkin=sourceVisuals.Head.GetComponent<SkinnedMeshRenderer>().sharedMaterials
                .FirstOrDefault(m => m && m.name.Contains("_skin"));
            targetVisuals.InitDefaultVisuals();
            if (!sourceSkin) return;
            Field(typeof(CharacterVisuals),"m_skinMat").SetValue(targetVisuals,sourceSkin);
            foreach (var renderer in targetVisuals.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The sharedMaterials getter returns a copy, so the edited array must be assigned
                // back for the change to take effect.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] && materials[i].name.Contains("_skin")) materials[i]=sourceSkin;
                renderer.sharedMaterials=materials;
            }
        }

        /// <summary>
        /// Copies the authored face into default slot 3 and the first child visual whose name
        /// starts with "Hair" into slot 4. Without hair, slot 4 is cleared and the hair style index
        /// is reset to 0. The cloned array is installed before Replace runs, so Replace writes into
        /// the array the component actually holds.
        /// </summary>
        internal static void RestoreHead(SNPC npc, Character body)
        {
            RequireGuard(body);
            var sourceVisuals = npc.GetComponentInChildren<CharacterVisuals>(true);
            var targetVisuals = body.Visuals;
            if (!sourceVisuals || !sourceVisuals.Head || !targetVisuals || !targetVisuals.Head)
                throw new InvalidOperationException("Authored guard head or native combat rig missing: " + npc.name);
            var head = sourceVisuals.Head.GetComponent<SkinnedMeshRenderer>();
            if (!head || !head.sharedMesh) throw new InvalidOperationException("Authored guard face mesh missing: " + npc.name);
            targetVisuals.InitDefaultVisuals();
            var defaults = Field(typeof(CharacterVisuals),"m_editorDefaultVisuals");
            var slots = defaults.GetValue(targetVisuals) as ArmorVisuals[];
            if (slots == null || slots.Length != 5) throw new InvalidOperationException("Native default visual layout changed.");
            slots=(ArmorVisuals[])slots.Clone(); defaults.SetValue(targetVisuals,slots);
            Replace(slots,3,head,sourceVisuals,targetVisuals);

            var hair=npc.GetComponentsInChildren<ArmorVisuals>(true).FirstOrDefault(a => a.name.StartsWith("Hair",StringComparison.Ordinal));
            Replace(slots,4,hair?hair.GetComponent<SkinnedMeshRenderer>():null,sourceVisuals,targetVisuals);
            if (!hair) body.VisualData.HairStyleIndex=0;
            targetVisuals.UseDefaultVisuals=true;
        }

        /// <summary>
        /// With no source, only the hair slot may be emptied; the head throws. The old visual is
        /// deactivated because Destroy takes effect only at the end of the frame.
        /// </summary>
        static void Replace(ArmorVisuals[] slots,int index,SkinnedMeshRenderer source,CharacterVisuals sourceRoot,CharacterVisuals target)
        {
            var old=slots[index];
            if (!source)
            {
                if (index==3) throw new InvalidOperationException("Authored guard head is required.");
                slots[index]=null;
                if (old) { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
                return;
            }
            var nativeHead=target.Head.GetComponent<SkinnedMeshRenderer>();
            var rig=target.GetComponentsInChildren<Transform>(true);
            if (!nativeHead) throw new InvalidOperationException("Native humanoid bone reference missing.");
            // Maps a source bone to a target bone by name, trying the native head's distinct bones
            // first and then every transform in the rig. Example: one "Head" among the head bones
            // matches directly. A name missing there but found twice in the rig throws. A null
            // bone maps to null.
            Func<Transform,Transform> match=bone=>{
                if (!bone) return null;
                var matches=nativeHead.bones
                    .Where(b=>b && b.name==bone.name)
                    .Distinct()
                    .ToArray();
                if (matches.Length==0) matches=rig.Where(b=>b.name==bone.name).ToArray();
                if (matches.Length!=1) throw new InvalidOperationException("Guard face bone could not be matched uniquely: "+bone.name);
                return matches[0];
            };
            if (index==3)
            {
                // A replacement head must keep the native head's bone count and the names at each
                // index. Unmatched head bones are then refilled from the native bone at the same
                // index.
                if (source.bones.Length!=nativeHead.bones.Length ||
                    source.bones.Where((b,i)=>b && (!nativeHead.bones[i] || b.name!=nativeHead.bones[i].name)).Any())
                    throw new InvalidOperationException("Authored guard head does not preserve native equipment bone layout.");
            }
            var retargeted=source.bones.Select(match).ToArray();
            var retargetedRoot=match(source.rootBone);
            if (index==3)
            {
                for (int i=0;i<retargeted.Length;i++)
                    if (!retargeted[i]) retargeted[i]=nativeHead.bones[i];
            }
            // New bones must not lie under the visual being replaced, since destroying it
            // afterward would delete them.
            if (old && (retargeted.Any(b=>b && b.IsChildOf(old.transform)) ||
                (retargetedRoot && retargetedRoot.IsChildOf(old.transform))))
                throw new InvalidOperationException("Guard visual replacement would remove combat bones.");

            var visual=new GameObject("OpenCierzo_Authored_"+source.name);
            visual.transform.SetParent(target.transform,false);
            // The copy keeps the source's position and rotation relative to its own visuals root,
            // re-expressed under the target root, and keeps the source's local scale.
            visual.transform.localPosition=sourceRoot.transform.InverseTransformPoint(source.transform.position);
            visual.transform.localRotation=Quaternion.Inverse(sourceRoot.transform.rotation)*source.transform.rotation;
            visual.transform.localScale=source.transform.localScale;
            visual.layer=source.gameObject.layer;
            var copy=visual.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh=source.sharedMesh; copy.sharedMaterials=source.sharedMaterials; copy.bones=retargeted;
            copy.rootBone=retargetedRoot; copy.localBounds=source.localBounds; copy.quality=source.quality;
            copy.shadowCastingMode=source.shadowCastingMode; copy.receiveShadows=source.receiveShadows;
            copy.enabled=source.enabled; copy.updateWhenOffscreen=source.updateWhenOffscreen;
            // Blend shape weights are copied index by index, so the face keeps the authored
            // expression.
            for (int i=0;i<source.sharedMesh.blendShapeCount;i++) copy.SetBlendShapeWeight(i,source.GetBlendShapeWeight(i));
            slots[index]=visual.AddComponent<ArmorVisuals>();
            slots[index].StoreOnDisable=false;
            // For the head slot, the Head reference moves to the new object, which later matching
            // and EquipmentReady-style checks read.
            if (index==3) target.Head=visual.transform;
            visual.SetActive(source.gameObject.activeSelf);
            // The old visual is removed only after the replacement is fully built and stored in
            // the slot.
            if (old) {old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject);}
        }
    }
}
