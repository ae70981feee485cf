using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AngelColgante.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AngelColgante.Tests
{
    /// <summary>
    /// Loads the mod once per run through the loader, over a config file left by an older version
    /// (MaxThreads 45, Size 6), and starts rounds played as the example plays them.
    /// </summary>
    internal static class TestRound
    {
        /// <summary>MaxThreads and Size as the mod read them at load.</summary>
        internal static readonly int LoadedMaxThreads;
        internal static readonly float LoadedSize;

        static TestRound()
        {
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, MyPluginInfo.PLUGIN_GUID + ".cfg"), "[Threads]\nMaxThreads = 45\n\n[Looks]\nSize = 6\n");
            Game.LoadMod();
            LoadedMaxThreads = Plugin.ThreadMax.Value;
            LoadedSize = Plugin.Size.Value;
        }

        internal static void Load()
        {
        }

        /// <summary>A new round with the mod's options at their defaults (TestMode on), then the commands.</summary>
        internal static Game Start(params string[] commands)
        {
            Game game = Start(NetworkManager.ServerClientId);
            Plugin.TestMode.Value = true;
            game.Play(commands);
            return game;
        }

        /// <summary>A new round, on the host or on the client with that id, with the options at their defaults.</summary>
        internal static Game Start(ulong client)
        {
            foreach (var pair in Plugin.Instance.Config)
            {
                pair.Value.BoxedValue = pair.Value.DefaultValue;
            }
            UnityEngine.Random.InitState(7);
            return new Game(TextWriter.Null, client);
        }

        internal static void Play(this Game game, params string[] commands)
        {
            foreach (string command in commands) Assert.True(game.Run(command), command);
        }

        /// <summary>Runs frames until the condition holds, failing after the given seconds.</summary>
        internal static void Until(Func<bool> condition, float seconds = 120f)
        {
            for (float t = 0f; !condition(); t += Game.Step)
            {
                Assert.True(t < seconds, "timed out");
                EngineLoop.Step(Game.Step);
            }
        }

        internal static object Field(object target, string name) =>
            (target as Type ?? target.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .GetValue(target is Type ? null : target);

        internal static object Call(object target, string name, params object[] args) =>
            (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target is Type ? null : target, args);

        /// <summary>The server's marks: player and the time the mark ends.</summary>
        internal static Dictionary<int, float> ServerMarks() => (Dictionary<int, float>)Field(typeof(AngelDirector), "serverMarks");

        internal static GameObject[] Named(string name) => Game.Named(name).ToArray();

        internal static AngelEnemy Angel => AngelEnemy.All.Count > 0 ? AngelEnemy.All[0] : null;
    }
}
