// Stand-in for the jiggle-bone library (namespace RuneFoxMods): the settings of the DynamicBone and
// DynamicBoneCollider components and two helpers. The bone simulation itself is not called by the
// plug-in and is not written.
using System.Collections.Generic;
using UnityEngine;

namespace RuneFoxMods
{
    public class DynamicBone : MonoBehaviour
    {
        public Transform m_Root;
        public float m_Damping;
        public AnimationCurve m_DampingDistrib;
        public float m_Elasticity;
        public AnimationCurve m_ElasticityDistrib;
        public float m_Stiffness;
        public AnimationCurve m_StiffnessDistrib;
        public float m_Inert;
        public AnimationCurve m_InertDistrib;
        public float m_Radius;
        public AnimationCurve m_RadiusDistrib;
        public float m_EndLength;
        public Vector3 m_EndOffset;
        public Vector3 m_Gravity;
        public Vector3 m_Force;
        public List<DynamicBoneCollider> m_Colliders;
        public List<Transform> m_Exclusions;
        public FreezeAxis m_FreezeAxis;

        public enum FreezeAxis
        {
            None,
        }
    }

    public class DynamicBoneCollider : MonoBehaviour
    {
        public Direction m_Direction;
        public Vector3 m_Center;
        public Bound m_Bound;
        public float m_Radius;
        public float m_Height;

        public enum Direction { }

        public enum Bound { }
    }

    public static class Extensions
    {
        // The transform itself or its first descendant, depth first, with exactly that name, else null.
        public static Transform FindChildInTree(this Transform transform, string name)
        {
            if (transform.name == name) return transform;
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform found = transform.GetChild(i).FindChildInTree(name);
                if (found != null) return found;
            }
            return null;
        }

        // The name without the "(Clone)" that Instantiate appends.
        public static string RemoveCloneNaming(this string name) => name.Replace("(Clone)", "");
    }
}
