// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB), its dead body and causes
// of death. The stand-in's own rules, invented for it: gravity of 20 m/s² pulls a player who is
// above the ground; a fall faster than 25 m/s sets takingFallDamage; landing with it set costs 40
// health, or the life when faster than 32 m/s (fallValueUncapped is the fall speed, negative
// down). A player dies at no health and leaves a body with named rigidbody parts.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
}

public class DeadBodyInfo : MonoBehaviour
{
    /// <summary>Part names and where they sit on a standing body.</summary>
    internal static readonly (string Name, Vector3 At)[] PartLayout =
    {
        ("spine.001", new Vector3(0f, 0.9f, 0f)), ("spine.003", new Vector3(0f, 1.3f, 0f)),
        ("head", new Vector3(0f, 1.7f, 0f)), ("neck", new Vector3(0f, 1.55f, 0f)),
        ("arm.L", new Vector3(-0.3f, 1.3f, 0f)), ("arm.R", new Vector3(0.3f, 1.3f, 0f)),
        ("thigh.L", new Vector3(-0.15f, 0.6f, 0f)), ("thigh.R", new Vector3(0.15f, 0.6f, 0f)),
    };

    public Rigidbody[] bodyParts = new Rigidbody[0];
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public bool matchPositionExactly;
    public bool deactivated;
    public int playerObjectId;
    private float fallSpeed;

    /// <summary>Held by attachedLimb at attachedTo while both are set; otherwise it falls to the ground.</summary>
    private void LateUpdate()
    {
        if (attachedTo != null && attachedLimb != null)
        {
            transform.position += attachedTo.position - attachedLimb.position;
            fallSpeed = 0f;
            return;
        }
        float ground = GroundProbe.Below(transform.position);
        if (transform.position.y <= ground) return;
        fallSpeed += 20f * Time.deltaTime;
        Vector3 p = transform.position;
        p.y = Mathf.Max(ground, p.y - fallSpeed * Time.deltaTime);
        transform.position = p;
    }
}

/// <summary>The ground under a point: the highest hit of a ray down from half a metre above it.</summary>
internal static class GroundProbe
{
    internal static float Below(Vector3 at)
    {
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        return Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1000f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : at.y;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public const float Gravity = 20f;

        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public bool disableMoveInput;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public Vector3 externalForces;
        public bool isClimbingLadder;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Transform playerGlobalHead;
        public DeadBodyInfo deadBody;

        private void Awake()
        {
            thisController = gameObject.AddComponent<CharacterController>();
            GameObject camera = new GameObject("PlayerCamera");
            camera.transform.SetParent(transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            gameplayCamera = camera.AddComponent<Camera>();
            playerGlobalHead = new GameObject("PlayerHead").transform;
            playerGlobalHead.SetParent(transform, false);
            playerGlobalHead.localPosition = new Vector3(0f, 1.8f, 0f);
        }

        /// <summary>Gravity and fall damage (the rules at the top of this file).</summary>
        private void Update()
        {
            if (isPlayerDead || !isPlayerControlled) return;
            Vector3 p = transform.position;
            float ground = GroundProbe.Below(p);
            if (p.y > ground + 0.001f)
            {
                thisController.isGrounded = false;
                fallValueUncapped -= Gravity * Time.deltaTime;
                fallValue = Mathf.Max(fallValueUncapped, -38f);
                if (fallValueUncapped < -25f) takingFallDamage = true;
                p.y = Mathf.Max(ground, p.y + fallValueUncapped * Time.deltaTime);
                transform.position = p;
                if (p.y > ground + 0.001f) return;
            }
            if (!thisController.isGrounded && takingFallDamage)
            {
                DamagePlayer(fallValueUncapped < -32f ? 100 : 40, true, true, CauseOfDeath.Gravity, 0, true);
            }
            thisController.isGrounded = true;
            takingFallDamage = false;
            fallValue = 0f;
            fallValueUncapped = 0f;
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) KillPlayer(force, true, causeOfDeath);
        }

        /// <summary>Dies where it stands, leaving a body with its rigidbody parts.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            if (!spawnBody) return;
            GameObject body = new GameObject("PlayerBody" + playerClientId);
            body.transform.position = transform.position;
            deadBody = body.AddComponent<DeadBodyInfo>();
            deadBody.playerObjectId = (int)playerClientId;
            Rigidbody[] parts = new Rigidbody[DeadBodyInfo.PartLayout.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                GameObject part = new GameObject(DeadBodyInfo.PartLayout[i].Name);
                part.transform.SetParent(body.transform, false);
                part.transform.localPosition = DeadBodyInfo.PartLayout[i].At;
                parts[i] = part.AddComponent<Rigidbody>();
            }
            deadBody.bodyParts = parts;
        }

        /// <summary>Moves the player there; the mod patches it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
        }
    }
}
