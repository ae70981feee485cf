/*
 * These tests check plugin loading and round start. Options must be bound under English sections
 * and keys with their defaults, and no Probabilidad entry may remain. Sound clips and meshes must
 * load, and the enemy must be registered through LethalLib with a scan node. The listed methods
 * must carry Harmony patches owned by the plugin. Starting a round must add a single AngelDirector
 * and register its message handler.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using AngelColgante.Example;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace AngelColgante.Tests
{
    /// <summary>Load and Round start, and the rules they rest on.</summary>
    public class LoadTests
    {
        [Fact]
        public void LoadBindsOptionsInEnglishMovesOldDefaultsAndRegistersTheEnemy()
        {
            TestRound.Load();
            // Load writes the config file; it must hold the English sections with Chance 0.2 and
            // SilenceWhileLifted true as defaults.
            string cfg = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            Assert.Contains("[Spawning]", cfg);
            Assert.Contains("Chance = 0.2", cfg);
            Assert.Contains("[Sound]", cfg);
            Assert.Contains("SilenceWhileLifted = true", cfg);
            Assert.DoesNotContain("Probabilidad", cfg);
            Assert.Equal(120, TestRound.LoadedMaxThreads);
            Assert.Equal(7.5f, TestRound.LoadedSize);

            // Exactly one clip of each kind is expected, and the lift clip is about one second
            // long.
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { Plugin.BellClips, Plugin.NeutralClips, Plugin.AggressiveClips, Plugin.LiftClips }.Select(l => l.Count));
            Assert.InRange(Plugin.LiftClips[0].length, 0.9f, 1.1f);
            Assert.Equal(5, AngelAssets.Parts.Count);
            Assert.Equal(3, AngelAssets.CrossMesh.triangles.Length);
            Assert.Equal(256, AngelAssets.TorusMesh.vertices.Length);

            Enemies.SpawnableEnemy entry = Assert.Single(Enemies.spawnableEnemies);
            Assert.Same(AngelEnemy.Type, entry.enemy);
            Assert.Equal("Hanging Angel", entry.terminalNode.creatureName);
            Assert.Same(AngelEnemy.Prefab, entry.enemy.enemyPrefab);
            Assert.NotNull(AngelEnemy.Prefab.GetComponentInChildren<ScanNodeProperties>());

            // Each method listed here must name the plugin's GUID among the owners of its Harmony
            // patches.
            MethodBase[] patched =
            {
                AccessTools.Method(typeof(StartOfRound), "Start"), AccessTools.Method(typeof(Shovel), nameof(Shovel.HitShovel)),
                AccessTools.Method(typeof(KnifeItem), nameof(KnifeItem.HitKnife)),
                AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer)),
            };
            Assert.All(patched, m => Assert.Contains(MyPluginInfo.PLUGIN_GUID, Harmony.GetPatchInfo(m).Owners));
        }

        [Fact]
        public void RoundStartAddsOneDirectorAndRegistersTheMessage()
        {
            Game game = TestRound.Start();
            Assert.NotNull(AngelDirector.Instance);
            Assert.True(NetworkManager.Singleton.CustomMessagingManager.HasHandler("AngelColgante.Msg"));

            // Running StartOfRound.Start a second time through reflection must still leave only
            // one director.
            AccessTools.Method(typeof(StartOfRound), "Start").Invoke(game.Round, null);
            Assert.Single(game.Round.gameObject.GetComponents<AngelDirector>());
        }

        [Fact]
        public void LocalizerMapsKnownNamesAndKeepsUnknownOnes()
        {
            ConfigFile file = new ConfigFile(Path.Combine(Path.GetTempPath(), "angel-localizer-test.cfg"), false);
            // A known section and key pair (Hilos / Maximo) is mapped to Threads / MaxThreads,
            // while an unknown pair is kept as given. The last argument becomes the entry's
            // description.
            ConfigEntry<int> known = Localizer.Bind(file, "Hilos", "Maximo", 1, "es", "en");
            ConfigEntry<int> unknown = Localizer.Bind(file, "Otra", "ClaveNueva", 1, "es", "en");
            Assert.Equal(("Threads", "MaxThreads"), (known.Definition.Section, known.Definition.Key));
            Assert.Equal(("Otra", "ClaveNueva"), (unknown.Definition.Section, unknown.Definition.Key));
            Assert.Equal("en", known.Description);
        }

        [Fact]
        public void ModelFileWithAWrongHeaderGivesNoMesh()
        {
            TestRound.Load();
            // A file with a different four-byte header followed by eight zero bytes loads as null,
            // while Cruceta.tsm from the same folder gives a mesh.
            File.WriteAllBytes(Path.Combine(Plugin.Folder, "Malo.tsm"), new byte[] { (byte)'T', (byte)'S', (byte)'X', (byte)'1', 0, 0, 0, 0, 0, 0, 0, 0 });
            Assert.Null(TestRound.Call(typeof(AngelAssets), "LoadMesh", "Malo.tsm"));
            Assert.NotNull(TestRound.Call(typeof(AngelAssets), "LoadMesh", "Cruceta.tsm"));
        }
    }
}
