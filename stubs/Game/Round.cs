// Stand-in for the game's round (global namespace): StartOfRound (phase, landing, level, ship,
// players, collider mask), TimeOfDay (the day's clock), SelectableLevel, RoundManager (outside
// nodes, enemy spawning, audible noises), GameNetworkManager, HUDManager and the player's input
// settings. Each sets its Instance in Awake.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public SelectableLevel currentLevel;
    public Transform elevatorTransform;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    /// <summary>Layers Default (0), Room (8) and Colliders (11).</summary>
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>The round's start; the mod patches it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        inShipPhase = true;
        shipHasLanded = false;
    }

    /// <summary>Lands on the level: the day's clock starts from 6 o'clock.</summary>
    public void Land(SelectableLevel level)
    {
        currentLevel = level;
        inShipPhase = false;
        shipHasLanded = true;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.SetHour(6f);
    }

    /// <summary>Takes off back to orbit; the moon's enemies go with the moon.</summary>
    public void ShipLeave()
    {
        shipHasLanded = false;
        inShipPhase = true;
        if (RoundManager.Instance == null) return;
        foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies) Destroy(enemy.gameObject);
        RoundManager.Instance.SpawnedEnemies.Clear();
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;

    /// <summary>Hours from 6 o'clock to midnight.</summary>
    public int numberOfHours = 18;
    /// <summary>Seconds of play per hour of the day (the stand-in's own pace).</summary>
    public float lengthOfHours = 60f;
    public float globalTime;
    public float normalizedTimeOfDay;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>The clock runs while the ship is landed.</summary>
    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !round.shipHasLanded || round.inShipPhase) return;
        globalTime += Time.deltaTime;
        normalizedTimeOfDay = Mathf.Clamp01(globalTime / (lengthOfHours * numberOfHours));
    }

    public void SetHour(float hour)
    {
        globalTime = Mathf.Max(0f, hour - 6f) * lengthOfHours;
        normalizedTimeOfDay = Mathf.Clamp01(globalTime / (lengthOfHours * numberOfHours));
    }
}

public class RoundManager : NetworkBehaviour
{
    public class AudibleNoise
    {
        public Vector3 Position;
        public float Range, Loudness, Time;
        public int TimesPlayedInSameSpot, Id;
        public bool InsideClosedShip;
    }

    public static RoundManager Instance;

    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    /// <summary>Every noise made, for whatever listens for them.</summary>
    public readonly List<AudibleNoise> Noises = new List<AudibleNoise>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Instantiates the enemy type's prefab at the position, activates it and spawns it with a new id.</summary>
    public GameObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject enemy = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        enemy.SetActive(true);
        enemy.GetComponent<NetworkObject>().Spawn(true);
        SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
        return enemy;
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        Noises.Add(new AudibleNoise
        {
            Position = noisePosition, Range = noiseRange, Loudness = noiseLoudness, TimesPlayedInSameSpot = timesPlayedInSameSpot,
            InsideClosedShip = noiseIsInsideClosedShip, Id = noiseID, Time = UnityEngine.Time.time,
        });
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public Image holdInteractionFillAmount;

    private void Awake()
    {
        Instance = this;
        holdInteractionFillAmount = gameObject.AddComponent<Image>();
        holdInteractionFillAmount.fillAmount = 0f;
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;

    public PlayerInput playerInput;

    /// <summary>The player's input with its Interact action.</summary>
    private void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<PlayerInput>();
        playerInput.actions.Add(new InputAction("Interact"));
    }
}
