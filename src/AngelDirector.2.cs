using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace AngelColgante
{
    /// <summary>
    /// Director del Angel: decide en el servidor si aparece hoy y a qué hora, lleva los hilos sueltos,
    /// las marcas sobre los jugadores, las capturas (atar, izar y desatar) y los cadáveres colgados.
    /// </summary>
    internal class AngelDirector : MonoBehaviour
    {
        internal static AngelDirector Instance;

        private bool dayDecided, spawnToday, spawnedToday;
        private float landedTime;
        private float spawnHour;
        private int localHits;
        private float lastOnTarget;
        private bool fillShown;
        private float safeFallUntil;
        private bool wasCarried;
        private MaterialPropertyBlock mpb;
        private readonly float[] untieProg = new float[3];
        private int untieTarget = -1;
        private bool wasInShipPhase = true;
        private readonly List<(GameObject Root, float Born, float Seconds, Light Lamp, MeshRenderer Renderer)> beams =
            new List<(GameObject Root, float Born, float Seconds, Light Lamp, MeshRenderer Renderer)>();
        private readonly List<Hanged> hanged = new List<Hanged>();

        private static readonly Dictionary<int, ThreadInfo> threads = new Dictionary<int, ThreadInfo>();
        private static readonly Dictionary<int, MarkInfo> marks = new Dictionary<int, MarkInfo>();
        private static readonly Dictionary<int, Carry> carries = new Dictionary<int, Carry>();
        private static readonly Dictionary<int, float> serverMarks = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> serverMarkCooldown = new Dictionary<int, float>();
        private static int nextThreadId = 1;
        // Jugadores soltados a medias: si mueren en la caída, su cadáver puede quedar colgado.
        private static readonly Dictionary<int, float> dropped = new Dictionary<int, float>();

        internal static int ThreadCount => threads.Count;

        internal static Carry GetCarry(int player)
        {
            // A negative index or an uncaptured player yields null.
            if (player < 0 || !carries.TryGetValue(player, out Carry carry)) return null;
            return carry;
        }

        private static PlayerControllerB Local =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        private void Awake()
        {
            Instance = this;
            mpb = new MaterialPropertyBlock();
        }

        private void OnDestroy()
        {
            // Instance is cleared only if it still points to this object, so a newer director is
            // not unset.
            if (Instance == this) Instance = null;
            ClearAll();
        }

        private void Update()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            // Clear everything only on the frame the round returns to the ship, so threads, marks
            // and captures never carry over to the next moon.
            if (sor.inShipPhase && !wasInShipPhase) ClearAll();
            wasInShipPhase = sor.inShipPhase;
            if (AngelNet.IsServer)
            {
                ServerSpawner(sor);
                ServerMarks(sor);
                ServerExpireThreads();
            }
            LocalTouchCheck();
            CheckDroppedDeaths();
            UpdateBeams();
        }

        private void LateUpdate()
        {
            LocalCarryMove();
            LocalUntie();
            DrawCarries();
            DrawHalos();
            DrawHanged();
        }

        internal static void ClearAll()
        {
            foreach (ThreadInfo thread in threads.Values)
                if (thread.Line != null) Destroy(thread.Line.gameObject);
            threads.Clear();
            foreach (MarkInfo mark in marks.Values)
                if (mark.Halo != null) Destroy(mark.Halo);
            marks.Clear();
            foreach (Carry carry in carries.Values)
                foreach (LineRenderer line in carry.Lines)
                    if (line != null) Destroy(line.gameObject);
            carries.Clear();
            serverMarks.Clear();
            serverMarkCooldown.Clear();
            dropped.Clear();
            PlayerControllerB local = Local;
            // The local player's movement is restored in case the clear happened mid-capture.
            if (local != null) local.disableMoveInput = false;
            if (Instance != null)
            {
                foreach (var beam in Instance.beams)
                    if (beam.Root != null) Destroy(beam.Root);
                foreach (Hanged h in Instance.hanged)
                {
                    if (h.Line != null) Destroy(h.Line.gameObject);
                    if (h.Anchor != null) Destroy(h.Anchor.gameObject);
                }
                Instance.hanged.Clear();
                Instance.beams.Clear();
                Instance.wasCarried = false;
                Instance.localHits = 0;
                Instance.untieTarget = -1;
                Instance.dayDecided = false;
                Instance.spawnedToday = false;
            }
        }

        // ---------------------------------------------------------------
        // Aparición (servidor)
        // ---------------------------------------------------------------
        private static float CurrentHour()
        {
            TimeOfDay time = TimeOfDay.Instance;
            // Without a TimeOfDay this returns hour 0, which is never later than a configured
            // spawn hour above 0.
            if (time == null) return 0f;
            // The game clock starts at 6. For example, normalizedTimeOfDay 0.5 on a day of 18
            // hours gives 6 + 9 = 15.
            return 6f + time.normalizedTimeOfDay * time.numberOfHours;
        }

        private static bool MoonAllowed(SelectableLevel level)
        {
            string moons = Plugin.Moons.Value;
            // An empty or blank list allows every moon. Otherwise a moon matches when any entry is
            // a case-insensitive substring of its name.
            if (string.IsNullOrWhiteSpace(moons)) return true;
            foreach (string part in moons.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0 && level.PlanetName.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private void ServerSpawner(StartOfRound sor)
        {
            if (sor.inShipPhase || !sor.shipHasLanded)
            {
                landedTime = 0f;
                return;
            }
            // Zero means "not landed yet", so the landing time is stamped once, on the first
            // landed frame, and reset whenever the ship leaves.
            if (landedTime == 0f) landedTime = Time.time;
            SelectableLevel level = sor.currentLevel;
            // The angel only appears on moons that have a clock and spawn enemies and scrap.
            if (level == null || !level.planetHasTime || !level.spawnEnemiesAndScrap) return;
            if (!dayDecided)
            {
                dayDecided = true;
                spawnedToday = false;
                // The roll happens once per landing because dayDecided is only reset by ClearAll.
                // Test mode skips both the moon filter and the chance roll.
                spawnToday = Plugin.TestMode.Value || (MoonAllowed(level) && Random.value < Mathf.Clamp01(Plugin.Chance.Value));
                // The spawn hour is the configured hour plus a random offset inside the window.
                // For example, hour 12 with a window of 4 gives a time from 12 to 16. A negative
                // window counts as zero, and test mode uses hour 0 so the hour check passes at
                // once.
                spawnHour = Plugin.TestMode.Value ? 0f : Plugin.SpawnHour.Value + Random.Range(0f, Mathf.Max(0f, Plugin.SpawnWindow.Value));
                Plugin.Log.LogInfo(string.Format("[AngelColgante] Luna {0}: {1} (hora actual {2:0.00}, horas del dia {3})",
                    level.PlanetName,
                    spawnToday ? string.Format("aparecera a las {0:0.00} h", spawnHour) : "no aparece hoy",
                    CurrentHour(),
                    TimeOfDay.Instance?.numberOfHours));
            }
            if (!spawnToday || spawnedToday) return;
            if (CurrentHour() < spawnHour) return;
            // Even when the hour has passed, the angel waits 10 s after landing (20 s in test
            // mode) before it is spawned.
            if (Time.time - landedTime < (Plugin.TestMode.Value ? 20f : 10f)) return;
            spawnedToday = true;
            ServerSpawnAngel(sor);
        }

        internal static void ServerSpawnAngel(StartOfRound sor)
        {
            RoundManager round = RoundManager.Instance;
            if (round == null || AngelEnemy.Type == null) return;
            Vector3 ship = sor.elevatorTransform.position;
            Vector3 ground = ship + new Vector3(40f, 0f, 40f);
            GameObject[] nodes = round.outsideAINodes;
            if (nodes != null && nodes.Length != 0)
            {
                var farNodes = new List<GameObject>();
                foreach (GameObject node in nodes)
                    if (node != null && Vector3.Distance(node.transform.position, ship) > 45f)
                        farNodes.Add(node);
                // Nodes more than 45 m from the ship are preferred. If every node is closer, any
                // node is used. With no nodes at all, the fallback point 40 m off the ship in x
                // and z is kept.
                ground = (farNodes.Count > 0 ? farNodes[Random.Range(0, farNodes.Count)] : nodes[Random.Range(0, nodes.Length)]).transform.position;
            }
            // The ground is probed starting 50 m above the chosen point, so the beam and the spawn
            // sit on the terrain surface.
            ground.y = AngelEnemy.GroundAt(ground, ground.y + 50f);
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.Beam, Position = ground, Scalar = 16f }, false);
            // The angel spawns 70 m above its patrol height plus the ring drop, so it descends
            // into place above the beam.
            Vector3 spawn = ground + Vector3.up * (Plugin.PatrolHeight.Value + AngelEnemy.RingDrop + 70f);
            round.SpawnEnemyGameObject(spawn, 0f, -1, AngelEnemy.Type);
            Plugin.Log.LogInfo(string.Format("[AngelColgante] Haz de luz en {0}, angel creado en {1}", ground, spawn));
        }

        // ---------------------------------------------------------------
        // Hilos sueltos
        // ---------------------------------------------------------------
        internal static void ServerAddThread(Vector3 bottom, float topY)
        {
            // Thread ids come only from the server counter, so every client keys the same thread
            // by the same id.
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ThreadAdd, Index = nextThreadId++, Position = bottom, Scalar = topY }, false);
        }

        private static void ServerExpireThreads()
        {
            // Thread life is never shorter than 10 s, whatever the config holds.
            float life = Mathf.Max(10f, Plugin.ThreadLife.Value);
            List<int> expired = null;
            foreach (ThreadInfo thread in threads.Values)
                if (Time.time - thread.Born > life)
                    (expired ??= new List<int>()).Add(thread.Id);
            if (expired == null) return;
            foreach (int id in expired)
                AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ThreadRemove, Index = id, Detail = 2 }, false);
        }

        internal static void OnThreadAdd(int id, Vector3 bottom, float topY)
        {
            // A repeated ThreadAdd for an existing id is ignored, so a thread is never drawn
            // twice.
            if (threads.ContainsKey(id) || Instance == null) return;
            LineRenderer line = AngelAssets.NewLine("AngelHilo" + id, Instance.transform, Plugin.ThreadWidth.Value);
            line.SetPosition(0, bottom);
            line.SetPosition(1, new Vector3(bottom.x, topY, bottom.z));
            threads[id] = new ThreadInfo { Id = id, Bottom = bottom, TopY = topY, Line = line, Born = Time.time };
        }

        internal static void OnThreadRemove(int id, int reason)
        {
            if (!threads.TryGetValue(id, out ThreadInfo thread)) return;
            threads.Remove(id);
            if (thread.Line != null) Destroy(thread.Line.gameObject);
        }

        private void LocalTouchCheck()
        {
            PlayerControllerB local = Local;
            if (local == null || local.isPlayerDead || !local.isPlayerControlled || threads.Count == 0) return;
            // A player who is already tied cannot touch loose threads.
            if (carries.ContainsKey((int)local.playerClientId)) return;
            Vector3 pos = local.transform.position;
            foreach (ThreadInfo thread in threads.Values)
            {
                // Each thread resends a touch at most once every 1.5 s while the server answer is
                // pending.
                if (Time.time - thread.TouchSent < 1.5f) continue;
                float dx = pos.x - thread.Bottom.x;
                float dz = pos.z - thread.Bottom.z;
                // A touch needs the player within 0.45 m horizontally of the thread. The feet must
                // also be no higher than the thread top and no more than 2 m below its bottom.
                if (dx * dx + dz * dz > 0.45f * 0.45f || pos.y > thread.TopY || pos.y + 2f < thread.Bottom.y) continue;
                thread.TouchSent = Time.time;
                Plugin.Log.LogInfo(string.Format("[AngelColgante] Tocaste el hilo {0}", thread.Id));
                AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Touch, Index = thread.Id });
                // Only one touch is sent per frame.
                return;
            }
        }

        internal static void ServerOnTouch(int player, int id)
        {
            // A touch on a thread that is already gone is ignored, so when two players reach the
            // same thread only the first is marked.
            if (player < 0 || !threads.TryGetValue(id, out ThreadInfo thread)) return;
            PlayerControllerB who = AngelNet.Player(player);
            // If the player cannot be resolved, the bell rings at the thread base instead.
            Vector3 where = who != null ? who.transform.position : thread.Bottom;
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ThreadRemove, Index = id, Detail = 1 }, false);
            ServerMark(player, where, true, Localizer.Translate("tocar un hilo", "touched a thread"));
        }

        /// <summary>Golpe del jugador local: corta un hilo suelto o una atadura que tenga delante.</summary>
        internal static void LocalSwing(PlayerControllerB holder)
        {
            if (holder == null || holder != Local || holder.gameplayCamera == null) return;
            Transform cam = holder.gameplayCamera.transform;
            Vector3 from = cam.position;
            // The swing reaches 2.2 m along the camera view.
            Vector3 to = cam.position + cam.forward * 2.2f;
            foreach (ThreadInfo thread in threads.Values)
            {
                Vector3 bottom = thread.Bottom;
                // The thread is clipped to 2.5 m above the camera, so only the reachable part of a
                // tall thread counts as a hit.
                Vector3 top = new Vector3(thread.Bottom.x, Mathf.Min(thread.TopY, cam.position.y + 2.5f), thread.Bottom.z);
                // A hit counts when the swing segment passes within 0.55 m of the thread.
                if (SegSegDistance(from, to, bottom, top) < 0.55f)
                {
                    Plugin.Log.LogInfo(string.Format("[AngelColgante] Cortaste el hilo {0}", thread.Id));
                    // Detail -1 tells the server this is a loose thread rather than a tie on a
                    // player.
                    AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Cut, Index = thread.Id, Detail = -1 });
                    return;
                }
            }
            foreach (Carry carry in carries.Values)
            {
                for (int k = 0; k < carry.Ties; k++)
                {
                    if (!carry.IsTied(k)) continue;
                    TiePoints(carry, k, out Vector3 p0, out Vector3 p1);
                    if (SegSegDistance(from, to, p0, p1) < 0.55f)
                    {
                        Plugin.Log.LogInfo(string.Format("[AngelColgante] Cortaste el hilo {0} que ataba al jugador {1}", k, carry.Player));
                        // The tie is flagged locally right away. The server still checks timing
                        // before it broadcasts Untied.
                        carry.Untied[k] = true;
                        // For a tie, Index carries the tie slot and Detail the victim, which
                        // ServerOnCut passes on to ServerOnUntie.
                        AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Cut, Index = k, Detail = carry.Player });
                        return;
                    }
                }
            }
        }

        internal static void ServerOnCut(int player, int id, int victim)
        {
            if (victim < 0)
            {
                if (threads.ContainsKey(id))
                    AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ThreadRemove, Index = id, Detail = 0 }, false);
            }
            else
            {
                ServerOnUntie(victim, id);
            }
        }

        // ---------------------------------------------------------------
        // Marcas
        // ---------------------------------------------------------------
        internal static bool IsCovered(PlayerControllerB p)
        {
            // Being inside the facility, the ship room or the elevator counts as covered without a
            // raycast.
            if (p.isInsideFactory || p.isInHangarShipRoom || p.isInElevator) return true;
            StartOfRound sor = StartOfRound.Instance;
            // Anything hit within 150 m above head height counts as a roof.
            return Physics.Raycast(p.transform.position + Vector3.up * 2.1f, Vector3.up, 150f,
                sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        internal static void ServerMark(int player, Vector3 bellPos, bool ring, string why)
        {
            PlayerControllerB who = AngelNet.Player(player);
            // Dead, uncontrolled or already captured players cannot be marked.
            if (who == null || who.isPlayerDead || !who.isPlayerControlled || carries.ContainsKey(player)) return;
            // After a release, the player cannot be marked again until the cooldown ends.
            if (serverMarkCooldown.TryGetValue(player, out float until) && Time.time < until) return;
            // A mark that is already active is only refreshed by a bell ring. Other touches leave
            // its expiry alone.
            if (serverMarks.ContainsKey(player) && !ring) return;
            // The dictionary value is the absolute expiry time, not the duration.
            serverMarks[player] = Time.time + Plugin.MarkSeconds.Value;
            Plugin.Log.LogInfo(string.Format("[AngelColgante] Jugador {0} ({1}) marcado por {2}", player, who.playerUsername, why));
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.Mark, Index = player, Scalar = Plugin.MarkSeconds.Value, Position = bellPos, Detail = ring ? 1 : 0 }, false);
        }

        internal static void ServerClearMark(int player)
        {
            if (!serverMarks.Remove(player)) return;
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ClearMark, Index = player }, false);
        }

        private static void ServerMarks(StartOfRound sor)
        {
            if (serverMarks.Count == 0) return;
            var ended = new List<int>();
            foreach (KeyValuePair<int, float> mark in serverMarks)
            {
                PlayerControllerB who = AngelNet.Player(mark.Key);
                // A mark ends on expiry, on death, or when the player is no longer controlled.
                if (Time.time > mark.Value || who == null || who.isPlayerDead || !who.isPlayerControlled)
                    ended.Add(mark.Key);
            }
            foreach (int player in ended)
            {
                Plugin.Log.LogInfo(string.Format("[AngelColgante] Termina la marca del jugador {0}", player));
                ServerClearMark(player);
            }
        }

        /// <summary>Elige al marcado que antes caduca, prefiriendo a los que están a cielo abierto.</summary>
        internal static int ServerChooseTarget(out bool covered)
        {
            covered = false;
            int openTarget = -1;
            int coveredTarget = -1;
            // Among eligible players, the one whose mark expires first is chosen.
            float openExpire = float.MaxValue;
            float coveredExpire = float.MaxValue;
            foreach (KeyValuePair<int, float> mark in serverMarks)
            {
                PlayerControllerB who = AngelNet.Player(mark.Key);
                if (who == null || who.isPlayerDead || !who.isPlayerControlled || carries.ContainsKey(mark.Key)) continue;
                if (IsCovered(who))
                {
                    if (mark.Value < coveredExpire)
                    {
                        coveredExpire = mark.Value;
                        coveredTarget = mark.Key;
                    }
                }
                else if (mark.Value < openExpire)
                {
                    openExpire = mark.Value;
                    openTarget = mark.Key;
                }
            }
            if (openTarget >= 0) return openTarget;
            covered = coveredTarget >= 0;
            return coveredTarget;
        }

        internal static void OnMark(int player, float seconds, Vector3 bellPos, int ring)
        {
            // The bell plays on every mark broadcast that rang, even for a player who already has
            // a halo.
            if (ring != 0) PlayBell(bellPos);
            if (!marks.TryGetValue(player, out MarkInfo mark))
            {
                mark = new MarkInfo();
                mark.Halo = AngelAssets.NewMeshObject("AngelHaloJugador", null, AngelAssets.TorusMesh, AngelAssets.Halo, false);
                mark.Halo.transform.localScale = Vector3.one * 0.3f;
                mark.HaloLight = AngelAssets.NewLight("LuzHalo", mark.Halo.transform, HDLightTypeAndShape.Point,
                    new Color(1f, 0.85f, 0.45f), 220f * Mathf.Max(0f, Plugin.HaloGlow.Value), 5f);
                // The halo light is centred on the halo ring.
                if (mark.HaloLight != null) mark.HaloLight.transform.localPosition = Vector3.zero;
                marks[player] = mark;
            }
            // Re-marking keeps the existing halo and only moves its expiry.
            mark.Expire = Time.time + seconds;
        }

        internal static void OnClearMark(int player)
        {
            if (!marks.TryGetValue(player, out MarkInfo mark)) return;
            marks.Remove(player);
            if (mark.Halo != null) Destroy(mark.Halo);
        }

        private void DrawHalos()
        {
            if (marks.Count == 0) return;
            List<int> gone = null;
            foreach (KeyValuePair<int, MarkInfo> entry in marks)
            {
                PlayerControllerB who = AngelNet.Player(entry.Key);
                MarkInfo mark = entry.Value;
                // The halo lingers up to 5 s past expiry, waiting for ClearMark, before it removes
                // itself.
                if (who == null || who.isPlayerDead || Time.time > mark.Expire + 5f)
                {
                    (gone ??= new List<int>()).Add(entry.Key);
                }
                else if (mark.Halo != null)
                {
                    // Head height is taken relative to the feet, falling back to 1.9 m when there
                    // is no head transform.
                    float headY = who.playerGlobalHead != null ? who.playerGlobalHead.position.y - who.transform.position.y : 1.9f;
                    // A HeadY below zero means unset, so the first frame snaps to the head height.
                    // After that it eases toward it at a rate of 1.5 per second.
                    mark.HeadY = mark.HeadY < 0f ? headY : Mathf.Lerp(mark.HeadY, headY, 1f - Mathf.Exp(-1.5f * Time.deltaTime));
                    mark.Halo.transform.position = who.transform.position + Vector3.up * (mark.HeadY + 0.95f + Mathf.Sin(Time.time * 1.6f) * 0.04f);
                    mark.Halo.transform.rotation = Quaternion.Euler(0f, Time.time * 40f, 0f);
                    // En los últimos 10 segundos el aro parpadea.
                    float left = mark.Expire - Time.time;
                    // While blinking, the halo is visible for 0.33 s of every 0.5 s.
                    mark.Halo.SetActive(left > 10f || Mathf.Repeat(Time.time, 0.5f) < 0.33f);
                }
            }
            if (gone != null)
                foreach (int player in gone) OnClearMark(player);
        }

        internal static void PlayBell(Vector3 pos)
        {
            if (Plugin.BellClips.Count == 0) return;
            AudioClip clip = Plugin.BellClips[Random.Range(0, Plugin.BellClips.Count)];
            var go = new GameObject("AngelCampana");
            go.transform.position = pos;
            AudioSource source = AngelAssets.NewSource(go, Plugin.BellDistance.Value);
            source.minDistance = 10f;
            source.PlayOneShot(clip, Mathf.Clamp01(Plugin.Volume.Value));
            // The temporary audio object outlives the clip by 0.5 s.
            Destroy(go, clip.length + 0.5f);
        }

        // ---------------------------------------------------------------
        // Captura: atar, izar y desatar
        // ---------------------------------------------------------------
        internal static void ServerGrab(int player, ulong angelId, Vector3 start, float yaw)
        {
            // The server drops the mark without a ClearMark broadcast. Every client clears its
            // halo in OnGrab instead.
            serverMarks.Remove(player);
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.Grab, Index = player, Id = angelId, Position = start, Scalar = yaw }, false);
        }

        internal static void OnGrab(int player, ulong angelId, Vector3 start, float yaw)
        {
            OnClearMark(player);
            // A second grab on the same player replaces the old tie lines.
            if (carries.TryGetValue(player, out Carry old))
                foreach (LineRenderer line in old.Lines)
                    if (line != null) Destroy(line.gameObject);
            var carry = new Carry
            {
                Player = player,
                AngelId = angelId,
                Start = start,
                Yaw = yaw,
                StartTime = Time.time,
                Ties = Mathf.Clamp(Plugin.Hits.Value, 1, 3)
            };
            for (int k = 0; k < carry.Ties; k++)
            {
                carry.Lines[k] = AngelAssets.NewLine("AngelAtadura" + k, Instance != null ? Instance.transform : null,
                    Mathf.Max(0.01f, Plugin.ThreadWidth.Value * 1.2f));
                // Lines start hidden. DrawCarries shows each one once its tie has bitten.
                carry.Lines[k].enabled = false;
            }
            carries[player] = carry;
            Plugin.Log.LogInfo(string.Format("[AngelColgante] Jugador {0} atrapado en {1}", player, start));
            if (player == AngelNet.LocalIndex && Instance != null)
            {
                Instance.localHits = 0;
                Instance.untieTarget = -1;
                // Untie progress is reset only for the local victim, since only that client drives
                // untying.
                System.Array.Clear(Instance.untieProg, 0, 3);
            }
        }

        internal static void ServerOnUntie(int player, int k)
        {
            if (!carries.TryGetValue(player, out Carry carry) || k < 0 || k >= carry.Ties) return;
            // No se puede desatar un hilo que aún no ha llegado a atar.
            if (carry.Elapsed < 0.3f + k * 0.5f) return;
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.Untied, Index = player, Detail = k }, false);
        }

        internal static void OnUntied(int player, int k)
        {
            if (!carries.TryGetValue(player, out Carry carry) || k < 0 || k >= 3) return;
            carry.Untied[k] = true;
            Plugin.Log.LogInfo(string.Format("[AngelColgante] Jugador {0}: hilo {1} desatado", player, k));
            // Only the server decides the release, once every tie in use is untied.
            if (AngelNet.IsServer)
            {
                bool all = true;
                for (int i = 0; i < carry.Ties; i++)
                    if (!carry.Untied[i]) all = false;
                if (all) ServerRelease(player, true);
            }
        }

        internal static void ServerRelease(int player, bool safe)
        {
            if (!carries.ContainsKey(player)) return;
            serverMarks.Remove(player);
            // The released player gets 20 s of immunity from new marks.
            serverMarkCooldown[player] = Time.time + 20f;
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.Release, Index = player, Detail = safe ? 1 : 0 }, false);
        }

        internal static void OnRelease(int player, int safe)
        {
            if (!carries.TryGetValue(player, out Carry carry)) return;
            carries.Remove(player);
            foreach (LineRenderer line in carry.Lines)
                if (line != null) Destroy(line.gameObject);
            // Only a drop, not a self-release, is tracked so the corpse can be hung if the fall
            // kills.
            if (safe == 0) dropped[player] = Time.time;
            Plugin.Log.LogInfo(string.Format("[AngelColgante] Jugador {0} liberado ({1}, altura {2:0.0} m)",
                player, safe != 0 ? "se desato" : "lo solto", carry.Lift));
            if (player == AngelNet.LocalIndex && Instance != null)
            {
                PlayerControllerB local = Local;
                if (local != null) local.disableMoveInput = false;
                Instance.wasCarried = false;
                // A self-release grants 10 s of fall protection when SafeFall is enabled. A drop
                // grants none.
                Instance.safeFallUntil = safe != 0 && Plugin.SafeFall.Value ? Time.time + 10f : 0f;
            }
        }

        private static void TiePoints(Carry c, int k, out Vector3 p0, out Vector3 p1)
        {
            PlayerControllerB who = AngelNet.Player(c.Player);
            // If the player cannot be resolved, the tie starts from the capture point.
            Vector3 basePos = who != null ? who.transform.position : c.Start;
            // Tie offsets rotate with the yaw captured at the grab, not with the current facing.
            Quaternion turn = Quaternion.Euler(0f, c.Yaw, 0f);
            Vector3 offset;
            switch (k)
            {
                // Slots 0 and 1 sit at left and right shoulder height, and slot 2 is higher and
                // centred.
                case 0: offset = new Vector3(-0.42f, 1.05f, 0.3f); break;
                case 1: offset = new Vector3(0.42f, 1.05f, 0.3f); break;
                default: offset = new Vector3(0f, 1.3f, 0.34f); break;
            }
            p0 = basePos + turn * offset;
            AngelEnemy angel = AngelEnemy.Find(c.AngelId);
            // Without the angel, the tie points 3 m straight up from the player.
            p1 = angel != null ? angel.TieAnchor(k) : basePos + Vector3.up * 3f;
        }

        private void DrawCarries()
        {
            foreach (Carry carry in carries.Values)
            {
                for (int k = 0; k < carry.Ties; k++)
                {
                    LineRenderer line = carry.Lines[k];
                    if (line == null) continue;
                    bool tied = carry.IsTied(k);
                    line.enabled = tied;
                    if (tied)
                    {
                        TiePoints(carry, k, out Vector3 p0, out Vector3 p1);
                        line.SetPosition(0, p0);
                        line.SetPosition(1, p1);
                    }
                }
            }
        }

        private void LocalCarryMove()
        {
            PlayerControllerB local = Local;
            if (local == null) return;
            int me = (int)local.playerClientId;
            if (carries.TryGetValue(me, out Carry carry) && !local.isPlayerDead)
            {
                wasCarried = true;
                // Cada hilo que muerde quita vida.
                while (localHits < carry.Ties && carry.Elapsed >= 0.3f + localHits * 0.5f)
                {
                    localHits++;
                    local.DamagePlayer(Mathf.Max(0, Plugin.Damage.Value), true, true, CauseOfDeath.Strangulation, 0, false, default(Vector3));
                    // If a bite kills, the player is not pinned any further.
                    if (local.isPlayerDead) return;
                }
                local.disableMoveInput = true;
                // The victim is pinned every frame above the capture point, and fall state is
                // zeroed so the lift never builds fall damage.
                local.transform.position = carry.Start + Vector3.up * carry.Lift;
                local.fallValue = 0f;
                local.fallValueUncapped = 0f;
                local.takingFallDamage = false;
                local.externalForces = Vector3.zero;
            }
            else if (wasCarried)
            {
                wasCarried = false;
                local.disableMoveInput = false;
            }
            if (safeFallUntil > 0f && !local.isPlayerDead)
            {
                if (Time.time > safeFallUntil
                    || (local.thisController != null && local.thisController.isGrounded && Time.time > safeFallUntil - 9.5f))
                {
                    safeFallUntil = 0f;
                    return;
                }
                // The fall speed the game reads is capped at -20 while protected, and fall damage
                // is suppressed.
                local.fallValueUncapped = Mathf.Max(local.fallValueUncapped, -20f);
                local.takingFallDamage = false;
            }
        }

        private void LocalUntie()
        {
            PlayerControllerB local = Local;
            if (local == null || local.isPlayerDead || !carries.TryGetValue((int)local.playerClientId, out Carry carry)
                || carry.Elapsed < carry.AttachDuration)
            {
                if (untieTarget >= 0 || fillShown) SetFill(0f);
                untieTarget = -1;
                return;
            }
            Transform cam = local.gameplayCamera.transform;
            int target = -1;
            // A thread is a candidate only within 22° of the view. Each one is sampled at 13
            // points from the player to the anchor.
            float bestAngle = 22f;
            for (int k = 0; k < carry.Ties; k++)
            {
                if (!carry.IsTied(k)) continue;
                TiePoints(carry, k, out Vector3 p0, out Vector3 p1);
                for (int step = 0; step <= 12; step++)
                {
                    Vector3 point = Vector3.Lerp(p0, p1, step / 12f);
                    float angle = Vector3.Angle(cam.forward, point - cam.position);
                    // Un poco de preferencia por el hilo que ya se estaba mirando.
                    if (k == untieTarget) angle -= 8f;
                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        target = k;
                    }
                }
            }
            // After looking away, the target is kept for 0.4 s.
            if (target < 0 && untieTarget >= 0 && carry.IsTied(untieTarget) && Time.time - lastOnTarget < 0.4f)
                target = untieTarget;
            if (target >= 0) lastOnTarget = Time.time;
            if (target != untieTarget)
            {
                untieTarget = target;
                if (target >= 0) Plugin.Log.LogInfo(string.Format("[AngelColgante] Mirando el hilo {0}", target));
            }
            bool pressed = false;
            try
            {
                pressed = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact", false)?.IsPressed() ?? false;
            }
            catch { }
            try
            {
                if (!pressed && Keyboard.current != null) pressed = Keyboard.current.eKey.isPressed;
            }
            catch { }
            float needed = Mathf.Max(0.1f, Plugin.UntieSeconds.Value);
            // Threads not being worked lose progress at half the hold rate, so partial progress
            // fades away.
            for (int k = 0; k < 3; k++)
                if (!pressed || k != target)
                    untieProg[k] = Mathf.Max(0f, untieProg[k] - Time.deltaTime * 0.5f);
            if (pressed && target >= 0)
            {
                if (untieProg[target] == 0f) Plugin.Log.LogInfo(string.Format("[AngelColgante] Desatando el hilo {0}", target));
                untieProg[target] += Time.deltaTime;
                // The fill is the fraction held. For example, 1 s held with UntieSeconds 2 gives
                // 0.5.
                SetFill(untieProg[target] / needed);
                if (untieProg[target] >= needed)
                {
                    carry.Untied[target] = true;
                    // The tie is flagged locally first. The server may still refuse the Untie if
                    // the tie has not bitten yet.
                    AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Untie, Index = target });
                    untieProg[target] = 0f;
                    untieTarget = -1;
                    SetFill(0f);
                }
            }
            else if (fillShown)
            {
                SetFill(0f);
            }
        }

        private void SetFill(float fill)
        {
            // fillShown lets later frames clear the HUD fill only when it was actually showing.
            fillShown = fill > 0f;
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud != null && hud.holdInteractionFillAmount != null)
                    hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(fill);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Cadáveres colgados
        // ---------------------------------------------------------------
        private void CheckDroppedDeaths()
        {
            if (dropped.Count == 0) return;
            List<int> done = null;
            foreach (KeyValuePair<int, float> entry in dropped)
            {
                PlayerControllerB who = AngelNet.Player(entry.Key);
                // A dropped player is tracked for 15 s. A death after that does not hang the
                // corpse.
                if (who == null || Time.time - entry.Value > 15f)
                {
                    (done ??= new List<int>()).Add(entry.Key);
                }
                else if (who.isPlayerDead && who.deadBody != null)
                {
                    (done ??= new List<int>()).Add(entry.Key);
                    if (Plugin.HangCorpse.Value) HangBody(who.deadBody);
                }
            }
            if (done != null)
                foreach (int player in done) dropped.Remove(player);
        }

        private void HangBody(DeadBodyInfo body)
        {
            try
            {
                Rigidbody neck = null;
                // Names are tried in order of preference. The first body part matching the
                // earliest name wins.
                foreach (string part in new[] { "neck", "head", "spine.004", "spine.003" })
                {
                    foreach (Rigidbody rb in body.bodyParts)
                    {
                        if (rb != null && rb.name.ToLowerInvariant().Contains(part))
                        {
                            neck = rb;
                            break;
                        }
                    }
                    if (neck != null) break;
                }
                // With no matching name, the first body part is used.
                if (neck == null && body.bodyParts.Length != 0) neck = body.bodyParts[0];
                if (neck == null) return;
                var names = new List<string>();
                foreach (Rigidbody rb in body.bodyParts)
                    if (rb != null) names.Add(rb.name);
                Plugin.Log.LogInfo("[AngelColgante] Colgando el cadaver de " + neck.name + " (partes: " + string.Join(", ", names) + ")");
                Vector3 pos = neck.position;
                float ground = AngelEnemy.GroundAt(pos, pos.y + 2f);
                Transform anchor = new GameObject("AngelSoga").transform;
                // The anchor hangs the body from 2 m above the ground under the neck.
                anchor.position = new Vector3(pos.x, ground + 2f, pos.z);
                // The game's own attach fields hold the limb at the anchor, and
                // matchPositionExactly keeps it fixed there.
                body.attachedLimb = neck;
                body.attachedTo = anchor;
                body.matchPositionExactly = true;
                LineRenderer line = AngelAssets.NewLine("AngelSogaHilo", transform, Mathf.Max(0.008f, Plugin.ThreadWidth.Value));
                hanged.Add(new Hanged { Body = body, Anchor = anchor, Neck = neck, Line = line });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[AngelColgante] No se pudo colgar el cadaver: " + e.Message);
            }
        }

        private void DrawHanged()
        {
            for (int i = hanged.Count - 1; i >= 0; i--)
            {
                Hanged h = hanged[i];
                // Hanging stops once the body is gone, deactivated, or attached to something else.
                if (h.Body == null || h.Neck == null || h.Body.deactivated || h.Body.attachedTo != h.Anchor)
                {
                    if (h.Line != null) Destroy(h.Line.gameObject);
                    if (h.Anchor != null) Destroy(h.Anchor.gameObject);
                    hanged.RemoveAt(i);
                }
                else
                {
                    h.Line.SetPosition(0, h.Neck.position);
                    // The rope is drawn 220 m up from the anchor.
                    h.Line.SetPosition(1, h.Anchor.position + Vector3.up * 220f);
                }
            }
        }

        // ---------------------------------------------------------------
        // Haz de luz de la llegada
        // ---------------------------------------------------------------
        internal static void OnBeam(Vector3 ground, float seconds)
        {
            if (Instance == null) return;
            var root = new GameObject("AngelHazDeLuz");
            root.transform.position = ground;
            GameObject column = AngelAssets.NewMeshObject("Columna", root.transform, AngelAssets.BeamMesh, AngelAssets.Beam, false);
            column.transform.localScale = new Vector3(2.2f, 220f, 2.2f);
            Light lamp = AngelAssets.NewLight("LuzHaz", root.transform, HDLightTypeAndShape.ConeSpot, new Color(1f, 0.93f, 0.78f), 30000f, 140f);
            if (lamp != null)
            {
                lamp.transform.localPosition = Vector3.up * 90f;
                lamp.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                lamp.spotAngle = 12f;
            }
            Instance.beams.Add((root, Time.time, seconds, lamp, column.GetComponent<MeshRenderer>()));
            PlayBell(ground + Vector3.up * 20f);
            Plugin.Log.LogInfo(string.Format("[AngelColgante] Haz de luz en {0}", ground));
        }

        private void UpdateBeams()
        {
            for (int i = beams.Count - 1; i >= 0; i--)
            {
                var beam = beams[i];
                // t is the fraction of the beam's life, from 0 to 1.
                float t = (Time.time - beam.Born) / beam.Seconds;
                if (beam.Root == null || t >= 1f)
                {
                    if (beam.Root != null) Destroy(beam.Root);
                    beams.RemoveAt(i);
                    continue;
                }
                // Aparece en 1,5 s y se apaga en el último 30 %.
                float fade = Mathf.Clamp01((Time.time - beam.Born) / 1.5f) * Mathf.Clamp01((1f - t) / 0.3f);
                if (beam.Renderer != null)
                {
                    beam.Renderer.GetPropertyBlock(mpb);
                    mpb.SetColor("_UnlitColor", new Color(1f, 0.93f, 0.75f, 0.22f * fade));
                    beam.Renderer.SetPropertyBlock(mpb);
                }
                if (beam.Lamp != null) beam.Lamp.intensity = 30000f * fade;
            }
        }

        /// <summary>Distancia mínima entre los segmentos p1-q1 y p2-q2.</summary>
        private static float SegSegDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float len1 = Vector3.Dot(d1, d1);
            float len2 = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            // Both segments are points, so the result is the point-to-point distance.
            if (len1 <= 1e-06f && len2 <= 1e-06f) return r.magnitude;
            float s, t;
            // Only the first segment is a point, so the nearest point is found on the second.
            if (len1 <= 1e-06f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / len2);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                // Only the second segment is a point, so the nearest point is found on the first.
                if (len2 <= 1e-06f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / len1);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = len1 * len2 - b * b;
                    // Parallel segments give a zero denominator, so s starts at 0 and t is then
                    // clamped below.
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * len2) / denom) : 0f;
                    t = (b * s + f) / len2;
                    // If t falls outside the second segment, it is clamped and s is recomputed for
                    // that end.
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / len1);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / len1);
                    }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }

        private class ThreadInfo
        {
            internal int Id;
            internal Vector3 Bottom;
            internal float TopY;
            internal LineRenderer Line;
            internal float TouchSent;
            internal float Born;
        }

        private class MarkInfo
        {
            internal float Expire;
            internal GameObject Halo;
            internal Light HaloLight;
            /// <summary>
            /// -1 marks the head height as unset.
            /// </summary>
            internal float HeadY = -1f;
        }

        internal class Carry
        {
            internal int Player;
            internal ulong AngelId;
            internal Vector3 Start;
            internal float Yaw;
            internal float StartTime;
            internal int Ties;
            internal bool[] Untied = new bool[3];
            internal LineRenderer[] Lines = new LineRenderer[3];

            internal float Elapsed => Time.time - StartTime;
            // Cada hilo tarda 0,3 s más medio segundo por hilo en atar.
            internal float AttachDuration => 0.3f + Ties * 0.5f;
            /// <summary>
            /// Lift only starts after the attach phase. For example, 3 ties at 3.8 s with LiftSpeed
            /// 2 gives (3.8 − 1.8) · 2 = 4 m.
            /// </summary>
            internal float Lift => Mathf.Max(0f, Elapsed - AttachDuration) * Plugin.LiftSpeed.Value;

            internal int TiedCount(int k) => Elapsed >= 0.3f + k * 0.5f ? 1 : 0;
            /// <summary>
            /// A tie holds only when its slot is in use, it has bitten, and it has not been untied.
            /// </summary>
            internal bool IsTied(int k) => k < Ties && !Untied[k] && Elapsed >= 0.3f + k * 0.5f;
        }

        private class Hanged
        {
            internal DeadBodyInfo Body;
            internal Transform Anchor;
            internal Rigidbody Neck;
            internal LineRenderer Line;
        }
    }
}
