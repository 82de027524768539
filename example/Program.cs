// The game's part, done here for the plug-in: builds the nine survivor bodies it looks up, registers
// them with the body catalog, loads the plug-in as the mod loader does, makes the catalog available
// and loads the language's strings. Then it applies skins as a player picking them would, and prints
// what the plug-in computed.
using System;
using System.Linq;
using NemVivors;
using RoR2;
using RuneFoxMods;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace Example
{
    /// <summary>
    /// Plays the game's side for the plug-in and prints what its skins change. StartGame registers
    /// the bodies that BuildBody makes, then loads the plug-in, opens the catalog and loads
    /// strings, in that order. Main reads the catalog's skin lists, then applies each skin after a
    /// body's first onto that body's model. It then takes Bandit2Body through Nemmandit, Nemmandit
    /// again and its first skin. Model finds a registered body's model through its ModelLocator,
    /// and every pass acts on these same model objects, so each pass sees what earlier Apply calls
    /// left.
    /// </summary>
    public static class Program
    {
        // Each body with the renderers its model needs: one past the highest renderer index the plug-in uses on it.
        public static readonly (string bodyName, int rendererCount)[] Survivors =
        {
            ("CommandoBody", 7), ("ToolbotBody", 6), ("LoaderBody", 3), ("EngiBody", 5), ("RailgunnerBody", 5),
            ("MageBody", 8), ("HuntressBody", 11), ("Bandit2Body", 8), ("CaptainBody", 7),
        };

        // Bandit2Body's skeleton, each bone with its parent, parents before children: the order in
        // which each of its base renderers lists them.
        private static readonly (string bone, string parent)[] Bandit2Skeleton =
        {
            ("ROOT", null), ("base", "ROOT"), ("stomach", "base"), ("chest", "stomach"), ("head", "chest"),
            ("upper_arm.l", "chest"), ("pelvis", "base"), ("thigh.l", "pelvis"), ("calf.l", "thigh.l"),
            ("thigh.r", "pelvis"), ("IKLegTarget.l", "ROOT"),
        };

        // Registers the bodies, loads the plug-in, makes the catalog available and loads the strings.
        public static Language StartGame()
        {
            // Bodies are registered before the plug-in is added, so it can find them while it
            // loads; SetBodyPrefabs also takes each body's ModelSkinController skins array as the
            // catalog's list at that body's index.
            BodyCatalog.SetBodyPrefabs(Survivors.Select(survivor => BuildBody(survivor.bodyName, survivor.rendererCount)).ToArray());
            // AddComponent runs the plug-in's Awake and Start here, as the mod loader's manager
            // object would.
            new GameObject("BepInEx_Manager").AddComponent<NemVivorsPlugin>();
            // Runs once each callback queued with CallWhenAvailable so far; any callback queued
            // after this runs at once.
            BodyCatalog.availability.MakeAvailable();
            Language language = new Language();
            // Called only after the plug-in has loaded, so any detour it placed on LoadStrings
            // runs here.
            language.LoadStrings();
            return language;
        }

        // A body whose model has a CharacterModel, a ModelSkinController with one default skin, and
        // rendererCount SkinnedMeshRenderers as direct children. Bandit2Body's model also has a skeleton.
        public static GameObject BuildBody(string bodyName, int rendererCount)
        {
            // For example, "Bandit2Body" gives "Bandit2", so the model is "mdlBandit2" and the
            // mesh objects are "Bandit2Mesh0" onward.
            string survivor = bodyName.Replace("Body", "");
            GameObject body = new GameObject(bodyName);
            GameObject model = new GameObject("mdl" + survivor);
            model.transform.SetParent(body.transform, false);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            // Bodies other than Bandit2Body keep this empty array, so their renderers have no
            // bones.
            Transform[] bones = Array.Empty<Transform>();
            if (bodyName == "Bandit2Body")
            {
                GameObject armature = new GameObject(survivor + "Armature");
                armature.transform.SetParent(model.transform, false);
                bones = new Transform[Bandit2Skeleton.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i] = new GameObject(Bandit2Skeleton[i].bone).transform;
                    // Entries past i are still null, hence bone?.name; the lookup only finds
                    // parents listed earlier, so Bandit2Skeleton must keep parents before
                    // children, and ROOT hangs from the armature.
                    Transform parent = Bandit2Skeleton[i].parent == null ? armature.transform : bones.First(bone => bone?.name == Bandit2Skeleton[i].parent);
                    bones[i].SetParent(parent, false);
                }
            }

            CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[rendererCount];
            SkinDef.MeshReplacement[] meshReplacements = new SkinDef.MeshReplacement[rendererCount];
            for (int i = 0; i < rendererCount; i++)
            {
                GameObject meshObject = new GameObject($"{survivor}Mesh{i}");
                meshObject.transform.SetParent(model.transform, false);
                SkinnedMeshRenderer renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
                // All of this body's renderers share this one array object.
                renderer.bones = bones;
                // Addressables hands back one blank asset per key, named by the key, so each mesh
                // and material name shows its survivor and index; these materials have no shader.
                renderer.sharedMesh = Addressables.LoadAssetAsync<Mesh>($"RoR2/Base/{survivor}/mdl{survivor}_{i}.mesh").WaitForCompletion();
                renderer.sharedMaterial = Addressables.LoadAssetAsync<Material>($"RoR2/Base/{survivor}/mat{survivor}_{i}.mat").WaitForCompletion();
                rendererInfos[i] = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On };
                meshReplacements[i] = new SkinDef.MeshReplacement { renderer = renderer, mesh = renderer.sharedMesh };
            }
            // The model gets a copy, so later changes to its list leave the default skin's
            // rendererInfos as they are.
            model.AddComponent<CharacterModel>().baseRendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();

            SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = $"skin{survivor}Default";
            defaultSkin.nameToken = $"{survivor.ToUpperInvariant()}_DEFAULT_SKIN_NAME";
            defaultSkin.rootObject = model;
            defaultSkin.rendererInfos = rendererInfos;
            defaultSkin.meshReplacements = meshReplacements;
            // The default skin sits at index 0, which Main skips when applying added skins and
            // applies last on Bandit2Body.
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return body;
        }

        /// <summary>
        /// An unregistered name gives a null prefab and throws here.
        /// </summary>
        public static GameObject Model(string bodyName) => BodyCatalog.FindBodyPrefab(bodyName).GetComponent<ModelLocator>().modelTransform.gameObject;

        public static void Main()
        {
            Language language = StartGame();

            Console.WriteLine("== 1. Skins of each body in the catalog: name, token, display name");
            foreach ((string bodyName, int _) in Survivors)
            {
                // The catalog's list for the body, found by its index among the registered
                // prefabs; a token with no string prints as the token itself.
                foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab(bodyName))])
                {
                    Console.WriteLine($"{bodyName}: {skin.name}, {skin.nameToken}, \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
                }
            }

            Console.WriteLine();
            Console.WriteLine("== 2. Each added skin applied to its body's model: the renderers it names");
            foreach ((string bodyName, int _) in Survivors)
            {
                GameObject model = Model(bodyName);
                // Taken before any skin is applied. The armature holds no renderers, so each mesh
                // renderer's index here equals the i it was built with.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                foreach (SkinDef skin in model.GetComponent<ModelSkinController>().skins.Skip(1))
                {
                    skin.Apply(model);
                    Console.WriteLine($"{bodyName} in {skin.name}:");
                    // Every renderer the skin names in either list, each once, in the model's
                    // depth-first order.
                    foreach (int index in skin.rendererInfos.Select(info => info.renderer).Concat(skin.meshReplacements.Select(replacement => replacement.renderer))
                        .Select(renderer => Array.IndexOf(renderers, renderer)).Distinct().OrderBy(index => index))
                    {
                        SkinnedMeshRenderer renderer = (SkinnedMeshRenderer)renderers[index];
                        Console.WriteLine($"  renderer {index}: mesh {NameOf(renderer.sharedMesh)}, material {NameOf(renderer.sharedMaterial)}, shader {NameOf(renderer.sharedMaterial?.shader)}");
                    }
                }
            }

            Console.WriteLine();
            Console.WriteLine("== 3. Nemmandit's accessories on Bandit2Body");
            GameObject bandit = Model("Bandit2Body");
            SkinDef[] banditSkins = bandit.GetComponent<ModelSkinController>().skins;
            // Single throws unless exactly one skin has this name.
            SkinDef nemmandit = banditSkins.Single(skin => skin.name == "Nemmandit");
            nemmandit.Apply(bandit);
            PrintBones(bandit, "with Nemmandit");
            foreach (DynamicBone dynamicBone in bandit.GetComponentsInChildren<DynamicBone>(true))
            {
                Console.WriteLine($"  DynamicBone on {dynamicBone.name}: root {dynamicBone.m_Root.name}, damping {dynamicBone.m_Damping}, " +
                    $"elasticity {dynamicBone.m_Elasticity}, stiffness {dynamicBone.m_Stiffness}, inert {dynamicBone.m_Inert}, " +
                    $"gravity ({dynamicBone.m_Gravity.x}, {dynamicBone.m_Gravity.y}, {dynamicBone.m_Gravity.z}), " +
                    $"exclusions [{string.Join(", ", dynamicBone.m_Exclusions.Select(exclusion => exclusion.name))}]");
            }
            // A second Apply on the same model; the bone count of the first skinned renderer shows
            // what repeating it leaves.
            nemmandit.Apply(bandit);
            Console.WriteLine($"Nemmandit applied again: {bandit.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones.Length} bones");
            // The default skin from BuildBody, applied to show which bones and DynamicBones remain
            // after leaving Nemmandit.
            banditSkins[0].Apply(bandit);
            PrintBones(bandit, $"with {banditSkins[0].name}");
            Console.WriteLine($"  DynamicBones left: {bandit.GetComponentsInChildren<DynamicBone>(true).Length}");
        }

        private static void PrintBones(GameObject model, string title)
        {
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Console.WriteLine($"Bones of the {renderers.Length} base renderers {title}:");
            // Renderers whose bones have the same names in the same order fall into one group; as
            // BuildBody leaves them, all eight Bandit2 renderers share one eleven-name list and
            // print as a single line.
            foreach (var group in renderers.GroupBy(renderer => string.Join(", ", renderer.bones.Select(bone => bone.name))))
            {
                Console.WriteLine($"  {group.Count()} renderer(s): {group.Key}");
            }
        }

        /// <summary>
        /// Uses the overloaded ==, so a destroyed asset also prints as none.
        /// </summary>
        private static string NameOf(UnityEngine.Object asset) => asset == null ? "none" : asset.name;
    }
}
