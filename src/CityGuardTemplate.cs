using System;
using UnityEngine;

namespace OpenCierzo {
    // The clean defender is a native Character template. it owns skeleton,
    // pose cache and clips; this type never rebuilds or rebinds an avatar rig.
    internal static class CityGuardTemplate {
        /// <summary>
        /// Serialized character, stats, starting equipment and visuals joined by newlines, so any
        /// change in those fields changes the string.
        /// </summary>
        internal static string Fingerprint(Character source) {
            return JsonUtility.ToJson(source)+"\n"+JsonUtility.ToJson(source.GetComponent<CharacterStats>())
                 +"\n"+JsonUtility.ToJson(source.GetComponent<StartingEquipment>())
                 +"\n"+JsonUtility.ToJson(source.GetComponentInChildren<CharacterVisuals>(true));
        }

        internal static GameObject Create(WorldActors world,Transform storage) {
            Character source=world.GuardSource;
            // Instantiated under storage without keeping world position, then deactivated before
            // any of the fixes below.
            GameObject template=UnityEngine.Object.Instantiate(source.gameObject,storage,false);
            template.SetActive(false);
            Behaviour[] sourceBehaviours=source.GetComponentsInChildren<Behaviour>(true);
            Behaviour[] templateBehaviours=template.GetComponentsInChildren<Behaviour>(true);
            // Behaviours are paired by index, so the template and source hierarchies must
            // enumerate in the same order and count.
            if (sourceBehaviours.Length != templateBehaviours.Length) {
                throw new InvalidOperationException("Native guard template component layout changed.");
            }
            for (int i=0;i<sourceBehaviours.Length;i++) {
                // The NavMeshAgent always stays disabled; other behaviours take the source's
                // recorded original enabled state.
                templateBehaviours[i].enabled=!(templateBehaviours[i] is UnityEngine.AI.NavMeshAgent)
                    && world.OriginalBehaviour(sourceBehaviours[i]);
            }
            Collider[] sourceColliders=source.GetComponentsInChildren<Collider>(true);
            Collider[] templateColliders=template.GetComponentsInChildren<Collider>(true);
            // Colliders are paired by index with no count check, so a template with fewer
            // colliders throws on indexing.
            for (int i=0;i<sourceColliders.Length;i++) {
                templateColliders[i].enabled=world.OriginalCollider(sourceColliders[i]);
            }
            Rigidbody[] sourceBodies=source.GetComponentsInChildren<Rigidbody>(true);
            Rigidbody[] templateBodies=template.GetComponentsInChildren<Rigidbody>(true);
            if (sourceBodies.Length != templateBodies.Length) {
                throw new InvalidOperationException("Native guard rigidbody layout changed.");
            }
            for (int i=0;i<sourceBodies.Length;i++) {
                world.RestoreOriginalBody(sourceBodies[i],templateBodies[i]);
            }
            // duplicate prefabs retain their source UID and registration callbacks. remove
            // gameplay-only content before native startup; never map or reuse its skeleton.
            foreach (Item item in template.GetComponentsInChildren<Item>(true)) {
                // DestroyImmediate is used because the template is used straight away, before a
                // deferred destroy would take effect.
                if (item) { UnityEngine.Object.DestroyImmediate(item.gameObject); }
            }
            foreach (SoulSpot spot in template.GetComponentsInChildren<SoulSpot>(true)) {
                if (spot) { UnityEngine.Object.DestroyImmediate(spot.gameObject); }
            }
            // A city defender is not a scene squad member, so remove that
            // hierarchy identity before native wake.
            foreach (AISquadMember member in
                template.GetComponentsInChildren<AISquadMember>(true)) {
                UnityEngine.Object.DestroyImmediate(member);
            }
            // Authored/editor identities may own their own Unity callbacks. Classification is
            // explicit because native humanoid AI uses the same transform/character infrastructure.
            foreach (Dropable dropable in template.GetComponentsInChildren<Dropable>(true)) {
                UnityEngine.Object.DestroyImmediate(dropable);
            }
            foreach (LootableOnDeath loot in template.GetComponentsInChildren<LootableOnDeath>(true)) {
                UnityEngine.Object.DestroyImmediate(loot);
            }
            // Editor-named components are removed by type name, except the AI load marker, which
            // is required and checked next.
            foreach (MonoBehaviour behaviour in template.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (behaviour.GetType().Name.StartsWith("Editor",StringComparison.Ordinal)
                    && !(behaviour is EditorCharacterAILoadAI)) {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
            if (!template.GetComponent<EditorCharacterAILoadAI>()) {
                throw new InvalidOperationException("Native humanoid AI classification marker is missing.");
            }
            CharacterAI ai=template.GetComponent<CharacterAI>();
            // DistanceToUpdate zero with UpdateAIWhenFar keeps the AI ticking at any distance.
            ai.InstantiateCharAIDisable=false;
            // single-guard closed post: keep updating the AI even when far away, so
            // far-update gating never stops state or motion.
            ai.DistanceToUpdate=UnityEngine.Vector2.zero;
            ai.UpdateAIWhenFar=true;
            ai.IgnoreSpawnAnim=true;
            ai.ImmuneToAIContagion=true;
            template.name="OpenCierzo_CleanGuardTemplate";
            return template;
        }
    }
}
