// Stand-in for the engine assembly UnityEngine: the transform hierarchy with local and world poses.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Transform by storing only local position, rotation and scale and deriving
    /// each world value on every read, through parent matrices and rotations up the chain;
    /// reparenting moves the object between its parent's child list and the scene's root list and,
    /// when world position stays, solves new local values from the saved world pose.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = Quaternion.Normalize(value); }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Matrix4x4 localToWorldMatrix => parentTransform ? parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, localScl) : Matrix4x4.TRS(localPos, localRot, localScl);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPos) : localPos;
            set => localPos = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRot : localRot;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScl) : localScl;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTransform) t = t.parentTransform; return t; } }
        public bool IsChildOf(Transform p) { for (var t = this; t; t = t.parentTransform) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform) return;
            var pos = position; var rot = rotation; var scale = lossyScale;
            var oldScene = gameObject.scene;
            if (parentTransform) parentTransform.children.Remove(this); else SceneManager.RemoveRoot(gameObject);
            parentTransform = p ? p : null;
            if (parentTransform) parentTransform.children.Add(this); else SceneManager.AddRoot(gameObject, oldScene.IsValid() ? oldScene : SceneManager.GetActiveScene());
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = parentTransform ? parentTransform.lossyScale : Vector3.one;
                localScl = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
            }
            Engine.Refresh(gameObject);
        }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        internal override Component CloneComponent(GameObject target) => target.transform;
    }
}
