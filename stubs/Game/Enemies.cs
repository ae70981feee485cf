// Stand-in for the game's enemy types (global namespace): the enemy base class, its type asset,
// scan node and bestiary entry hold what the mod sets. The base Start and Update do nothing.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyBehaviourState
{
    public string name;
}

public class MiscAnimation
{
    public string AnimationName;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel;
    public int MaxCount;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie;
    public bool canBeStunned;
    public bool canBeDestroyed;
    public bool destroyOnDeath;
    public bool canSeeThroughFog;
    public float stunTimeMultiplier;
    public float doorSpeedMultiplier;
    public float loudnessMultiplier;
    public float normalizedTimeInDayToLeave;
    public int spawnInGroupsOf;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public AudioClip[] audioClips;
    public MiscAnimation[] miscAnimations;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Transform eye;
    public int enemyHP;
    public float AIIntervalTime;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;

    /// <summary>
    /// Unlike the game's EnemyAI, whose Start prepares the enemy before its AI runs, here an
    /// override that calls base.Start or base.Update gets nothing done.
    /// </summary>
    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    public virtual void DoAIInterval()
    {
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public string creatureName;
    public bool clearPreviousText;
    public int maxCharactersToType;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
}
