/*
 * Builds a small round of the game around the mod and plays it from text commands, one per line.
 * The constructor loads the mod through the chainloader and starts a host or client
 * NetworkManager. It then builds the ground, a systems object, a ring of outside nodes, the round,
 * the players and two weapons, and runs one frame. Run splits a line and sends it to helpers that
 * move players, aim the local camera, press input or advance time through EngineLoop; most of them
 * end with a Step so the game reacts before the next command. One transport listener per process
 * passes every sent message to the newest Game's Count, which tallies the messages per receiving
 * client for Status to print. Status and the query helpers find the mod's objects by scanning the
 * scene for their names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AngelColgante.Example
{
    /// <summary>
    /// The host's part: loads the mod as the mod loader does, builds a round of the game (flat
    /// ground, the ship, a ring of outside nodes, the players) and plays it from commands.
    /// Player 0 is the host's own player; the others are remote clients.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Frame length in seconds passed to every EngineLoop call in this class.
        /// </summary>
        public const float Step = 0.02f;
        /// <summary>
        /// Radius in metres of the ring of outside AI nodes around the origin; with 12 nodes they
        /// sit 30 degrees apart, the first at (120, 0, 0).
        /// </summary>
        private const float NodeRing = 120f;

        /// <summary>
        /// Count uses this enum to turn the first byte of the mod's own messages into a readable
        /// name.
        /// </summary>
        private static readonly Type MessageTypes = Type.GetType("AngelColgante.AngelNet+MessageType, AngelColgante");
        /// <summary>
        /// The newest Game. The single transport handler forwards sends only to it, so an older
        /// Game stops counting once a new one is built.
        /// </summary>
        private static Game current;
        /// <summary>
        /// Keeps the static handler from being added again by each new Game, which would count
        /// every message once per Game built.
        /// </summary>
        private static bool listening;

        /// <summary>
        /// Set once by LoadMod and shared by every Game in the process.
        /// </summary>
        public static BaseUnityPlugin Mod { get; private set; }

        public readonly StartOfRound Round;
        public readonly TimeOfDay Clock;
        public readonly RoundManager Manager;
        public readonly NetworkManager Network;
        public readonly List<PlayerControllerB> Players = new List<PlayerControllerB>();
        public readonly Shovel Shovel;
        public readonly KnifeItem Knife;
        public SelectableLevel Level;

        /// <summary>Messages sent to each remote client, by type name.</summary>
        public readonly SortedDictionary<ulong, SortedDictionary<string, int>> Sent = new SortedDictionary<ulong, SortedDictionary<string, int>>();
        /// <summary>
        /// Roof object now placed over each player index, so a new roof, or roof off, first
        /// destroys the old one.
        /// </summary>
        private readonly Dictionary<int, GameObject> roofs = new Dictionary<int, GameObject>();
        /// <summary>
        /// Where Run echoes commands and Status prints.
        /// </summary>
        private readonly TextWriter output;

        /// <summary>Loads the mod once per process, through the loader, from the folder it was built to.</summary>
        public static BaseUnityPlugin LoadMod()
        {
            // Only the first call loads; later calls, and later Games, get the same plugin
            // instance.
            if (Mod == null) Mod = Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "AngelColgante.dll"));
            return Mod;
        }

        /// <summary>
        /// A new round: the scene is built and its first frame runs StartOfRound.Start. The game is
        /// the host, or with a client id the client whose local player is that one.
        /// </summary>
        public Game(TextWriter output = null, ulong client = NetworkManager.ServerClientId)
        {
            this.output = output ?? Console.Out;
            LoadMod();
            EngineLoop.UnloadScene();
            current = this;
            if (!listening)
            {
                // The lambda reads current at each send, so this one subscription serves every
                // later Game.
                InProcessTransport.Sent += (from, to, name, bytes, delivery) => current?.Count(from, to, name, bytes, delivery);
                listening = true;
            }
            // With the default ServerClientId this Game hosts; any other id makes it that client,
            // and SetPlayers below builds players 0 up to that id so Players has an entry at that
            // index for Local.
            Network = client == NetworkManager.ServerClientId ? NetworkManager.StartHost() : NetworkManager.StartClient(client);
            NetworkManager.Singleton = Network;
            // Endpoints left by an earlier Game are dropped, so only this manager stays
            // registered.
            InProcessTransport.Endpoints.Clear();
            InProcessTransport.Endpoints.Add(Network);
            Keyboard.current = new Keyboard();
            AudioListener.volume = 1f;

            // A 2000 m square slab 2 m thick, centred 1 m down: its top face is at y = 0, which
            // GroundAt finds anywhere within 1000 m of the origin along x and z.
            GameObject ground = new GameObject("Ground") { layer = 8 };
            ground.transform.position = new Vector3(0f, -1f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 2f, 2000f);

            GameObject systems = new GameObject("Systems");
            Clock = systems.AddComponent<TimeOfDay>();
            Manager = systems.AddComponent<RoundManager>();
            systems.AddComponent<GameNetworkManager>();
            systems.AddComponent<HUDManager>();
            systems.AddComponent<IngamePlayerSettings>();
            GameObject[] nodes = new GameObject[12];
            for (int i = 0; i < nodes.Length; i++)
            {
                // Node i sits at angle i × 30°: node 3 is at about (0, 0, 120), node 6 at about
                // (-120, 0, 0).
                float a = i * Mathf.PI * 2f / nodes.Length;
                nodes[i] = new GameObject("OutsideAINode" + i);
                nodes[i].transform.position = new Vector3(Mathf.Cos(a) * NodeRing, 0f, Mathf.Sin(a) * NodeRing);
            }
            Manager.outsideAINodes = nodes;

            GameObject roundObject = new GameObject("StartOfRound");
            Round = roundObject.AddComponent<StartOfRound>();
            // The ship object stays at the origin; the teleport command moves the local player to
            // it.
            Round.elevatorTransform = new GameObject("Ship").transform;
            SetPlayers((int)client + 1);
            Shovel = new GameObject("Shovel").AddComponent<Shovel>();
            Knife = new GameObject("Knife").AddComponent<KnifeItem>();
            // Both weapons are given to the local player, whom the swing command makes swing them.
            Shovel.playerHeldBy = Knife.playerHeldBy = Local;
            // The moon command replaces this level; until then land uses this one.
            Level = ScriptableObject.CreateInstance<SelectableLevel>();
            Level.PlanetName = "41 Experimentation";
            EngineLoop.Step(Step);
        }

        /// <summary>This machine's own player: player 0 on the host.</summary>
        public PlayerControllerB Local => Players[(int)Network.LocalClientId];

        /// <summary>Runs one command line; returns false for an unknown command.</summary>
        public bool Run(string line)
        {
            // Anything after # is a comment. The rest is split on any whitespace with empty parts
            // dropped, so "  goto 1  thread # x" gives [goto, 1, thread].
            int hash = line.IndexOf('#');
            string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank and comment-only lines count as success and are not echoed.
            if (w.Length == 0) return true;
            output.WriteLine("> " + string.Join(" ", w));
            // Arguments are read by position with no checks: a missing one throws
            // IndexOutOfRangeException and a bad number throws FormatException, instead of
            // returning false.
            switch (w[0])
            {
                // players only ever adds players; a count at or below the current one only
                // refreshes the round's list.
                case "players": SetPlayers(int.Parse(w[1])); break;
                case "moon":
                    Level = ScriptableObject.CreateInstance<SelectableLevel>();
                    Level.PlanetName = w[1];
                    // No third word, or any word but indoor, gives a moon with time and spawning;
                    // "moon Vow indoor" turns both off.
                    Level.planetHasTime = Level.spawnEnemiesAndScrap = !(w.Length > 2 && w[2] == "indoor");
                    break;
                case "land": Round.Land(Level); break;
                case "orbit": Round.ShipLeave(); break;
                case "hour": Clock.SetHour(F(w[1])); break;
                case "wait": Wait(F(w[1])); break;
                case "goto": Goto(Players[int.Parse(w[1])], w); break;
                case "roof": Roof(int.Parse(w[1]), w[2] == "on"); break;
                case "look": Look(w); break;
                case "swing":
                    // Any word other than knife swings the shovel.
                    if (w[1] == "knife") Knife.HitKnife(false);
                    else Shovel.HitShovel(false);
                    EngineLoop.Step(Step);
                    break;
                case "hold": Hold(F(w[1])); break;
                case "press": Press(); break;
                case "teleport":
                    Local.TeleportPlayer(Round.elevatorTransform.position);
                    EngineLoop.Step(Step);
                    break;
                case "status": Status(); break;
                default:
                    output.WriteLine("unknown command: " + w[0]);
                    return false;
            }
            return true;
        }

        public void Wait(float seconds) => EngineLoop.Run(seconds, Step);

        /// <summary>
        /// Invariant culture, so "7.5" parses the same under any machine locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private void SetPlayers(int count)
        {
            for (int i = Players.Count; i < count; i++)
            {
                // New players get a client id equal to their index and stand in a row on the x
                // axis 2 m apart from x = 4: player 0 at (4, 0, 0), player 2 at (8, 0, 0).
                PlayerControllerB p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
                p.playerClientId = p.actualClientId = (ulong)i;
                p.playerUsername = "Player" + i;
                p.isPlayerControlled = true;
                p.transform.position = new Vector3(4f + 2f * i, 0f, 0f);
                Players.Add(p);
                // Only the host connects the new ids; a client Game just creates the player
                // objects.
                if (Network.IsServer) Network.ConnectClient((ulong)i);
            }
            // Rebuilt from the list on every call, so the round's array matches Players in order
            // and length.
            Round.allPlayerScripts = Players.ToArray();
            GameNetworkManager.Instance.localPlayerController = Local;
        }

        private static float GroundAt(float x, float z)
        {
            // Casts down 1000 m from 500 m up against every layer, ignoring triggers, and takes
            // the first hit. A roof is therefore found before the ground: it gives about 4.15
            // under a roof over a player standing at y = 0.
            Physics.Raycast(new Vector3(x, 500f, z), Vector3.down, out RaycastHit hit, 1000f, -1, QueryTriggerInteraction.Ignore);
            return hit.point.y;
        }

        /// <summary>goto P X Z [HEIGHT] | goto P thread | goto P under: the player stands there (or
        /// HEIGHT metres over the ground, falling from there, as the game reports a fall).</summary>
        private void Goto(PlayerControllerB p, string[] w)
        {
            Vector3 at;
            // thread goes to the first point of the thread whose start is nearest the player in x
            // and z; under goes to the angel's x and z. In both forms the height comes from
            // GroundAt.
            if (w[2] == "thread") at = NearestThread(p.transform.position).GetPosition(0);
            else if (w[2] == "under") at = Angel().transform.position;
            else at = new Vector3(F(w[2]), 0f, F(w[3]));
            // HEIGHT is only the fifth word, so it works only with the X Z form. "goto 1 10 5 3"
            // puts player 1 3 m over the ground at (10, 5), while "goto 1 thread 3" ignores the 3.
            float height = w.Length > 4 ? F(w[4]) : 0f;
            p.transform.position = new Vector3(at.x, GroundAt(at.x, at.z) + height, at.z);
            // Both fall values start from zero at the new spot, so any later fall is measured from
            // here.
            p.fallValue = p.fallValueUncapped = 0f;
            EngineLoop.Step(Step);
        }

        private void Roof(int player, bool on)
        {
            // The old roof is always removed first, so "roof P on" twice leaves a single roof over
            // the player's current spot, and "roof P off" only removes it.
            if (roofs.TryGetValue(player, out GameObject old)) UnityEngine.Object.Destroy(old);
            roofs.Remove(player);
            if (!on) return;
            GameObject roof = new GameObject("Roof" + player) { layer = 8 };
            // A 6 m square, 0.3 m thick, centred 4 m above the player's position rather than above
            // the ground.
            roof.transform.position = Players[player].transform.position + Vector3.up * 4f;
            roof.AddComponent<BoxCollider>().size = new Vector3(6f, 0.3f, 6f);
            roofs[player] = roof;
        }

        /// <summary>
        /// look tie P K | look thread | look body P: player 0 walks within reach of it (unless it is
        /// carried) and aims its camera at it.
        /// </summary>
        private void Look(string[] w)
        {
            Vector3 target, near;
            switch (w[1])
            {
                case "tie":
                    PlayerControllerB p = Players[int.Parse(w[2])];
                    // Takes the enabled tie line with index K whose first point is nearest player
                    // P in x and z. It walks to that first point and aims a tenth of the way
                    // toward the second point.
                    LineRenderer tie = Lines("AngelAtadura" + w[3]).Where(l => l.enabled)
                        .OrderBy(l => Flat(l.GetPosition(0) - p.transform.position)).First();
                    near = tie.GetPosition(0);
                    target = Vector3.Lerp(tie.GetPosition(0), tie.GetPosition(1), 0.1f);
                    break;
                case "thread":
                    near = NearestThread(Local.transform.position).GetPosition(0);
                    // The target keeps the camera's current height, so the view ends up close to
                    // level.
                    target = new Vector3(near.x, Local.gameplayCamera.transform.position.y, near.z);
                    break;
                default:
                    // w[2] is the player id of the wanted body, and First throws if no body
                    // matches; both the stand point and the aim are its spine.003 part.
                    DeadBodyInfo body = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>().First(b => b.playerObjectId == int.Parse(w[2]));
                    near = target = body.bodyParts.First(r => r.name == "spine.003").position;
                    break;
            }
            // w[1] is tested first, so look thread, which has no w[2], never parses it. Looking at
            // the local player's own tie leaves that player where it stands.
            if (w[1] != "tie" || Players[int.Parse(w[2])] != Local)
            {
                // Stands 1.2 m from near, measured flat, on the side the player is already on;
                // within 1 cm it steps off along +x instead. Example: player at (10, 0, 0) and
                // near at (0, 0, 0) give a stand point of (1.2, 0, 0), which is then dropped onto
                // the ground.
                Vector3 away = Flat(Local.transform.position - near) > 0.01f ? (Local.transform.position - near) : Vector3.right;
                away.y = 0f;
                Vector3 stand = near + away.normalized * 1.2f;
                Local.transform.position = new Vector3(stand.x, GroundAt(stand.x, stand.z), stand.z);
            }
            Vector3 d = target - Local.gameplayCamera.transform.position;
            // Pitch is negated because a positive x rotation in Unity tilts the view down; yaw 0
            // faces +z and 90 faces +x. Example: d = (0, 1, 1) gives pitch -45, looking up, and
            // yaw 0.
            float pitch = -Mathf.Rad2Deg * (float)Math.Asin(d.y / d.magnitude);
            float yaw = Mathf.Rad2Deg * (float)Math.Atan2(d.x, d.z);
            Local.gameplayCamera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            EngineLoop.Step(Step);
        }

        /// <summary>Holds Interact (and E) for the given seconds.</summary>
        private void Hold(float seconds)
        {
            InputAction interact = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact");
            // Only the held flags are raised, not the this-frame flags, so code waiting for a
            // fresh press does not react; Press covers that.
            interact.pressed = Keyboard.current.eKey.isPressed = true;
            Wait(seconds);
            interact.pressed = Keyboard.current.eKey.isPressed = false;
            // One more frame after release so the game sees the key up.
            EngineLoop.Step(Step);
        }

        /// <summary>Presses Interact (and E) for one frame.</summary>
        private void Press()
        {
            InputAction interact = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact");
            // Held and this-frame flags are raised for exactly one Step; they are then cleared and
            // a second Step lets the game see the release.
            interact.pressed = interact.pressedThisFrame = Keyboard.current.eKey.isPressed = Keyboard.current.eKey.wasPressedThisFrame = true;
            EngineLoop.Step(Step);
            interact.pressed = interact.pressedThisFrame = Keyboard.current.eKey.isPressed = Keyboard.current.eKey.wasPressedThisFrame = false;
            EngineLoop.Step(Step);
        }

        /// <summary>
        /// Horizontal distance that ignores y: (3, 9, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// Exact name match over the whole scene; callers that want only drawn lines filter on
        /// enabled.
        /// </summary>
        public static IEnumerable<LineRenderer> Lines(string name) =>
            UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == name);

        /// <summary>The free threads the angel dropped (named AngelHilo and their id).</summary>
        public static IEnumerable<LineRenderer> Threads() =>
            UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.name.StartsWith("AngelHilo", StringComparison.Ordinal) && char.IsDigit(l.name[l.name.Length - 1]));

        /// <summary>
        /// Ranks threads by flat distance from the given point to their first point; First throws
        /// when there is no thread, so the thread forms of goto and look need one dropped.
        /// </summary>
        private static LineRenderer NearestThread(Vector3 from) => Threads().OrderBy(l => Flat(l.GetPosition(0) - from)).First();

        /// <summary>The tie lines now drawn (named AngelAtadura and their index).</summary>
        public static IEnumerable<LineRenderer> TieLines() =>
            Lines("AngelAtadura0").Concat(Lines("AngelAtadura1")).Concat(Lines("AngelAtadura2")).Where(l => l.enabled);

        /// <summary>
        /// Any EnemyAI counts, so with several enemies the first one found is taken; it is null
        /// when there is none, which Status reports.
        /// </summary>
        public static EnemyAI Angel() => UnityEngine.Object.FindObjectsOfType<EnemyAI>().FirstOrDefault();

        private void Count(ulong from, ulong to, string message, byte[] bytes, NetworkDelivery delivery)
        {
            // Only messages sent by this Game's own network are counted, and empty ones are
            // skipped because they have no type byte.
            if (from != Network.LocalClientId || bytes.Length == 0) return;
            // Messages named AngelColgante.Msg are named by their first byte as a MessageType
            // value, or by the byte's number when it matches no value; other messages keep the
            // transport's name.
            string name = message != "AngelColgante.Msg" ? message : Enum.GetName(MessageTypes, bytes[0]) ?? bytes[0].ToString(CultureInfo.InvariantCulture);
            // Non-reliable sends are counted separately, under the name followed by the delivery
            // in brackets.
            if (delivery != NetworkDelivery.Reliable) name += " (" + delivery + ")";
            // Both levels are sorted dictionaries, so Status lists clients and message names in a
            // stable order.
            if (!Sent.TryGetValue(to, out SortedDictionary<string, int> byType)) Sent[to] = byType = new SortedDictionary<string, int>();
            byType[name] = byType.TryGetValue(name, out int n) ? n + 1 : 1;
        }

        /// <summary>Prints what the scene holds.</summary>
        public void Status()
        {
            TextWriter o = output;
            // The hour is 6 plus the elapsed share of the day times numberOfHours:
            // normalizedTimeOfDay 0.5 with 16 hours prints 14.00.
            o.WriteLine($"time {Time.time:0.00} s, hour {6f + Clock.normalizedTimeOfDay * Clock.numberOfHours:0.00}, " +
                        $"{(Round.inShipPhase ? "in orbit" : "landed on " + Round.currentLevel?.PlanetName)}");
            // Lists every MonoBehaviour type on the round object, so any component added to it
            // besides StartOfRound shows up.
            o.WriteLine("round object: " + string.Join(", ", Round.gameObject.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name)));
            EnemyAI angel = Angel();
            if (angel == null) o.WriteLine("angel: none");
            else
            {
                // Only looping sources are listed; a source with no clip prints an empty name.
                string loops = string.Join(", ", angel.gameObject.GetComponents<AudioSource>().Where(s => s.loop)
                    .Select(s => $"{s.clip?.name} volume {s.volume:0.00}"));
                o.WriteLine($"angel: at {angel.transform.position}, loops: {loops}");
            }
            List<LineRenderer> threads = Threads().ToList();
            // NearestThread is called only when at least one thread exists, so Status never
            // reaches its throw on an empty list.
            o.WriteLine($"threads: {threads.Count}" + (threads.Count > 0 ? ", nearest to player 0 at " +
                NearestThread(Local.transform.position).GetPosition(0) : ""));
            foreach (GameObject halo in Named("AngelHaloJugador"))
            {
                Light light = halo.GetComponentInChildren<Light>();
                // A halo with no child light prints 0.0.
                o.WriteLine($"halo: at {halo.transform.position}, light {(light != null ? light.intensity : 0f):0.0}");
            }
            foreach (LineRenderer tie in TieLines())
            {
                o.WriteLine($"tie line {tie.name}: {tie.GetPosition(0)} -> {tie.GetPosition(1)}");
            }
            foreach (GameObject beam in Named("AngelHazDeLuz"))
            {
                Light light = beam.GetComponentInChildren<Light>();
                o.WriteLine($"beam: at {beam.transform.position}, light {(light != null ? light.intensity : 0f):0}");
            }
            foreach (DeadBodyInfo body in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>())
            {
                // A body with attachedTo set prints as hung, otherwise as lying.
                o.WriteLine($"body of player {body.playerObjectId}: {(body.attachedTo != null ? "hung" : "lying")}, " +
                            $"at {body.transform.position}");
            }
            foreach (GameObject lift in Named("AngelElevacion"))
            {
                // Each AngelElevacion object must carry an AudioSource, because GetComponent's
                // result is used directly.
                o.WriteLine($"lift sound: {(lift.GetComponent<AudioSource>().isPlaying ? "playing" : "stopped")}");
            }
            foreach (PlayerControllerB p in Players)
            {
                o.WriteLine($"player {p.playerClientId}: at {p.transform.position}, health {p.health}{(p.isPlayerDead ? ", dead" : "")}");
            }
            o.WriteLine($"HUD fill {HUDManager.Instance.holdInteractionFillAmount.fillAmount:0.00}, listener volume {AudioListener.volume:0.00}");
            // Only the last three noises are printed: with 5 recorded it skips 2, and with fewer
            // than 3, Max keeps the skip at 0.
            foreach (RoundManager.AudibleNoise noise in Manager.Noises.Skip(Math.Max(0, Manager.Noises.Count - 3)))
            {
                o.WriteLine($"noise: at {noise.Position}, range {noise.Range:0}, id {noise.Id} ({noise.Time:0.00} s)");
            }
            foreach (KeyValuePair<ulong, SortedDictionary<string, int>> client in Sent)
            {
                o.WriteLine($"sent to client {client.Key}: " + string.Join(", ", client.Value.Select(kv => $"{kv.Key} {kv.Value}")));
            }
        }

        /// <summary>
        /// Scans every Transform, so it also finds objects that carry no other component.
        /// </summary>
        public static IEnumerable<GameObject> Named(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name);
    }
}
