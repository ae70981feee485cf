using System.IO;
using AngelColgante.Example;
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

        /// <summary>A new round with the mod's options at their defaults, then the commands.</summary>
        internal static Game Start(params string[] commands)
        {
            foreach (var pair in Plugin.Instance.Config)
            {
                pair.Value.BoxedValue = pair.Value.DefaultValue;
            }
            UnityEngine.Random.InitState(7);
            Game game = new Game(TextWriter.Null);
            foreach (string command in commands) Assert.True(game.Run(command), command);
            return game;
        }
    }
}
