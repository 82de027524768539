// Stand-in for the game (namespaces RoR2 and RoR2.ContentManagement): skin definitions, the character
// model parts they act on, the body catalog and the language, with only the members that
// src/NemVivorsPlugin.cs and example/ call. Members marked "host" are the game's own part, used by example/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();

        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        // The game prepares a new skin here; the stand-in has nothing to prepare. Awake and Apply are
        // kept out of line, so that a detour on them reaches every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { }

        // Applies the base skins first, then this skin's meshes and materials, and hands the model its
        // renderer list.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
            foreach (SkinDef baseSkin in baseSkins)
            {
                baseSkin.Apply(modelObject);
            }
            foreach (MeshReplacement meshReplacement in meshReplacements)
            {
                ((SkinnedMeshRenderer)meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
            }
            foreach (CharacterModel.RendererInfo rendererInfo in rendererInfos)
            {
                rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
            }
            modelObject.GetComponent<CharacterModel>().baseRendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
    }

    public class UnlockableDef : ScriptableObject { }

    // A body's place in the catalog; -1 for a body not registered.
    public enum BodyIndex { }

    // Runs callbacks once a resource is available: at once if it already is.
    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        // host
        public void MakeAvailable()
        {
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        // One skin array per body, indexed by BodyIndex.
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(bodyPrefab => bodyPrefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);

        // host: registers the body prefabs; each body's skins start as its ModelSkinController's.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = newBodyPrefabs
                .Select(bodyPrefab => bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins)
                .ToArray();
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // The game reads its language files here; the stand-in has none. Kept out of line, so that a
        // detour on it reaches every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() { }

        public void SetStringByToken(string token, string value) => strings[token] = value;

        // host: a token with no string reads as itself.
        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string value) ? value : token;
    }
}

namespace RoR2.ContentManagement
{
    // Nothing here is called: the plug-in only has a using for this namespace, and a namespace
    // exists only with a type in it.
    internal static class NamespaceMarker { }
}
