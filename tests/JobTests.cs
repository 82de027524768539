// One test a job, through the plug-in as example/ loads it.
using System.Collections.Generic;
using System.Linq;
using Example;
using RoR2;
using RuneFoxMods;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace NemVivors.Tests
{
    /// <summary>
    /// Joining the shared "Game" collection means these tests run one at a time against the one
    /// started game, so a skin applied to a Program.Model model by one test is still on it in the
    /// next; the tests below apply a skin first when they need a known state.
    /// </summary>
    [Collection("Game")]
    public class JobTests
    {
        private readonly Game game;

        /// <summary>
        /// xUnit passes the single shared Game instance; it is kept only for its Language.
        /// </summary>
        public JobTests(Game game)
        {
            this.game = game;
        }

        [Fact]
        public void StartPutsTheGameShaderOnEveryListedMaterial()
        {
            // Loads the game's shader by its Addressables key and waits for it, so that each
            // listed material's shader can be compared with it by reference.
            Shader shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            List<Material> materials = (List<Material>)Game.Field("materialsWithRoRShader");

            // The plug-in's private list must hold exactly 19 materials before the shader check
            // below runs on each one.
            Assert.Equal(19, materials.Count);
            Assert.All(materials, material => Assert.Same(shader, material.shader));
        }

        [Fact]
        public void EachSkinIsAddedToItsBodyAndPutsItsMeshesAndMaterialsOnTheRenderersItNames()
        {
            // Covers all ten entries of Game.Skins; the display name is not needed here.
            foreach ((string body, string skinName, string _) in Game.Skins)
            {
                GameObject model = Program.Model(body);
                SkinDef skin = Game.FindSkin(body, skinName);
                // The skin must be in the catalog's skin list for its body, found by going from
                // body name to prefab to body index.
                Assert.Contains(skin, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab(body))]);

                skin.Apply(model);

                // Every renderer the skin names gets both its mesh and its material.
                Dictionary<Renderer, Mesh> meshes = skin.meshReplacements.ToDictionary(replacement => replacement.renderer, replacement => replacement.mesh);
                // ToDictionary throws on a repeated renderer, so a skin that names one renderer
                // twice fails here.
                Dictionary<Renderer, Material> materials = skin.rendererInfos.ToDictionary(info => info.renderer, info => info.defaultMaterial);
                // Because the two key sets must be equal, the loop over the mesh keys also covers
                // every material entry.
                Assert.True(meshes.Keys.ToHashSet().SetEquals(materials.Keys), $"{skinName} names other renderers for its meshes than for its materials");
                // The foreach casts each key to SkinnedMeshRenderer, so a key of any other
                // Renderer type throws.
                foreach (SkinnedMeshRenderer renderer in meshes.Keys)
                {
                    // Same compares references, so the renderer must hold the skin's own mesh and
                    // material objects.
                    Assert.Same(meshes[renderer], renderer.sharedMesh);
                    Assert.Same(materials[renderer], renderer.sharedMaterial);
                }
            }
        }

        [Fact]
        public void EachSkinTokenGivesItsDisplayName()
        {
            foreach ((string body, string skinName, string displayName) in Game.Skins)
            {
                // Each name token is resolved through the game's Language, for example NemCap's
                // token must give "Nemesis Captain".
                Assert.Equal(displayName, game.Language.GetLocalizedStringByToken(Game.FindSkin(body, skinName).nameToken));
            }
        }

        [Fact]
        public void NemmanditAddsItsJiggleBonesOnceRightAfterTheirParentBones()
        {
            GameObject model = Program.Model("Bandit2Body");
            SkinDef nemmandit = Game.FindSkin("Bandit2Body", "Nemmandit");
            nemmandit.Apply(model);
            // A second Apply shows whether the jiggle bones are added again; the asserts below
            // require them to appear only once.
            nemmandit.Apply(model);

            // Inactive children are included, so hidden renderers must share the bone list too.
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            List<Transform> bones = renderers[0].bones.ToList();
            // Every renderer must hold the first renderer's bones in the same order.
            Assert.All(renderers, renderer => Assert.Equal(bones, renderer.bones));
            foreach ((string root, string parent, float stiffness) in new[] { ("breastRoot", "chest", 0.888f), ("buttRoot", "pelvis", 0.747f) })
            {
                // Exactly one bone with the root's name, whatever number of Apply calls.
                Assert.Single(bones, bone => bone.name == root);
                int rootIndex = bones.FindIndex(bone => bone.name == root);
                // Finds the last bone under the parent that is not in the root's own subtree; with
                // chest, chestChild, breastRoot the result is 1, so breastRoot must sit at 2.
                int lastOfParentSubtree = bones.FindLastIndex(bone => IsInSubtree(bone, parent) && !IsInSubtree(bone, root));
                Assert.Equal(lastOfParentSubtree + 1, rootIndex);
                // The root must hang directly from the named parent bone.
                Assert.Equal(parent, bones[rootIndex].parent.name);

                // The DynamicBone lives on the root bone and is rooted at that same bone.
                DynamicBone dynamicBone = bones[rootIndex].GetComponent<DynamicBone>();
                Assert.Same(bones[rootIndex], dynamicBone.m_Root);
                Assert.Equal(stiffness, dynamicBone.m_Stiffness);
                Assert.Equal(0.139f, dynamicBone.m_Damping);
                Assert.Equal(-0.01f, dynamicBone.m_Gravity.y);
                // The root bone itself is its only exclusion.
                Assert.Equal(new[] { bones[rootIndex] }, dynamicBone.m_Exclusions);
            }
            // Two components in all, one per root, even after the repeated Apply.
            Assert.Equal(2, model.GetComponentsInChildren<DynamicBone>(true).Length);
        }

        [Fact]
        public void AnotherSkinRemovesTheJiggleBonesAndNemmanditAddsThemAgain()
        {
            GameObject model = Program.Model("Bandit2Body");
            // The first listed skin serves as the body's default skin.
            SkinDef defaultSkin = model.GetComponent<ModelSkinController>().skins[0];
            SkinDef nemmandit = Game.FindSkin("Bandit2Body", "Nemmandit");
            SkinnedMeshRenderer renderer = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            // Applying the default first sets a known baseline whatever earlier tests left on this
            // shared model.
            defaultSkin.Apply(model);
            string[] before = Game.BoneNames(renderer);

            nemmandit.Apply(model);
            // Nemmandit adds two bones, one per jiggle root.
            Assert.Equal(before.Length + 2, renderer.bones.Length);
            defaultSkin.Apply(model);

            // Switching back must restore the same bone names in the same order, not just the same
            // count.
            Assert.Equal(before, Game.BoneNames(renderer));
            Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
            nemmandit.Apply(model);
            Assert.Equal(before.Length + 2, renderer.bones.Length);
            Assert.Equal(2, model.GetComponentsInChildren<DynamicBone>(true).Length);

            // Two models in Nemmandit: switching the earlier one clears that one alone.
            GameObject otherModel = Program.BuildBody("Bandit2Body", 8).GetComponent<ModelLocator>().modelTransform.gameObject;
            // A second, separately built model in Nemmandit checks that the tracked state is kept
            // per model.
            nemmandit.Apply(otherModel);
            // Switching only the first model must leave the second model's bones and components in
            // place.
            defaultSkin.Apply(model);
            Assert.Equal(before, Game.BoneNames(renderer));
            Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
            Assert.Equal(before.Length + 2, otherModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones.Length);
            Assert.Equal(2, otherModel.GetComponentsInChildren<DynamicBone>(true).Length);
            // The extra model is destroyed so that it does not remain in the scene for later
            // tests.
            UnityEngine.Object.Destroy(otherModel);
        }

        /// <summary>
        /// True when the bone or any ancestor has the given name, walking parents up to null; a1 is
        /// in a's subtree, b1 is not.
        /// </summary>
        private static bool IsInSubtree(Transform bone, string rootName)
        {
            for (Transform transform = bone; transform != null; transform = transform.parent)
            {
                if (transform.name == rootName) return true;
            }
            return false;
        }
    }
}
