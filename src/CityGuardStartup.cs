/*
 * Binds a guard's native CharacterAI to its Character. When the two do not yet reference each
 * other, it calls the non-public parameterless RetrieveComponents, found once by reflection and
 * held in a static field. It throws if the controller sits on another object, the components are
 * not started, the method cannot be found, or the link still fails afterwards.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace OpenCierzo {
    // Startup binds the guard's native AI controller to its character.
    internal static class CityGuardStartup {
        static readonly MethodInfo Retrieve=typeof(CharacterAI).GetMethod("RetrieveComponents",
            BindingFlags.Instance|BindingFlags.NonPublic,null,Type.EmptyTypes,null);

        internal static void BindController(Character body,CharacterAI ai) {
            CityGuardAppearance.RequireGuard(body);
            if (!ai || ai.gameObject!=body.gameObject || !body.IsAI) {
                throw new InvalidOperationException("City defender native AI controller differs: "+body.UID);
            }
            if (!body.IsStartInitDone || !body.Animator || !body.CharacterController) {
                throw new InvalidOperationException("City defender native components are not initialized: "+body.UID);
            }
            // The link must hold in both directions. If it already does, RetrieveComponents is not
            // called.
            if (body.CharacterControl!=ai || ai.Character!=body) {
                if (Retrieve==null) {
                    throw new MissingMethodException("CharacterAI","RetrieveComponents");
                }
                Retrieve.Invoke(ai,null);
            }
            // This check repeats after the invoke, so a RetrieveComponents call that did not link
            // both sides still throws.
            if (body.CharacterControl!=ai || ai.Character!=body) {
                throw new InvalidOperationException("City defender native AI controller failed to bind: "+body.UID);
            }
        }
    }
}
