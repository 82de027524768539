// The rules and error paths the jobs rest on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace NemVivors.Tests
{
    /// <summary>
    /// Shares the one game with JobTests, so these tests never run at the same time as those.
    /// </summary>
    [Collection("Game")]
    public class RuleTests
    {
        /// <summary>
        /// Taking the fixture makes sure the game is started before these tests run, though the
        /// instance itself is not kept.
        /// </summary>
        public RuleTests(Game game) { }

        // ROOT > (a > a1), b > b1, listed parents first.
        private static List<Transform> Tree(params string[] names)
        {
            // Each name gets a new GameObject; a repeated name would make ToDictionary throw.
            Dictionary<string, Transform> bones = names.ToDictionary(name => name, name => new GameObject(name).transform);
            foreach (string name in names.Where(name => name != "ROOT"))
            {
                // A one-letter name hangs from ROOT, a longer one from the bone named by its first
                // letter, so "a1" goes under "a".
                string parent = name.Length == 1 ? "ROOT" : name.Substring(0, 1);
                bones[name].SetParent(bones[parent], false);
            }
            // The list follows the argument order, so an index equals the argument's position.
            return names.Select(name => bones[name]).ToList();
        }

        [Fact]
        public void FindBoneIndex2GivesTheSlotPastTheSubtreeOrCountWhenNothingFollows()
        {
            // Indexes: ROOT 0, a 1, a1 2, b 3, b1 4.
            List<Transform> bones = Tree("ROOT", "a", "a1", "b", "b1");

            // a's subtree spans indexes 1 and 2, so the first slot past it is 3.
            Assert.Equal(3, Game.Call("FindBoneIndex2", bones[1], bones));
            // b's subtree runs to the end of the list, so the result is the count, 5.
            Assert.Equal(5, Game.Call("FindBoneIndex2", bones[3], bones));
        }

        [Fact]
        public void BoneArrayBuilderLeavesOutEndBonesButNotTheirChildren()
        {
            Transform root = new GameObject("root").transform;
            Transform end = new GameObject("tip_end").transform;
            Transform child = new GameObject("child").transform;
            Transform next = new GameObject("next").transform;
            end.SetParent(root, false);
            child.SetParent(end, false);
            next.SetParent(root, false);

            // tip_end is dropped but its child is kept, in the order root, child, next.
            Assert.Equal(new[] { root, child, next }, (Transform[])Game.Call("BoneArrayBuilder", root));
        }

        [Fact]
        public void ASkinWhoseBodyLacksARendererIsLeftOutWithAWarningAndTheOthersAreStillAdded()
        {
            // CommandoBody is built with one renderer instead of its listed rendererCount, so its
            // first skin cannot be matched to its renderers.
            GameObject[] bodies = Program.Survivors.Select(survivor => Program.BuildBody(survivor.bodyName, survivor.bodyName == "CommandoBody" ? 1 : survivor.rendererCount)).ToArray();
            GameObject[] registered = Program.Survivors.Select(survivor => BodyCatalog.FindBodyPrefab(survivor.bodyName)).ToArray();
            // The plug-in's public static SkinDef is saved so it can be put back once the init has
            // run again.
            PropertyInfo nemmandit = typeof(NemVivorsPlugin).GetProperty("SkinDef");
            SkinDef registeredNemmandit = (SkinDef)nemmandit.GetValue(null);
            string output;
            try
            {
                BodyCatalog.SetBodyPrefabs(bodies);
                // The init runs against the test bodies while its console log is captured.
                output = Game.ConsoleOutput(() => Game.Call("BodyCatalogInit"));
            }
            finally
            {
                // The finally block restores the catalog and the property even if init throws, so
                // later tests see the registered bodies.
                BodyCatalog.SetBodyPrefabs(registered);
                nemmandit.SetValue(null, registeredNemmandit);
            }

            Assert.Contains("Failed to add \"assmando\" skin to \"CommandoBody\"", output);
            Assert.Contains("Field causing issue: Renderer Infos", output);
            // The Commando model keeps only the one skin it already had.
            Assert.Single(bodies[0].GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins);
            Assert.All(bodies.Skip(1), body => Assert.True(body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins.Length > 1));
        }

        [Fact]
        public void ADestroyedModelsEntryIsDroppedOnTheNextApply()
        {
            GameObject model = Program.Model("Bandit2Body");
            SkinDef defaultSkin = model.GetComponent<ModelSkinController>().skins[0];
            defaultSkin.Apply(model);
            GameObject otherModel = Program.BuildBody("Bandit2Body", 8).GetComponent<ModelLocator>().modelTransform.gameObject;
            Game.FindSkin("Bandit2Body", "Nemmandit").Apply(otherModel);
            // The plug-in's private ModifiedObjects is read as a dictionary keyed by model.
            IDictionary modifiedObjects = (IDictionary)Game.Field("ModifiedObjects");
            Assert.True(modifiedObjects.Contains(otherModel));

            UnityEngine.Object.Destroy(otherModel);
            // Any Apply, here on an unrelated model, must remove the destroyed model's entry.
            defaultSkin.Apply(model);

            Assert.False(modifiedObjects.Contains(otherModel));
        }
    }
}
