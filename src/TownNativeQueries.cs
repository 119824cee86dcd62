/*
 * Rewrites the IL of several game AI and character methods with Harmony transpilers. Navigation
 * queries, destination requests, controller moves, agent enabling and recovery-time movement sync
 * are routed through static helpers here. Each helper defers to Plugin.Instance when it converts
 * to true and otherwise calls the original Unity API. Most rewrites push the patched method's
 * first argument (this for instance methods) as an extra trailing owner argument. Helpers use that
 * owner to find the CharacterAI involved. MovementGate and AgentEnable throw unless their expected
 * pattern occurs exactly once, so Install fails instead of half-patching.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
namespace OpenCierzo {
internal static class TownNativeQueries {
    /// <summary>
    /// The helpers below are private static and the game targets may be private, so every
    /// reflection lookup needs both NonPublic and Static/Instance.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Reads AIState's m_characterAI so an AIState owner can be mapped to its CharacterAI.
    /// </summary>
    static readonly FieldInfo StateAI = typeof(AIState).GetField("m_characterAI", All);

    /// <summary>
    /// Must be called once with a live Harmony instance; CharacterAI.Update ends up with three
    /// transpilers (Movement, MovementGate, AgentEnable), which Harmony applies in sequence.
    /// </summary>
    internal static void Install(Harmony harmony) {
        var destinations = new [] { Tuple.Create(typeof(CharacterAI), "SetDestination"),
            Tuple.Create(typeof(AISCombat), "Defense"), Tuple.Create(typeof(AISCombatMelee), "UpdateMed"), Tuple.Create(typeof(AISCombatFlee), "UpdateMed"),
            Tuple.Create(typeof(AISWander), "NewWanderPoint"), Tuple.Create(typeof(AISquadMember), "RandomNavMeshPos") };
        foreach(var entry in destinations) {
            var method=entry.Item1.GetMethod(entry.Item2, All);
            // A missing target or one without an IL body throws, so no destination query path is
            // left unpatched without notice.
            if(method==null || method.GetMethodBody()==null) throw new MissingMethodException(entry.Item1.Name, entry.Item2);
            harmony.Patch(method, transpiler:new HarmonyMethod(typeof(TownNativeQueries).GetMethod(nameof(Queries), All)));
        }
        var movement = new [] { Tuple.Create(typeof(Character), "UpdateSlopeRotation"), Tuple.Create(typeof(CharacterAI), "Update"), Tuple.Create(typeof(CharacterNoRootMotion), "UpdateAnimation") };
        foreach(var entry in movement) harmony.Patch(entry.Item1.GetMethod(entry.Item2, All), transpiler:new HarmonyMethod(typeof(TownNativeQueries).GetMethod(nameof(Movement), All)));
        harmony.Patch(typeof(CharacterAI).GetMethod("Update", All), transpiler:new HarmonyMethod(typeof(TownNativeQueries).GetMethod(nameof(MovementGate), All)));
        harmony.Patch(typeof(CharacterAI).GetMethod("UpdateMovement", All), transpiler:new HarmonyMethod(typeof(TownNativeQueries).GetMethod(nameof(MovementTargets), All)));
        foreach(var method in new [] { "Update", "UpdateSimpleMovement" })
            harmony.Patch(typeof(CharacterAI).GetMethod(method, All), transpiler:new HarmonyMethod(typeof(TownNativeQueries).GetMethod(nameof(AgentEnable), All)));
    }
    /// <summary>
    /// Builds the ldarg.0 that is inserted before a call, moving the call's labels and
    /// exception-block markers onto it so branches and try regions that began at the call now also
    /// run the owner push; the stack then holds the original arguments followed by the owner.
    /// </summary>
    static CodeInstruction Owner(CodeInstruction instruction) {
        var result = new CodeInstruction(OpCodes.Ldarg_0);
        result.labels.AddRange(instruction.labels); instruction.labels.Clear();
        result.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
        return result;
    }

    // Preserve the game's decision while treating a current recovery as an
    // enabled navigation agent.
    static IEnumerable<CodeInstruction> MovementGate(IEnumerable<CodeInstruction> code) {
        int replacements = 0;
        CodeInstruction previous = null;
        foreach(var instruction in code) {
            var method = instruction.operand as MethodInfo;
            var field = previous?.operand as FieldInfo;
            // Matches only this.m_navMeshAgent.enabled: the getter declared on Behaviour, directly
            // preceded by a load of CharacterAI.m_navMeshAgent.
            if(method!=null && method.DeclaringType==typeof(Behaviour) && method.Name=="get_enabled" && field!=null && field.DeclaringType==typeof(CharacterAI) && field.Name=="m_navMeshAgent") {
                yield return Owner(instruction);
                // Call replaces callvirt because the target is static; the agent already on the
                // stack becomes its first argument.
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(TownNativeQueries).GetMethod("MovementEnabled", All);
                ++replacements;
            }
            yield return instruction; previous = instruction;
        }
        // Zero or several matches both throw, reporting the count found.
        if(replacements != 1) throw new InvalidOperationException("Native AI movement gate differs from the inspected game build: "+replacements);
    }

    // CharacterAI.UpdateMovement: during a current recovery the owner keeps
    // its own position and the agent is neither warped nor resynchronized;
    // move targets pass through the plugin.
    static IEnumerable<CodeInstruction> MovementTargets(IEnumerable<CodeInstruction> code) {
        // Holds the last three emitted original instructions so the Distance check can look back
        // for a load of m_currentDestination.
        var previous = new Queue<CodeInstruction>();
        foreach(var instruction in code) {
            var method = instruction.operand as MethodInfo;
            // No owner is pushed here: the CharacterAI instance already on the stack becomes
            // MovementAgentValid's only argument.
            if(method != null && method.DeclaringType==typeof(CharacterAI) && method.Name=="get_NavMeshAgentValid") {
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(TownNativeQueries).GetMethod("MovementAgentValid", All);
            }
            if(method != null && method.DeclaringType==typeof(NavMeshAgent) && (method.Name=="Warp" || method.Name=="get_nextPosition" || method.Name=="set_nextPosition")) {
                yield return Owner(instruction);
                instruction.opcode = OpCodes.Call;
                // Each NavMeshAgent member maps to a helper whose parameters are the original
                // receiver and arguments followed by the CharacterAI owner.
                instruction.operand = typeof(TownNativeQueries).GetMethod(method.Name=="Warp" ? "MovementWarp" : method.Name=="get_nextPosition" ? "MovementPosition" : "SetMovementPosition", All);
            }
            // Only a Distance whose operands involved m_currentDestination within the three
            // preceding instructions is redirected; other Distance calls keep Unity's result.
            if(method != null && method.DeclaringType==typeof(Vector3) && method.Name=="Distance" &&
                previous.Any(i => i.opcode == OpCodes.Ldfld && i.operand is FieldInfo && ((FieldInfo)i.operand).DeclaringType == typeof(CharacterAI) && ((FieldInfo)i.operand).Name == "m_currentDestination")) {
                yield return Owner(instruction);
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(TownNativeQueries).GetMethod("MovementDistance", All);
            }
            var field = instruction.operand as FieldInfo;
            // At this stfld the stack holds this and the new Vector3; pushing the owner and
            // calling MovementTarget replaces the Vector3 with the plugin's choice, so the store
            // keeps its shape.
            if(instruction.opcode==OpCodes.Stfld && field != null && field.DeclaringType==typeof(CharacterAI) && field.Name=="m_currentMoveTarget") {
                var ai = new CodeInstruction(OpCodes.Ldarg_0); ai.labels.AddRange(instruction.labels); instruction.labels.Clear();
                ai.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
                yield return ai;
                yield return new CodeInstruction(OpCodes.Call, typeof(TownNativeQueries).GetMethod("MovementTarget", All));
            }
            yield return instruction; previous.Enqueue(instruction); if(previous.Count>3) previous.Dequeue();
        }
    }
    /// <summary>
    /// False whenever there is no plugin instance, so every Movement helper falls back to the
    /// game's own behaviour.
    /// </summary>
    static bool Recovering(CharacterAI ai) { return Plugin.Instance && Plugin.Instance.TownRecovering(ai); }
    static bool MovementEnabled(NavMeshAgent agent, CharacterAI ai) { return agent.enabled || Recovering(ai); }
    static Vector3 MovementPosition(NavMeshAgent agent, CharacterAI ai) {
        // During recovery the transform position is reported as the agent's next position, so the
        // game keeps the owner where it is.
        return Recovering(ai) ? ai.transform.position : agent.nextPosition;
    }
    static void SetMovementPosition(NavMeshAgent agent, Vector3 position, CharacterAI ai) {
        if(!Recovering(ai)) agent.nextPosition = position;
    }
    static float MovementDistance(Vector3 from, Vector3 destination, CharacterAI ai) {
        // Returning float.MaxValue makes a threshold comparison against the current destination
        // read as far away throughout recovery.
        return Recovering(ai) ? float.MaxValue : Vector3.Distance(from, destination);
    }
    static bool MovementAgentValid(CharacterAI ai) { return (!Plugin.Instance || !Plugin.Instance.TownRecovering(ai)) && ai.NavMeshAgentValid; }
    /// <summary>
    /// During recovery Warp is skipped and false is returned, leaving the agent unmoved.
    /// </summary>
    static bool MovementWarp(NavMeshAgent agent, Vector3 position, CharacterAI ai) { return (!Plugin.Instance || !Plugin.Instance.TownRecovering(ai)) && agent.Warp(position); }
    static Vector3 MovementTarget(Vector3 requested, CharacterAI ai) {
        return Plugin.Instance ? Plugin.Instance.TownMovementTarget(ai, requested) : requested;
    }
    static bool DestinationAgentValid(CharacterAI ai) {
        // The game's own validity is computed first and handed to the plugin, which may keep or
        // override it.
        bool valid=ai.NavMeshAgentValid; return Plugin.Instance ? Plugin.Instance.TownDestinationAgentValid(ai,valid) : valid;
    }
    /// <summary>
    /// CharacterController.Move is an instance call taking one Vector3, so swapping in the static
    /// Move(controller, move) needs no owner push.
    /// </summary>
    static IEnumerable<CodeInstruction> Movement(IEnumerable<CodeInstruction> code) {
        foreach(var instruction in code) {
            var method = instruction.operand as MethodInfo;
            if(method != null && method.DeclaringType==typeof(CharacterController) && method.Name=="Move") {
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(TownNativeQueries).GetMethod("Move", All);
            }
            yield return instruction;
        }
    }
    static CollisionFlags Move(CharacterController controller, Vector3 move) {
        // GuardMovement may change the displacement before it is applied; the controller's
        // CollisionFlags are returned unchanged.
        return controller.Move(Plugin.Instance ? Plugin.Instance.GuardMovement(controller, move) : move);
    }
    static IEnumerable<CodeInstruction> Queries(IEnumerable<CodeInstruction> code) {
        foreach(var instruction in code) {
            var method = instruction.operand as MethodInfo;
            // Agent validity checks are decided together with the plugin.
            if(method != null && method.DeclaringType==typeof(CharacterAI) && method.Name=="get_NavMeshAgentValid") {
                instruction.opcode=OpCodes.Call;
                instruction.operand=typeof(TownNativeQueries).GetMethod("DestinationAgentValid", All);
            }
            // Helper names equal the intercepted method names, so GetMethod(method.Name) picks the
            // matching helper; their parameters mirror the int-mask overloads with the owner
            // appended.
            if(method != null && ((method.DeclaringType==typeof(NavMesh) && (method.Name=="SamplePosition" || method.Name=="CalculatePath" || method.Name=="Raycast")) ||
                (method.DeclaringType==typeof(NavMeshAgent) && method.Name=="SetDestination"))) {
                var owner = new CodeInstruction(OpCodes.Ldarg_0);
                owner.labels.AddRange(instruction.labels); instruction.labels.Clear(); owner.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
                yield return owner;
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(TownNativeQueries).GetMethod(method.Name, All);
            }
            yield return instruction;
        }
    }
    static bool SetDestination(NavMeshAgent agent, Vector3 position, object owner) {
        CharacterAI ai=owner as CharacterAI;
        // An owner that is neither a CharacterAI nor an AIState yields a null ai, which is still
        // passed to the plugin.
        if(ai==null && owner is AIState) ai=(CharacterAI)StateAI.GetValue(owner);
        return Plugin.Instance ? Plugin.Instance.TownRequestDestination(ai, agent, position) : agent.SetDestination(position);
    }
    static bool Filter(object owner, out NavMeshQueryFilter filter) {
        // A filter supplied by CampingSpawn takes precedence over the plugin's town filter.
        if(CampingSpawn.Filter(owner, out filter)) return true;
        var ai=owner as CharacterAI;
        if(ai==null && owner is AIState) ai=(CharacterAI)StateAI.GetValue(owner);
        if(ai==null && owner is AISquadMember) ai=((AISquadMember)owner).GetComponent<CharacterAI>();
        // Assigned before the plugin call so the out parameter is set on every path.
        filter = default(NavMeshQueryFilter);
        return Plugin.Instance && Plugin.Instance.TownQueryFilter(ai, out filter);
    }
    static bool SamplePosition(Vector3 position, out NavMeshHit hit, float distance, int mask, object owner) {
        // The chosen filter's areaMask is intersected with the caller's mask, e.g. 0b111 & 0b101
        // gives 0b101. The plugin's TownSample is then used instead of NavMesh.SamplePosition.
        NavMeshQueryFilter filter; if(Filter(owner, out filter)) { filter.areaMask &= mask; return Plugin.Instance.TownSample(position, out hit, distance, filter); }
        return NavMesh.SamplePosition(position, out hit, distance, mask);
    }
    static bool CalculatePath(Vector3 from, Vector3 to, int mask, NavMeshPath path, object owner) {
        NavMeshQueryFilter filter; if(Filter(owner, out filter)) { filter.areaMask &= mask; return NavMesh.CalculatePath(from, to, filter, path); }
        return NavMesh.CalculatePath(from, to, mask, path);
    }
    static bool Raycast(Vector3 from, Vector3 to, out NavMeshHit hit, int mask, object owner) {
        NavMeshQueryFilter filter; if(Filter(owner, out filter)) { filter.areaMask &= mask; return NavMesh.Raycast(from, to, out hit, filter); }
        return NavMesh.Raycast(from, to, out hit, mask);
    }
    // Update and UpdateSimpleMovement enable the navigation agent; a verified
    // owner may take over that enablement.
    static IEnumerable<CodeInstruction> AgentEnable(IEnumerable<CodeInstruction> code) {
        int replacements = 0; var previous = new Queue<CodeInstruction>();
        foreach(var instruction in code) {
            var method = instruction.operand as MethodInfo; var ops = previous.ToArray();
            // Matches ldfld m_navMeshAgent, ldc.i4.1, set_enabled. Only enabling with a constant
            // true is redirected; disabling or computed values keep the direct setter.
            if(method != null && method.DeclaringType==typeof(Behaviour) && method.Name=="set_enabled" && ops.Length==2 &&
                ops[1].opcode==OpCodes.Ldc_I4_1 && ops[0].opcode==OpCodes.Ldfld && ops[0].operand is FieldInfo &&
                ((FieldInfo)ops[0].operand).DeclaringType==typeof(CharacterAI) && ((FieldInfo)ops[0].operand).Name=="m_navMeshAgent") {
                yield return Owner(instruction);
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(TownNativeQueries).GetMethod("EnableAgent", All);
                ++replacements;
            }
            yield return instruction; previous.Enqueue(instruction); if(previous.Count>2) previous.Dequeue();
        }
        // Each of Update and UpdateSimpleMovement must contain exactly one such enable.
        if(replacements != 1) throw new InvalidOperationException("Native AI agent activation differs from the inspected game build: "+replacements);
    }
    static void EnableAgent(NavMeshAgent agent, bool enabled, CharacterAI ai) {
        // Disabling is always applied directly; enabling is skipped only when the plugin's
        // EnableOwnedAgent returns true for this owner and agent.
        if(!enabled || !Plugin.Instance || !Plugin.Instance.EnableOwnedAgent(ai, agent))
            agent.enabled = enabled;
    }
}
}
