/*
 * Adds alternate skins to several survivor bodies and, for the Nemmandit skin on Bandit2Body,
 * attaches extra accessory meshes driven by DynamicBone physics whenever that skin is applied to a
 * model. Start loads an embedded asset bundle, hooks SkinDef.Apply and Language.LoadStrings, puts
 * the game's HGStandard shader on the bundle's materials and builds the accessory templates. Once
 * the body catalog is available, BodyCatalogInit builds each SkinDef from bundle meshes and
 * materials and appends it to that body's skin list. On every skin apply, SkinDefApply compares
 * the applied skin with the stored Nemmandit SkinDef. On a match, a model with no accessories yet
 * gets a per-model copy of each template: its bones are spliced into the base renderers' bone
 * arrays and its renderers are registered. When any other skin is applied, a model that has
 * accessories has them stripped, and the ModifiedObjects dictionary records exactly what was added
 * so it can be undone.
 */
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using RuneFoxMods;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.ResourceLocations;
using System.Runtime.CompilerServices;

namespace NemVivors
{
    /// <summary>
    /// BepInEx identifies and loads the plugin by this GUID, name and version. Unity's Start on
    /// this MonoBehaviour is the entry point for all setup.
    /// </summary>
    [BepInPlugin("com.Beltatec.NemVivors", "NemVivors", "2.0.0")]
    public class NemVivorsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Accessory templates, filled by AfterStart with butt first and breasts second.
        /// ApplySkinModifications applies a MemberwiseClone of each one, so only the copies get
        /// instance, bone and collider fields. The templates keep just their setup.
        /// </summary>
        private static List<Modification> ModificationList = new List<Modification>();
        /// <summary>
        /// Maps each model GameObject to the accessories currently on it. A key can become a
        /// destroyed Unity object, and RemoveInvalidModelObjects prunes those before each lookup.
        /// </summary>
        private static Dictionary<GameObject, AppliedModifications> ModifiedObjects = new Dictionary<GameObject, AppliedModifications>();

        /// <summary>
        /// Kept as fields so AfterStart can attach DynamicBoneData to each template after
        /// constructing it and before adding it to ModificationList.
        /// </summary>
        private Modification ModificationButt;
        private Modification ModificationBreasts;

        /// <summary>
        /// Describes one accessory prefab and the bone it attaches to. After CopyForModel and
        /// ApplyModification, the copy also records what was created on one specific model, which
        /// clearModification uses to undo exactly that.
        /// </summary>
        private class Modification
        {
            //the prefab path and name is saved to be later referenced when needed
            public string prefabpath;
            public string bodyname;
            /// <summary>
            /// Name of the model bone that the accessory instance, or its armature, is parented to.
            /// It is looked up under the model's transform.
            /// </summary>
            public string parentname;
            //the prefab is saved for use with spawning objects when a skin is called
            public GameObject prefab;
            /// <summary>
            /// When true, the prefab itself is a bone chain spliced into the base skinned
            /// renderers' bone arrays. When false, the prefab is placed under the model and only
            /// its armature child is moved onto the parent bone.
            /// </summary>
            public bool affectsbasemodel;
            /// <summary>
            /// Null means ApplyModification adds no DynamicBone or colliders for this accessory.
            /// </summary>
            public DynamicBoneData dynamicBoneData;

            /// <summary>
            /// Slot in the base bone array where this copy's bones were inserted. Together with
            /// boneCount it is the exact span that clearModification passes to RemoveRange.
            /// </summary>
            public int boneIndex;
            /// <summary>
            /// Number of transforms BoneArrayBuilder returned for the instance, which is the length
            /// of the inserted span.
            /// </summary>
            public int boneCount;
            /// <summary>
            /// Root of the instantiated prefab on one model. It is destroyed when that model is
            /// cleared.
            /// </summary>
            public GameObject instance;
            /// <summary>
            /// Tree used to resolve the DynamicBone root. For base-model accessories this is the
            /// instance itself. Otherwise it is the armature found inside the instance and moved
            /// onto the parent bone.
            /// </summary>
            public GameObject inst_armature;
            /// <summary>
            /// Components added for this copy only. They are kept so that clearing destroys these
            /// and leaves other copies' components alone.
            /// </summary>
            public DynamicBone inst_dynamicBone;
            public List<DynamicBoneCollider> inst_DB_colliders = new List<DynamicBoneCollider>();
            /// <summary>
            /// Loads the prefab from the given bundle immediately, so the bundle must already be
            /// loaded when a template is constructed.
            /// </summary>
            public Modification(string PrefabPath, string ParentName, string BodyName, bool AffectsBaseModel, AssetBundle assetBundle)
            {
                bodyname = BodyName;
                prefabpath = PrefabPath;
                parentname = ParentName;
                affectsbasemodel = AffectsBaseModel;
                prefab = assetBundle.LoadAsset<GameObject>(prefabpath);
                if (prefab == null)
                {
                    // A missing asset only logs here and leaves prefab null. Instantiate with a
                    // null original throws later in ApplyModification, inside SkinDefApply's
                    // catch.
                    Debug.Log($"Asset at {PrefabPath} was not loaded");
                    return;
                }
            }

            // A shallow copy: the setup is shared, and the fields that ApplyModification sets are
            // this copy's own.
            public Modification CopyForModel()
            {
                return (Modification)MemberwiseClone();
            }
        }

        /// <summary>
        /// Bookkeeping for one model. Every applied copy goes into OtherModifications. Base-model
        /// copies are also pushed onto the stack so their bone spans can be removed
        /// last-in-first-out.
        /// </summary>
        private class AppliedModifications
        {
            /// <summary>
            /// Holds base-model copies in push order. Popping returns the most recently inserted
            /// bone span first, and that span's stored index is only valid while no later span has
            /// been removed before it.
            /// </summary>
            public Stack<Modification> BaseModelModifications = new Stack<Modification>();
            public List<Modification> OtherModifications = new List<Modification>();
        }

