// The game, started once for the whole test run as example/ starts it: the plug-in's hooks and static
// lists are process-wide, as in the game. Every test class shares it through the "Game" collection,
// so no two tests run at once.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using NemVivors;
using RoR2;
using UnityEngine;
using Xunit;

namespace NemVivors.Tests
{
    public class Game
    {
        public Language Language { get; } = Program.StartGame();

        // The ten skins: body, skin name, display name.
        public static readonly (string body, string skin, string displayName)[] Skins =
        {
            ("CommandoBody", "assmando", "Nemmando"), ("CommandoBody", "masstery", "Nemmando2.0"),
            ("ToolbotBody", "Nem-T", "Nem-T"), ("LoaderBody", "nemder", "Nemder"), ("EngiBody", "NemGi", "Nemgi"),
            ("RailgunnerBody", "NemGunner", "Nemgunner"), ("MageBody", "Nemtificer", "Nemtificer"),
            ("HuntressBody", "NemTress", "Nemtress"), ("Bandit2Body", "Nemmandit", "Nemmandit"),
            ("CaptainBody", "NemCap", "Nemesis Captain"),
        };

        public static SkinDef FindSkin(string body, string skin) =>
            Program.Model(body).GetComponent<ModelSkinController>().skins.Single(skinDef => skinDef.name == skin);

        // A private static member of the plug-in.
        public static object Call(string method, params object[] arguments) =>
            typeof(NemVivorsPlugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

        public static object Field(string field) =>
            typeof(NemVivorsPlugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // What the action wrote to the console, where the plug-in's logger writes.
        public static string ConsoleOutput(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static string[] BoneNames(SkinnedMeshRenderer renderer) => renderer.bones.Select(bone => bone.name).ToArray();
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<Game> { }
}
