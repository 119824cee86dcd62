using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    // Moves statically batched scenery. Batched renderers advertise their batch root through an
    // internal accessor; every such root must lie inside the scenery being moved.
    internal static class StaticBatchRelocator
    {
        /// <summary>
        /// Reads the engine's non-public static-batch root through reflection; it may be null on
        /// builds that lack the property, and ValidateAccessor checks that before any use.
        /// </summary>
        private static readonly PropertyInfo BatchRoot = typeof(Renderer).GetProperty(
            "staticBatchRootTransform",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // A missing accessor is a support error, not an excuse to move the scenery root and
        // leave static batching rendering at the old coordinates.
        internal static void ValidateAccessor()
        {
            // Both the getter and the setter are required: the getter is needed for the preflight
            // check and the setter for attaching renderers that have no batch root.
            if (BatchRoot == null || BatchRoot.PropertyType != typeof(Transform)
                || BatchRoot.GetGetMethod(true) == null || BatchRoot.GetSetMethod(true) == null)
                throw new InvalidOperationException(
                    "This Unity build has no supported static-batch root accessor.");
        }

        internal static int Relocate(Scene scene, GameObject[] roots, Vector3 offset)
        {
            // Checked again here so a missing accessor fails before anything in the scene is
            // touched.
            ValidateAccessor();

            var affected = new List<Renderer>();
            var orphans = new List<Renderer>();
            // The batch-root check below compares against this set, so a root only counts if it is
            // one of the roots being moved, not just some object in the same scene.
            var rootSet = new HashSet<GameObject>(roots);

            // Preflight the complete graph before moving anything.
            foreach (var root in roots)
            {
                // A root in another scene would be moved while its batch roots could not match
                // this scene, so the call refuses it up front.
                if (root.scene != scene)
                    throw new InvalidOperationException("Scenery root belongs to a different scene: "
                        + root.name);

                // The true argument includes inactive children, so batched renderers that are
                // currently hidden also get their batch root moved.
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers outside static batching follow their own transforms, so they need
                    // no handling.
                    if (!renderer.isPartOfStaticBatch) continue;
                    var batchTransform = (Transform)BatchRoot.GetValue(renderer, null);
                    // This uses Unity's object truth test, so a destroyed transform counts as no
                    // root and the renderer goes to the anchor.
                    if (batchTransform)
                    {
                        // A batch root outside the moved roots would stay where it is while its
                        // renderers' geometry is moved, so the whole call fails before any
                        // position changes.
                        if (batchTransform.gameObject.scene != scene ||
                            !rootSet.Contains(batchTransform.root.gameObject))
                            throw new InvalidOperationException(
                                "Static-batch root is outside Chersonese: " + renderer.name);
                    }
                    // Every batched renderer is counted, whether or not it already has a root, and
                    // is toggled later.
                    affected.Add(renderer);
                    if (!batchTransform) orphans.Add(renderer);
                }
            }

            // The anchor is created only when some renderer has no batch root. Otherwise no extra
            // object is added to the scene.
            Transform anchor = null;
            if (orphans.Count > 0)
            {
                var anchorObject = new GameObject("OpenCierzo_StaticBatchAnchor");
                // The anchor must live in the target scene so that it unloads with the scenery it
                // carries.
                SceneManager.MoveGameObjectToScene(anchorObject, scene);
                anchor = anchorObject.transform;
                // The anchor starts at the identity transform, so moving it later carries its
                // renderers by exactly the offset.
                anchor.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                anchor.localScale = Vector3.one;

                // Batched renderers that report no batch root are attached to an explicit anchor
                // in the same scene, so that they move together with the scenery.
                foreach (var renderer in orphans)
                {
                    BatchRoot.SetValue(renderer, anchor, null);
                    // The value is read back because the setter can silently ignore the
                    // assignment. A renderer left without a root would render at the old
                    // coordinates.
                    if ((Transform)BatchRoot.GetValue(renderer, null) != anchor)
                        throw new InvalidOperationException(
                            "Could not attach scenery batch: " + renderer.name);
                }
            }

            // Shift every scenery hierarchy and the anchor by the same offset.
            foreach (var root in roots) root.transform.position += offset;
            // The anchor sits at the origin, so setting its position to the offset is the same as
            // adding the offset. For example, an offset of (100, 0, -50) puts it at (100, 0, -50).
            if (anchor) anchor.position = offset;

            // Toggle each enabled renderer so its bounds are refreshed; disabled renderers are
            // left untouched.
            foreach (var renderer in affected)
            {
                // Enabling a disabled renderer would make hidden scenery visible, so only
                // renderers that are already enabled are toggled.
                if (renderer.enabled)
                {
                    renderer.enabled = false;
                    renderer.enabled = true;
                }
            }

            // The count covers every batched renderer found, including orphans and disabled ones.
            return affected.Count;
        }
    }
}
