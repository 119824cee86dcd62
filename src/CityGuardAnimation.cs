/*
 * Keeps an imported city guard's native humanoid animation running and verifies that its rig
 * belongs to the guard's own body. Resume reactivates hidden visuals on a living, enabled body and
 * then calls KeepAnimating, which forces the animator to always animate and skinned meshes to
 * update offscreen. FinishRig checks the animator, avatar and controller, rebinds a living body
 * while carrying its parameter values across, and throws if any checked bone lies outside the
 * body's own visuals. CombatState and VisualState only read state and return diagnostic text.
 * Every method first calls CityGuardAppearance.RequireGuard on the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OpenCierzo {
    // Runtime maintenance for an imported native humanoid. Even on screen,
    // native skin updates can stop after a rig restore.
    internal static class CityGuardAnimation {
        internal static bool Resume(Character body) {
            CityGuardAppearance.RequireGuard(body);
            if (body.IsDead || !body.gameObject.activeInHierarchy
                 || !body.Animator || !body.Animator.isActiveAndEnabled
                 || !body.CharacterController || !body.CharacterController.enabled
                 || !body.Visuals) { return false; }
            // True only when the visuals object itself was switched off, so the return value tells
            // the caller whether this call brought the rig back.
            bool restored=!body.Visuals.gameObject.activeSelf;
            if (restored) { body.Visuals.gameObject.SetActive(true); }
            body.UpdateSlopeCast(); KeepAnimating(body); return restored;
        }

        /// <summary>
        /// Culling is forced for dead bodies too, but the offscreen skin updates are set only for
        /// living ones; the true argument also reaches renderers under inactive children.
        /// </summary>
        internal static void KeepAnimating(Character body) {
            CityGuardAppearance.RequireGuard(body);
            if (body.Animator) { body.Animator.cullingMode=AnimatorCullingMode.AlwaysAnimate; }
            if (body.IsDead) { return; }
            foreach (SkinnedMeshRenderer r in body.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                r.updateWhenOffscreen=true;
            }
        }

        internal static string FinishRig(Character body) {
            CityGuardAppearance.RequireGuard(body);
            Animator anim=body.Animator;
            // Any failed condition throws: the animator must sit on the body's own GameObject, the
            // visuals must be under the body and have a head, and the avatar must be a valid human
            // one with a controller assigned.
            if (!anim || anim.gameObject!=body.gameObject || !body.Visuals
                 || !body.Visuals.transform.IsChildOf(body.transform)
                 || !body.Visuals.Head || !anim.avatar

                || !anim.avatar.isValid || !anim.avatar.isHuman
                 || !anim.runtimeAnimatorController) {
                throw new InvalidOperationException("City defender native humanoid animator/rig is missing: "+body.UID);
            }
            // Runs before the rebind, so the culling mode is already AlwaysAnimate whether or not
            // the body is alive.
            KeepAnimating(body);
            if (!body.IsDead) {
                if (!anim.isActiveAndEnabled) {
                    throw new InvalidOperationException("Living city defender animator remained disabled after native load completion: "+body.UID);
                }
                // Float, int and bool values are saved by name hash and written back after Rebind.
                // Trigger parameters are not saved.
                Dictionary<int,float> floats=new Dictionary<int,float>();
                Dictionary<int,int> ints=new Dictionary<int,int>();
                Dictionary<int,bool> bools=new Dictionary<int,bool>();
                foreach (AnimatorControllerParameter p in anim.parameters) {
                    if (p.type==AnimatorControllerParameterType.Float) { floats.Add(p.nameHash,anim.GetFloat(p.nameHash)); }
                    else if (p.type==AnimatorControllerParameterType.Int) { ints.Add(p.nameHash,anim.GetInteger(p.nameHash)); }
                    else if (p.type==AnimatorControllerParameterType.Bool) { bools.Add(p.nameHash,anim.GetBool(p.nameHash)); }
                }
                anim.Rebind();
                foreach (KeyValuePair<int,float> e in floats) { anim.SetFloat(e.Key,e.Value); }
                foreach (KeyValuePair<int,int> e in ints) { anim.SetInteger(e.Key,e.Value); }
                foreach (KeyValuePair<int,bool> e in bools) { anim.SetBool(e.Key,e.Value); }
                // The weapon and left-hand notifications are replayed after rebinding. Update(0f)
                // then evaluates the graph without advancing time, so isInitialized and layerCount
                // describe the new binding.
                body.WeaponChanged(); body.LeftHandChanged(); anim.Update(0f);
                if (!anim.isInitialized || anim.layerCount==0) {
                    throw new InvalidOperationException("City defender animator did not initialize after rig binding: "+body.UID);
                }
                // Hips, Spine and Head must each resolve to a transform under the body's visuals.
                // A missing bone or one from another skeleton throws, and the message names that
                // bone.
                foreach (HumanBodyBones b in new[]{HumanBodyBones.Hips,HumanBodyBones.Spine,HumanBodyBones.Head}) {
                    Transform bone=anim.GetBoneTransform(b);
                    if (!bone || !bone.IsChildOf(body.Visuals.transform)) {
                        throw new InvalidOperationException("City defender animator is bound outside its owned skeleton: "+body.UID+"; "+b);
                    }
                }
            }
            // Runs for dead bodies as well. Null entries in the face's bone array pass the check;
            // only live bones outside the visuals fail.
            SkinnedMeshRenderer head=body.Visuals.Head.GetComponent<SkinnedMeshRenderer>();
            if (!head || head.bones.Any(b=>b && !b.IsChildOf(body.Visuals.transform))) {
                throw new InvalidOperationException("City defender face contains foreign skeleton bones: "+body.UID);
            }
            return "controller="+anim.runtimeAnimatorController.name+"; avatar="+anim.avatar.name
                +"; culling="+anim.cullingMode
                +"; initialized="+anim.isInitialized+"; alive="+!body.IsDead;
        }

        internal static string CombatState(Character body) {
            CityGuardAppearance.RequireGuard(body);
            // Reads base layer 0 only, and clip infos with no clip are dropped from the list.
            Animator a=body.Animator; AnimatorStateInfo s=a.GetCurrentAnimatorStateInfo(0);
            return "enabled="+a.enabled+"; culling="+a.cullingMode
                +"; speed="+a.speed+"; state="+s.fullPathHash+"; normalized time="+s.normalizedTime
                +"; clips="+string.Join(",",a.GetCurrentAnimatorClipInfo(0)
                    .Where(c=>c.clip).Select(c=>c.clip.name).ToArray());
        }

        // For verification only: record where native rendering actually placed
        // the body rather than asking another system to repeat its authored pose.
        internal static string VisualState(Character body) {
            // RequireGuard stays outside the try, so its failure still propagates. Any later
            // sampling exception becomes a short text naming the exception type.
            CityGuardAppearance.RequireGuard(body); try {
                Transform hips=body.Animator
                    ? body.Animator.GetBoneTransform(HumanBodyBones.Hips) : null;
                return "body="+body.transform.position
                    +"; hips="+(hips ? hips.position.ToString() : "missing")
                    +"; renderers="+string.Join(" | ",body.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Where(r=>r.enabled && r.gameObject.activeInHierarchy)
                        .Select(r=>r.name+": "+r.bounds.center+" / "+r.bounds.size
                            +"; offscreen="+r.updateWhenOffscreen).ToArray());
            } catch (Exception e) { return "visual sample unavailable: "+e.GetType().Name; }
        }
    }
}
