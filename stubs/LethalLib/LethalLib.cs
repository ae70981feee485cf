// Stand-in for the LethalLib mod's enemy registration (LethalLib.Modules): network prefabs and
// the registered enemies, kept where the game stand-in reads them.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>An inactive object with a NetworkObject, registered as a network prefab.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            prefab.AddComponent<NetworkObject>();
            NetworkManager.RegisterPrefab(prefab);
            return prefab;
        }
    }

    public static class Levels
    {
        [System.Flags]
        public enum LevelTypes
        {
            None = 1,
            ExperimentationLevel = 4,
            AssuranceLevel = 8,
            VowLevel = 16,
            Vanilla = 1020,
            Modded = 1024,
            All = -1,
        }
    }

    public static class Enemies
    {
        public enum SpawnType
        {
            Default,
            Daytime,
            Outside,
        }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public SpawnType spawnType;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType,
            TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            // Only records the entry; LethalLib itself also adds registered enemies to the chosen
            // levels' spawn lists as the game loads them.
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, rarity = rarity, spawnLevels = levelFlags, spawnType = spawnType,
                terminalNode = infoNode, infoKeyword = infoKeyword,
            });
        }
    }
}