        /// <summary>
        /// Replaces SkinDef.Apply through the hook made in BeforeStart, where orig is the game's
        /// method. The original runs first so the model is already skinned before accessories are
        /// added to it or removed from it.
        /// </summary>
        private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            orig(self, modelObject);

            // Pruning here keeps the dictionary from holding an entry for every model ever
            // skinned, because dead keys would never match a live modelObject again.
            RemoveInvalidModelObjects();

            AppliedModifications previousModifications;
            // previousModifications stays null when the model has no entry.
            ModifiedObjects.TryGetValue(modelObject, out previousModifications);

            try
            {
                // Inside this class, SkinDef in an expression means the static property holding
                // the Nemmandit skin, not the type. The property stays null until that skin is
                // built, and while it is null every applied skin takes this branch.
                if (self != SkinDef)
                {
                    if (previousModifications != null)
                    {
                        // The bone arrays are rebuilt and the dictionary entry is removed on the
                        // model that is being reskinned, whichever model got accessories last.
                        ClearSkinModifications(modelObject, previousModifications);
                    }
                    return;
                }
                

                // A model that already has an entry is left as it is when Nemmandit is applied
                // again, so accessories are never added twice to one model.
                if (previousModifications == null)
                {
                    AppliedModifications appliedModifications = new AppliedModifications();
                    // The entry is added before any accessory is applied. If applying throws
                    // partway, the model is still marked as modified, so a later Nemmandit apply
                    // skips it, and a later apply of another skin clears the copies that were
                    // recorded.
                    ModifiedObjects.Add(modelObject, appliedModifications);
                    ApplySkinModifications(modelObject, appliedModifications);
                    
                }

            }
            catch (Exception e)
            {
                // Errors are logged and swallowed. A failed accessory step therefore leaves in
                // place the skin that the original Apply already set.
                InstanceLogger.LogWarning("An error occured while adding accessories to a skin");
                InstanceLogger.LogError(e);
                return;
            }
        }

        private static void RemoveInvalidModelObjects()
        {
            // Unity's overloaded == reports destroyed objects as null. The keys are copied with
            // ToList first, because removing from a Dictionary while enumerating its Keys throws.
            foreach (GameObject obj in ModifiedObjects.Keys.Where(el => el == null).ToList())
            {
                ModifiedObjects.Remove(obj);
            }
        }
        
        /// <summary>
        /// Undoes everything recorded for one model, then drops its dictionary entry, so the next
        /// Nemmandit apply on this model starts fresh.
        /// </summary>
        private static void ClearSkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
            // Example: butt is applied first and inserts 4 bones at index 20. Breasts then compute
            // their slot on the longer list and insert 3 bones at index 8, which moves the butt
            // span to 24..27. Popping breasts first removes 8..10 and brings the butt span back to
            // 20..23, so its stored index is correct again.
            while (modifications.BaseModelModifications.Count != 0)
            {
                Modification mod = modifications.BaseModelModifications.Pop();
                clearModification(mod, modelObject, modifications);
            }

            // clearModification removes each copy from OtherModifications, including the
            // base-model copies already cleared above. This loop therefore keeps taking the first
            // element, and it ends because each call removes the element it was given.
            while (modifications.OtherModifications.Count != 0)
            {
                clearModification(modifications.OtherModifications[0], modelObject, modifications);
            }
            ModifiedObjects.Remove(modelObject);
        }

        private static void ApplySkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
            // A model without a CharacterModel gives null here. The baseRendererInfos resize in
            // ApplyModification then throws, and SkinDefApply catches it.
            CharacterModel characterModel = modelObject.GetComponent<CharacterModel>();
            // This records the model that accessories were put on most recently.
            LastModelObject = modelObject;
            // Every model gets its own copy of each Modification, so clearing one model touches
            // only the instances, bones and colliders that were added to it.
            foreach (Modification modification in ModificationList)
            {
                ApplyModification(modelObject, characterModel, modification.CopyForModel(), modifications);
            }
        }

        /// <summary>
        /// Instantiates one accessory copy on the model. It then either splices the copy's bones
        /// into the base renderers or moves its armature onto the parent bone, adds DynamicBone
        /// physics if configured, appends the copy's renderers to the CharacterModel and records
        /// the copy in modifications.
        /// </summary>
        private static void ApplyModification(GameObject modelObject, CharacterModel characterModel, Modification modification, AppliedModifications modifications)
        {
            string parentName = modification.parentname;
            // The parent bone is looked up by name under the model transform.
            Transform parent = modelObject.transform.FindChildInTree(parentName);
            GameObject Object;
            if (modification.affectsbasemodel)
            {
                // With instantiateInWorldSpace false, the prefab keeps its local position and
                // rotation relative to the parent bone.
                Object = Instantiate(modification.prefab, parent, false);
                Object.name = Object.name.RemoveCloneNaming();
                modification.instance = Object;
                modification.inst_armature = Object;
                // Only skinned renderers sitting directly under the model count as base renderers.
                // The first one's bone array is the shared source, so every base renderer is given
                // this same array afterwards. With no base renderers, index 0 throws.
                SkinnedMeshRenderer[] skinnedMeshRenderers = GetBaseSkinRenderers(modelObject);
                var boneList = skinnedMeshRenderers[0].bones.ToList();
                // The slot is just past the parent bone's existing subtree in the array, so the
                // new bones follow the bones already under that parent. See FindBoneIndex2 for a
                // worked trace.
                int boneIndex = FindBoneIndex2(parent, boneList);
                // Collects the instance's transforms depth-first, starting at the instance root
                // and skipping names that end in _end.
                Transform[] newBones = BoneArrayBuilder(modification.instance.transform);

                // After the insert, every bone that was at boneIndex or later sits newBones.Length
                // places further on. Mesh bone indices from boneIndex onward now refer to the
                // inserted or shifted transforms.
                boneList.InsertRange(boneIndex, newBones);
                modification.boneIndex = boneIndex;
                modification.boneCount = newBones.Length;
                foreach (var skinnedMeshRenderer in skinnedMeshRenderers)
                {
                    // Each renderer gets its own array built from the same list, so all base
                    // renderers stay in the same bone order.
                    skinnedMeshRenderer.bones = boneList.ToArray();
                }
                // Pushed so ClearSkinModifications removes this span before any span inserted
                // earlier.
                modifications.BaseModelModifications.Push(modification);
            }
            else
            {
                // The whole prefab is first placed under the model root. Only its armature is then
                // moved onto the parent bone, and the instance root stays under the model.
                Object = Instantiate(modification.prefab, modelObject.transform, false);
                Object.name = Object.name.RemoveCloneNaming();
                modification.instance = Object;
                // GetArmature returns null if no transform in the instance has armature in its
                // name. The SetParent call on the next line then throws.
                Transform armature = GetArmature(Object);
                // SetParent with worldPositionStays false keeps the armature's local values, which
                // become relative to the parent bone.
                armature.transform.SetParent(parent, false);
                modification.inst_armature = armature.gameObject;
            }
            modification.instance = Object;

            if (modification.dynamicBoneData != null)
            {
                // The DynamicBone component sits on the instance root. Its simulation root is
                // resolved below under inst_armature.
                DynamicBone dynBoner = modification.instance.AddComponent<DynamicBone>();
                modification.inst_dynamicBone = dynBoner;

                List<DynamicBoneCollider> arrDBCs = new List<DynamicBoneCollider>();
                foreach (var DBCData in modification.dynamicBoneData.m_Colliders)
                {
                    // Colliders are added to existing model bones named by the data, not to the
                    // accessory. This is why clearModification destroys them separately. Both
                    // templates built in AfterStart have empty collider lists.
                    Transform parentT = modelObject.transform.FindChildInTree(DBCData.m_parent_name);
                    DynamicBoneCollider DBC = parentT.gameObject.AddComponent<DynamicBoneCollider>();
                    DBC.m_Direction = DBCData.m_Direction;
                    DBC.m_Center = DBCData.m_Center;
                    DBC.m_Bound = DBCData.m_Bound;
                    DBC.m_Radius = DBCData.m_Radius;
                    DBC.m_Height = DBCData.m_Height;
                    arrDBCs.Add(DBC);
                }
                modification.inst_DB_colliders = arrDBCs;

                // The root name is resolved under inst_armature, so it must name a transform
                // inside the accessory.
                Transform TransformRoot = modification.inst_armature.transform.FindChildInTree(modification.dynamicBoneData.m_Root);
                dynBoner.m_Root = TransformRoot;
                dynBoner.m_Damping = modification.dynamicBoneData.m_Damping;
                dynBoner.m_DampingDistrib = modification.dynamicBoneData.m_DampingDistrib;
                dynBoner.m_Elasticity = modification.dynamicBoneData.m_Elasticity;
                dynBoner.m_ElasticityDistrib = modification.dynamicBoneData.m_ElasticityDistrib;
                dynBoner.m_Stiffness = modification.dynamicBoneData.m_Stiffness;
                dynBoner.m_StiffnessDistrib = modification.dynamicBoneData.m_StiffnessDistrib;
                dynBoner.m_Inert = modification.dynamicBoneData.m_Inert;
                dynBoner.m_InertDistrib = modification.dynamicBoneData.m_InertDistrib;
                dynBoner.m_Radius = modification.dynamicBoneData.m_Radius;
                dynBoner.m_RadiusDistrib = modification.dynamicBoneData.m_RadiusDistrib;
                dynBoner.m_EndLength = modification.dynamicBoneData.m_EndLength;
                dynBoner.m_EndOffset = modification.dynamicBoneData.m_EndOffset;
                dynBoner.m_Gravity = modification.dynamicBoneData.m_Gravity;
                dynBoner.m_Force = modification.dynamicBoneData.m_Force;
                // The DynamicBone is given the same list that is stored on the copy, so clearing
                // can destroy each collider it uses.
                dynBoner.m_Colliders = arrDBCs;
                dynBoner.m_Exclusions = new List<Transform>();

                // Exclusions are looked up under the resolved root rather than the whole model.
                // Names that cannot be found are skipped after a log line, and the rest are still
                // added.
                foreach(string exclusion in modification.dynamicBoneData.m_Exclusions)
                {
                    Transform exclusionTransform = TransformRoot.FindChildInTree(exclusion);
                    if (exclusionTransform != null)
                        dynBoner.m_Exclusions.Add(exclusionTransform);
                    else
                        Debug.Log("Tried to exclude a transform that could not be found");
                }
                dynBoner.m_FreezeAxis = modification.dynamicBoneData.m_FreezeAxis;
            }

            // includeInactive true, so inactive accessory renderers are registered as well.
            SkinnedMeshRenderer[] allSMesh = Object.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            // Example: 10 existing entries and 2 accessory renderers give a length of 12. With no
            // renderers the length stays the same.
            Array.Resize(ref characterModel.baseRendererInfos, characterModel.baseRendererInfos.Length + allSMesh.Length);

            if (allSMesh.Length > 0)
            {
                // index starts at the renderer count and counts down. For 2 renderers and a new
                // length of 12, the first pass writes slot 10 with allSMesh[0] and the second
                // writes slot 11 with allSMesh[1]. The new entries are therefore appended in the
                // order GetComponentsInChildren returned them, and smesh is the same element on
                // each pass.
                int index = allSMesh.Length;
                foreach(var smesh in allSMesh)
                {
                    characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - index] = new CharacterModel.RendererInfo() 
                    { 
                        renderer = allSMesh[allSMesh.Length - index], 
                        ignoreOverlays = false , 
                        defaultShadowCastingMode = ShadowCastingMode.On, 
                        defaultMaterial = smesh.sharedMaterial 
                    };

                    index--;
                }
            }
            // Every copy is recorded here, whether base or not, and ClearSkinModifications relies
            // on this to find them all.
            modifications.OtherModifications.Add(modification);

        }

        /// <summary>
        /// Reverses ApplyModification for one copy: it destroys the copy's colliders, removes its
        /// bone span from the base renderers, destroys its DynamicBone and objects, and drops it
        /// from OtherModifications.
        /// </summary>
        static void clearModification(Modification modification, GameObject modelObject, AppliedModifications modifications)
        {
            if (modification.inst_DB_colliders != null)
            {
                foreach (DynamicBoneCollider diC in modification.inst_DB_colliders)
                {
                    // Unity's Destroy takes effect after the current frame, so these components
                    // still exist until this call and the frame are over.
                    Destroy(diC);
                }
            }
            
            if (modification.affectsbasemodel)
            {
                SkinnedMeshRenderer[] skinnedMeshRenderers = GetBaseSkinRenderers(modelObject);
                // The span is removed from the renderers' current bone array. This is only correct
                // if no later span still sits before this one, which the popping order in
                // ClearSkinModifications ensures. RemoveRange throws if boneIndex plus boneCount
                // runs past the array.
                var boneList = skinnedMeshRenderers[0].bones.ToList();
                boneList.RemoveRange(modification.boneIndex, modification.boneCount);
                foreach (var skinnedMeshRenderer in skinnedMeshRenderers)
                {
                    skinnedMeshRenderer.bones = boneList.ToArray();
                }
            }
            // The armature is destroyed separately. For non-base accessories it was moved out from
            // under the instance, so destroying the instance alone would leave it on the parent
            // bone.
            Destroy(modification.inst_dynamicBone);
            Destroy(modification.inst_armature);
            Destroy(modification.instance);
            // List Remove finds the exact copy by reference. A false result is only logged, and
            // the model entry is still dropped by the caller.
            if (!modifications.OtherModifications.Remove(modification)) InstanceLogger.LogError("Skin Modification was not removed");
        }

        /// <summary>
        /// A recursive search for the slot that follows a bone's subtree. Nothing calls it;
        /// ApplyModification uses FindBoneIndex2.
        /// </summary>
        static int FindBoneIndex(Transform targetBone, List<Transform> BoneList)
        {
            // A parent whose name contains Armature means every bone up to here was a last child,
            // so the slot is the end of the list.
            if (targetBone.parent.name.Contains("Armature"))
            {
                return BoneList.Count;
            }
            else
            {
                Transform parentOfTB = targetBone.parent;
                int targetBoneSiblingIndex = targetBone.GetSiblingIndex();
                int parentChildCount = parentOfTB.childCount;
                // A last sibling has no next bone at this level, so the search climbs to the
                // parent and tries the parent's next sibling.
                if (targetBoneSiblingIndex == parentChildCount - 1)
                {
                    return FindBoneIndex(targetBone.parent, BoneList);
                }
                else
                {
                    // Otherwise the slot is wherever the next sibling sits in the list.
                    Transform nextBone = targetBone.parent.GetChild(targetBoneSiblingIndex + 1);
                    int indexOf = BoneList.FindIndex(x => x == nextBone);
                    if (indexOf == -1)
                    {
                        FindBoneIndex(nextBone, BoneList);
                    }
                    return indexOf;
                }
                
            }
        }

        /// <summary>
        /// This walks the bone list in order, tracking whether each bone descends from targetBone.
        /// It returns the index of the first bone after targetBone that is neither the target nor
        /// one of its descendants, which is the slot just past the target's subtree. If none is
        /// found it returns Count, the end of the list. This assumes that in the list, parents
        /// come before their children.
        /// </summary>
        static int FindBoneIndex2(Transform targetBone, List<Transform> BoneList)
        {
            // Maps each visited bone to whether it lies under targetBone. A bone whose parent was
            // never mapped is left out, and so, in turn, are its descendants.
            var boneMap = new Dictionary<Transform, bool>();
            // Stands for not yet seen: until the target appears, i > targetIndex is false, so no
            // bone can end the search early.
            int targetIndex = 99999;
            // Example: the list is ROOT, base, pelvis, thigh, stomach, where base is under ROOT,
            // pelvis and stomach are under base, thigh is under pelvis, and the target is pelvis.
            // ROOT and base map to false. Pelvis sets targetIndex to 2 and maps to false. Thigh
            // maps to true. Stomach maps to false and 4 > 2, so the method returns 4, the slot
            // right after thigh.
            for (int i = 0; i < BoneList.Count; i++)
            {
                var bone = BoneList[i];
                // Bones named ROOT seed the map as outside the subtree without their parent being
                // checked, so their children can be classified.
                if (bone.name == "ROOT")
                {
                    boneMap.Add(bone, false);
                    continue;
                }
                // The target itself then goes through the parent checks and is mapped from its
                // parent. Since i equals targetIndex at that point, it cannot end the search.
                if (bone == targetBone)
                {
                    targetIndex = i;
                }
                var parent = bone.transform.parent;
                // Direct children of the target are inside the subtree.
                if (parent == targetBone)
                {
                    boneMap.Add(bone, true); continue;
                }
                // Dictionary.Add throws if the same bone appears twice in the list.
                bool mapContainsParent = boneMap.ContainsKey(parent);
                if (mapContainsParent)
                {
                    bool parentContains = boneMap[parent];
                    if (parentContains)
                        boneMap.Add(bone, true);
                    else
                    {
                        boneMap.Add(bone, false);
                        // The first bone outside the subtree that comes after the target is the
                        // slot. Bones outside the subtree that come before the target are only
                        // mapped.
                        if (i > targetIndex)
                            return i;
                    }
                        
                }
                else
                {
                    continue;
                }
            }
            // Reached when nothing outside the subtree follows the target, or when the target is
            // never found in the list.
            return BoneList.Count;
        }

        /// <summary>
        /// Gathers the skinned renderers whose direct parent is the model, including inactive ones.
        /// Renderers nested deeper, such as those of accessories parented under bones, are left
        /// out.
        /// </summary>
        static SkinnedMeshRenderer[] GetBaseSkinRenderers(GameObject modelObject)
        {
            SkinnedMeshRenderer[] allSkinnedRenderers = modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            List<SkinnedMeshRenderer> BaseSkinnedRenderers = new List<SkinnedMeshRenderer>();
            foreach (var item in allSkinnedRenderers)
            {
                if (item.transform.parent == modelObject.transform)
                {
                    BaseSkinnedRenderers.Add(item);
                }
            }
            return BaseSkinnedRenderers.ToArray();
        }
        /// <summary>
        /// Builds the bone array for a new accessory in pre-order: each transform before its
        /// children, and siblings in child order. A transform named with an _end suffix is skipped
        /// but its children are still visited, so a chain A &gt; B &gt; B_end gives [A, B].
        /// </summary>
        static Transform[] BoneArrayBuilder(Transform NewBoneRoot)
        {
            var list = new List<Transform>();
            BoneArrayBuilderHelper(NewBoneRoot, list);
            return list.ToArray();
        }
        static void BoneArrayBuilderHelper(Transform parent, List<Transform> list)
        {
            if (!parent.name.EndsWith("_end"))
                list.Add(parent);

            for (int i = 0; i < parent.childCount; i++)
            {
                BoneArrayBuilderHelper(parent.GetChild(i), list);
            }
        }

        /// <summary>
        /// Returns the first transform, depth-first from obj and checking obj itself first, whose
        /// name contains armature in any letter case. Returns null if none matches.
        /// </summary>
        static Transform GetArmature(GameObject obj)
        {
            return GetArmatureHelper(obj);
        }

        static Transform GetArmatureHelper(GameObject obj)
        {
            if (obj.name.ToLower().Contains("armature"))
            {
                return obj.transform;
            }
            else
            {
                for (int i = 0; i < obj.transform.childCount; i++)
                {
                    Transform t = GetArmatureHelper(obj.transform.GetChild(i).gameObject);
                    // Unity's bool conversion on a Transform is false for null, so the first match
                    // found in a child's subtree ends the search.
                    if (t) return t;
                }
                return null;
            }
        }


        /// <summary>
        /// Plain holder of DynamicBone settings. The root, collider parents and exclusions are kept
        /// as names so that one template can be resolved against each model copy by
        /// ApplyModification.
        /// </summary>
        private class DynamicBoneData
        {
            public string m_Root;
            public Single m_Damping;
            public AnimationCurve m_DampingDistrib;
            public Single m_Elasticity;
            public AnimationCurve m_ElasticityDistrib;
            public Single m_Stiffness;
            public AnimationCurve m_StiffnessDistrib;
            public Single m_Inert;
            public AnimationCurve m_InertDistrib;
            public Single m_Radius;
            public AnimationCurve m_RadiusDistrib;
            public Single m_EndLength;
            public Vector3 m_EndOffset;
            public Vector3 m_Gravity;
            public Vector3 m_Force;
            public List<DynamicBoneColliderData> m_Colliders;
            public List<string> m_Exclusions;
            public DynamicBone.FreezeAxis m_FreezeAxis;

            /// <summary>
            /// Stores each argument as given. The lists and curves are kept by reference, not
            /// copied.
            /// </summary>
            public DynamicBoneData(
            string root,
            Single damping,
            AnimationCurve damping_dist,
            Single elasticity,
            AnimationCurve elasticity_dist,
            Single stiffness,
            AnimationCurve stiffness_dist,
            Single inert,
            AnimationCurve inert_dist,
            Single radius,
            AnimationCurve radius_dist,
            Single end_length,
            Vector3 end_offset,
            Vector3 gravity,
            Vector3 force,
            List<DynamicBoneColliderData> colliders,
            List<string> exclusions,
            DynamicBone.FreezeAxis freeze_axis)
            {
                this.m_Root = root;
                this.m_Damping = damping;
                this.m_DampingDistrib = damping_dist;
                this.m_Elasticity = elasticity;
                this.m_ElasticityDistrib = elasticity_dist;
                this.m_Stiffness = stiffness;
                this.m_StiffnessDistrib = stiffness_dist;
                this.m_Inert = inert;
                this.m_InertDistrib = inert_dist;
                this.m_Radius = radius;
                this.m_RadiusDistrib = radius_dist;
                this.m_EndLength = end_length;
                this.m_EndOffset = end_offset;
                this.m_Gravity = gravity;
                this.m_Force = force;
                this.m_Colliders = colliders;
                this.m_Exclusions = exclusions;
                this.m_FreezeAxis = freeze_axis;
            }
        }

        /// <summary>
        /// Settings for one DynamicBoneCollider, plus the name of the model bone that receives it.
        /// </summary>
        private class DynamicBoneColliderData
        {
            public string m_parent_name;
            public DynamicBoneCollider.Direction m_Direction;
            public Vector3 m_Center;
            public DynamicBoneCollider.Bound m_Bound;
            public Single m_Radius;
            public Single m_Height;

            public DynamicBoneColliderData(
            string parent_name,
            DynamicBoneCollider.Direction direction,
            Vector3 Center,
            DynamicBoneCollider.Bound bound,
            Single radius,
            Single heaight)
            {
                this.m_parent_name = parent_name;
                this.m_Direction = direction;
                this.m_Center = Center;
                this.m_Bound = bound;
                this.m_Radius = radius;
                this.m_Height = heaight;
            }
        }

        /// <summary>
        /// Set in Start and again in BeforeStart. The static hook and builder methods reach the
        /// plugin's logger through it.
        /// </summary>
        internal static NemVivorsPlugin Instance { get; private set; }
        /// <summary>
        /// Null until Instance is set in Start.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Set only when the Nemmandit skin has been added to the catalog. Until then it is null,
        /// and SkinDefApply never adds accessories.
        /// </summary>
        public static SkinDef SkinDef { get; private set; }
        /// <summary>
        /// Set by ApplySkinModifications to the model that most recently got accessories.
        /// </summary>
        private static GameObject LastModelObject;


        /// <summary>
        /// Loaded once in Start and read by the Modification constructors, ReplaceShaders and every
        /// skin builder.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Keeps references to the bundle materials whose shader was replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// The order of the steps matters: Instance and the Apply hook come first, and the bundle
        /// must be loaded before ReplaceShaders and AfterStart read it.
        /// </summary>
        private void Start()
        {
            Instance = this;
            BeforeStart();
            // The manifest resource name is the assembly's default namespace joined to the
            // embedded file's name.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NemVivors.arselnemvivors"))
            {
                // The stream is disposed after loading, so everything is read from the loaded
                // AssetBundle from here on.
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            // Skin building is deferred until the body catalog exists, because every builder looks
            // up body prefabs and writes BodyCatalog.skins.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // A HookGen detour on Language.LoadStrings, so the skin name tokens are added whenever
            // the game loads strings.
            HookEndpointManager.Add(typeof(RoR2.Language).GetMethod("LoadStrings"), (Action<Action<RoR2.Language>, RoR2.Language>)LanguageLoadStrings);
            ReplaceShaders();
            AfterStart();
        }

        private void BeforeStart()
        {
            Instance = this;
            // Detours SkinDef.Apply to SkinDefApply. The Hook object is not stored, so nothing in
            // this class can undo it later.
            new Hook(typeof(SkinDef).GetMethod("Apply"), (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)SkinDefApply).Apply();
        }

        /// <summary>
        /// Builds the two accessory templates for Bandit2Body, which attach to the chest and pelvis
        /// bones and splice into the base model's bones. It gives each template its DynamicBone
        /// settings and then lists them.
        /// </summary>
        private void AfterStart()
        {
            ModificationBreasts = new Modification("breastRoot.prefab", "chest", "Bandit2Body", true, assetBundle);
            ModificationButt = new Modification("buttRoot.prefab", "pelvis", "Bandit2Body", true, assetBundle);

            //Nemmandit
            {
                var modification = ModificationButt;
                string root = "buttRoot";
                // Both templates share damping, elasticity, gravity and zero radius and end
                // length, with every distribution curve null. They differ only in stiffness and
                // inert.
                float damping = 0.139f;
                AnimationCurve damping_dist = null;

                float elasticity = 0.05f;
                AnimationCurve elasticity_dist = null;

                float stiffness = 0.747f;
                AnimationCurve stiffness_dist = null;

                float inert = 0.549f;
                AnimationCurve inert_dist = null;

                float radius = 0.0f;
                AnimationCurve radius_dist = null;

                float end_length = 0.0f;
                Vector3 end_offset = new Vector3(0, 0, 0);

                Vector3 gravity = new Vector3(0, -0.01f, 0);
                Vector3 force = new Vector3(0, 0f, 0);

                // No colliders, so applying this template adds no DynamicBoneCollider to the
                // model.
                List<DynamicBoneColliderData> colliders = new List<DynamicBoneColliderData>();

                List<string> exclusions = new List<string>();
                // The exclusion names the root itself, and it is looked up under that same root.
                exclusions.Add("buttRoot");

                modification.dynamicBoneData = new DynamicBoneData(root, damping, damping_dist, elasticity, elasticity_dist, stiffness, stiffness_dist, inert, inert_dist, radius, radius_dist, end_length, end_offset, gravity, force, colliders, exclusions, DynamicBone.FreezeAxis.None);
            }

            //Nemmandit - Breasts
            {
                var modification = ModificationBreasts;
                string root = "breastRoot";
                float damping = 0.139f;
                AnimationCurve damping_dist = null;

                float elasticity = 0.05f;
                AnimationCurve elasticity_dist = null;

                float stiffness = 0.888f;
                AnimationCurve stiffness_dist = null;

                float inert = 0.623f;
                AnimationCurve inert_dist = null;

                float radius = 0.0f;
                AnimationCurve radius_dist = null;

                float end_length = 0.0f;
                Vector3 end_offset = new Vector3(0, 0, 0);

                Vector3 gravity = new Vector3(0, -0.01f, 0);
                Vector3 force = new Vector3(0, 0f, 0);

                List<DynamicBoneColliderData> colliders = new List<DynamicBoneColliderData>();

                List<string> exclusions = new List<string>();
                exclusions.Add("breastRoot");

                modification.dynamicBoneData = new DynamicBoneData(root, damping, damping_dist, elasticity, elasticity_dist, stiffness, stiffness_dist, inert, inert_dist, radius, radius_dist, end_length, end_offset, gravity, force, colliders, exclusions, DynamicBone.FreezeAxis.None);
            }


                // List order is application order: the butt bones are inserted first and removed
                // last.
                ModificationList.Add(ModificationButt);
                ModificationList.Add(ModificationBreasts);
        }

        /// <summary>
        /// Each material that the skin builders load from the bundle is listed here, so all of them
        /// render with the game's HGStandard shader.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGStandard.shader",
                 "Assets/Resources/matassmando.mat", // Assmando
                 "Assets/Resources/multgreenmat.mat", // NemT
                 "Assets/Resources/LoaderbOdyMat.mat", "Assets/Resources/LoadermechMat.mat", // NemDer
                 "Assets/Resources/engimat.mat", // NemGi
                 "Assets/Resources/matbody.mat", "Assets/Resources/mat4head.mat", "Assets/Resources/railgun.mat", // NemGunner
                 "Assets/Resources/matIceTificer.mat", "Assets/Resources/matcloak.mat", // NemTificer
                 "Assets/huntress/Texture2D/mathuntress.mat", "Assets/huntress/Texture2D/matbow.mat", // NemTress
                 "Assets/bandit/Texture2D/matbody.mat", "Assets/bandit/Texture2D/matjacket.mat", "Assets/bandit/Texture2D/shotgunmat.mat", // NemMandit
                 "Assets/captain/Texture2D/matcaptain.mat", "Assets/captain/Texture2D/matarmor.mat", "Assets/captain/Texture2D/matjacket.mat", "Assets/captain/Texture2D/matshotgunrobot.mat"
        
            );
        }

        /// <summary>
        /// The shader is loaded once through Addressables and assigned to every listed bundle
        /// material.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the load finishes, so the shader is ready before the
            // loop.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                // A path missing from the bundle gives null here, and this assignment throws out
                // of Start.
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Runs the game's LoadStrings first and then sets the skin name tokens. Each token must
        /// match a nameToken set by a skin builder exactly, or that skin shows the raw token.
        /// </summary>
        private static void LanguageLoadStrings(Action<RoR2.Language> orig, RoR2.Language self)
        {
            orig(self);

            self.SetStringByToken("BELTATEC_SKIN_ASSMANDO_NAME", "Nemmando");
            self.SetStringByToken("BELTATEC_SKIN_MASSTERY_NAME", "Nemmando2.0");
            self.SetStringByToken("BELTATEC_SKIN_NEM-T_NAME", "Nem-T");
            self.SetStringByToken("BELTATEC_SKIN_NEMDER_NAME", "Nemder");
            self.SetStringByToken("BELTATEC_SKIN_NEMGI_NAME", "Nemgi");
            self.SetStringByToken("BELTATEC_SKIN_NEMGUNNER_NAME", "Nemgunner");
            self.SetStringByToken("BELTATEC_SKIN_NEMTIFICER_NAME", "Nemtificer");
            self.SetStringByToken("BELTATEC_SKIN_NEMTRESS_NAME", "Nemtress");
            self.SetStringByToken("BELTATEC_SKIN_NEMMANDIT_NAME", "Nemmandit");
            self.SetStringByToken("BELTATEC_SKIN_NEMCAP_NAME", "Nemesis Captain");
        }

        /// <summary>
        /// Empty body that never calls orig. While it is hooked onto SkinDef.Awake, the original
        /// Awake is skipped.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }


        /// <summary>
        /// Builds all the skins with SkinDef.Awake suppressed, so Awake's body does not run on the
        /// SkinDefs created in between.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // Awake is a private instance method, so it is found by reflection with NonPublic and
            // Instance flags.
            var skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // Each builder catches its own exceptions, so one skin failing does not skip the
            // others or the Remove below.
            AddCommandoBodyAssmandoSkin();
            AddCommandoBodyMassterySkin();
            AddToolbotBodyNemTSkin();
            AddLoaderBodyNemderSkin();
            AddEngiBodyNemGiSkin();
            AddRailgunnerBodyNemGunnerSkin();
            AddMageBodyNemtificerSkin();
            AddHuntressBodyNemTressSkin();
            AddBandit2BodyNemmanditSkin();
            AddCaptainBodyNemCapSkin();

            // Removing with a delegate to the same method undoes the detour added above, so later
            // SkinDefs run Awake normally.
            HookEndpointManager.Remove(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Builds a Commando skin that uses the first existing skin as its base and replaces three
        /// renderers' meshes and materials. It then appends the skin to the body's skin controller
        /// and the catalog. The other builders follow the same steps.
        /// </summary>
        private static void AddCommandoBodyAssmandoSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "assmando";
            try
            {
                // A null prefab or missing component throws outside TryCatchThrow. The catch then
                // logs that exception's own message, and InnerException may be null.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                // includeInactive true. The fixed indexes below depend on the order of this array,
                // and an index past its end throws inside the Renderer Infos step.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                // Created while the Awake hook is in place, so the original Awake does not run on
                // it.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                // Each field is set through TryCatchThrow so that a failure's message is the
                // step's label. The outer catch logs that label and the real exception.
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_ASSMANDO_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    // The base skin is the controller's first skin, read before this skin is
                    // appended.
                    skin.baseSkins = new SkinDef[]
                    {
                          skinController.skins[0]
                    };
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    // Renderers 6, 3 and 0 all get matassmando with shadows off. These are the
                    // same indexes as the mesh replacements below.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matassmando.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[6]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matassmando.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[3]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matassmando.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    // Each replacement pairs with the renderer index used for the matching
                    // material above. A mesh missing from the bundle loads as null here.
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlCommandoDualies_0.asset"),
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlCommandoDualies_1.asset"),
                        renderer = renderers[3]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlCommandoDualies_1.asset"),
                        renderer = renderers[0]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                // Array.Resize allocates a new array and assigns it to the field, so the old
                // array, which the catalog may still reference, is not grown.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Points the catalog's entry for this body at the new array so the catalog lists
                // the appended skin too.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                // Logs the skin and body, then the failing step's label, then the underlying
                // exception.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }
        
        /// <summary>
        /// Same steps as the Assmando skin on the same renderers and material, but with no base
        /// skin and different meshes.
        /// </summary>
        private static void AddCommandoBodyMassterySkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "masstery";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_MASSTERY_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    // Empty base skins, so no other skin is listed as a base for this one.
                    skin.baseSkins = new SkinDef[0] ;
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matassmando.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[6]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matassmando.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[3]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matassmando.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        // Renderer 6 gets the SpecOps mesh, while renderers 3 and 0 share one
                        // mesh.
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlCommandoSpecOps.asset"),
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlCommandoDualies_2.asset"),
                        renderer = renderers[3]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlCommandoDualies_2.asset"),
                        renderer = renderers[0]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Toolbot skin that replaces the mesh and material of a single renderer.
        /// </summary>
        private static void AddToolbotBodyNemTSkin()
        {
            string bodyName = "ToolbotBody";
            string skinName = "Nem-T";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_NEM-T_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = new SkinDef[0];
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    // Only renderer 5 is changed. The other renderers get no entry in this skin.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/multgreenmat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[5]
                    }
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlToolbot_0.asset"),
                        renderer = renderers[5]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Loader skin with separate materials on renderers 2 and 0, as the inline notes mark.
        /// </summary>
        private static void AddLoaderBodyNemderSkin()
        {
            string bodyName = "LoaderBody";
            string skinName = "nemder";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_NEMDER_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = new SkinDef[0];
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    // Renderer indexes 2 and 0 must match the mesh replacements below.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/LoaderbOdyMat.mat"),  // body
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/LoadermechMat.mat"),    // Hands
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    },
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlLoader.asset"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlLoader_2.asset"),
                        renderer = renderers[0]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Engi skin that changes only renderer 4.
        /// </summary>
        private static void AddEngiBodyNemGiSkin()
        {
            string bodyName = "EngiBody";
            string skinName = "NemGi";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_NEMGI_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = new SkinDef[0];
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/engimat.mat"),  // body
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    },
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlEngi_0.asset"),
                        renderer = renderers[4]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Railgunner skin that sets materials and meshes on renderers 2, 3 and 4. It also lists
        /// renderer 0 with a null material and a null mesh.
        /// </summary>
        private static void AddRailgunnerBodyNemGunnerSkin()
        {
            string bodyName = "RailgunnerBody";
            string skinName = "NemGunner";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_NEMGUNNER_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = new SkinDef[0];
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matbody.mat"),      //body
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/mat4head.mat"),    //head
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[3]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/railgun.mat"),    //railgun
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = null,    //zero-G
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlRailGunner_0.asset"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlRailGunner_2.asset"),
                        renderer = renderers[3]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlRailGunner_3.asset"),
                        renderer = renderers[4]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[0]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Artificer skin that changes renderers 7 and 6 with the two materials and meshes.
        /// </summary>
        private static void AddMageBodyNemtificerSkin()
        {
            string bodyName = "MageBody";
            string skinName = "Nemtificer";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_NEMTIFICER_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = new SkinDef[0];
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matIceTificer.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[7]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matcloak.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[6]
                    },
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlMageAltCostume.asset"),
                        renderer = renderers[7]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Resources/mdlMageAltCostume_1.asset"),
                        renderer = renderers[6]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Huntress skin that changes renderers 10 and 1.
        /// </summary>
        private static void AddHuntressBodyNemTressSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "NemTress";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_NEMTRESS_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = new SkinDef[0];
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/huntress/Texture2D/mathuntress.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[10]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/huntress/Texture2D/matbow.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[1]
                    },
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        // Verbatim strings with backslashes as path separators. The bundle path
                        // must match exactly for LoadAsset to find the mesh.
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\AltHuntressMeshEyes.mesh"),
                        renderer = renderers[10]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\BowNewMesh.mesh"),
                        renderer = renderers[1]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Stores the Nemmandit skin so SkinDefApply can recognise it. The body prefab argument is
        /// not read.
        /// </summary>
        private static void Bandit2BodyNemmanditSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef = skinDef;
        }

        /// <summary>
        /// Bandit skin covering seven renderers. It is also the skin that SkinDefApply matches for
        /// the accessories.
        /// </summary>
        private static void AddBandit2BodyNemmanditSkin()
        {
            string bodyName = "Bandit2Body";
            string skinName = "Nemmandit";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_NEMMANDIT_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = new SkinDef[0];
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    // Seven entries, each pairing one renderer index with one of the mesh
                    // replacements below. Renderer 6 gets a null material, as its note marks.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo //body
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Texture2D/matbody.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    },
                    new CharacterModel.RendererInfo //body
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Texture2D/matbody.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo // jacket
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Texture2D/matjacket.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[3]
                    },
                    new CharacterModel.RendererInfo //hands
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Texture2D/matbody.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[1]
                    },
                    new CharacterModel.RendererInfo //none
                    {
                        defaultMaterial = null,
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[6]
                    },
                    new CharacterModel.RendererInfo //shotgun
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Texture2D/shotgunmat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[7]
                    },
                    new CharacterModel.RendererInfo //shotgun
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Texture2D/shotgunmat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    },
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\Bandit Misc.mesh"),
                        renderer = renderers[0]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\Body.mesh"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\Coat.mesh"),
                        renderer = renderers[3]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\Hands.mesh"),
                        renderer = renderers[1]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,    //none
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\RSH-12.mesh"),
                        renderer = renderers[7]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\Spas12.mesh"),
                        renderer = renderers[4]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
                // Runs only after the skin is in the catalog. If any earlier step throws, the
                // SkinDef property stays null and no model gets accessories.
                Bandit2BodyNemmanditSkinAdded(skin, bodyPrefab);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Captain skin covering seven renderers. The Gun and None entries have a null material and
        /// mesh, as their notes mark.
        /// </summary>
        private static void AddCaptainBodyNemCapSkin()
        {
            string bodyName = "CaptainBody";
            string skinName = "NemCap";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = null;
                });
                skin.name = skinName;
                skin.nameToken = "BELTATEC_SKIN_NEMCAP_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = new SkinDef[0];
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo //Main Body
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/captain/Texture2D/matcaptain.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    },
                    new CharacterModel.RendererInfo //Gun
                    {
                        defaultMaterial = null,
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[1]
                    },
                    new CharacterModel.RendererInfo //Armor
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/captain/Texture2D/matarmor.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo //Jacket
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/captain/Texture2D/matjacket.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[3]
                    },
                    new CharacterModel.RendererInfo //Robot Hand
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/captain/Texture2D/matshotgunrobot.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    },
                    new CharacterModel.RendererInfo //Mask
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/captain/Texture2D/matcaptain.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[5]
                    },
                    new CharacterModel.RendererInfo //None
                    {
                        defaultMaterial = null,
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[6]
                    },
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement //Main Body
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\Captain.mesh"),
                        renderer = renderers[0]
                    },
                    new SkinDef.MeshReplacement //Gun
                    {
                        mesh = null,
                        renderer = renderers[1]
                    },
                    new SkinDef.MeshReplacement //Armor
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\CaptainChestArmor.mesh"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement //Jacket
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\CaptainCoat.mesh"),
                        renderer = renderers[3]
                    },
                    new SkinDef.MeshReplacement //Robot Hand
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\CaptainGunArm.mesh"),
                        renderer = renderers[4]
                    },
                    new SkinDef.MeshReplacement //Mask
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\NemVivors\Meshes\CaptainHead.mesh"),
                        renderer = renderers[5]
                    },
                    new SkinDef.MeshReplacement //None
                    {
                        mesh = null,
                        renderer = renderers[6]
                    },
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Reassigned for the same reason as in the other builders, because Resize produced
                // a new array.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Runs action and rethrows any exception wrapped in a new Exception whose message is the
        /// label. The original becomes InnerException. A null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new Exception(message, ex);
            }
        }
    }
}
