/*
 * Runs the angel event's world effects: vertical threads, halos over marked players, a light beam
 * where the angel will come down, tie lines binding a grabbed player, and hanged corpses. Methods
 * prefixed Server decide what happens and broadcast packets through AngelNet. The matching On
 * handlers apply those packets on each receiving peer and keep the static dictionaries threads,
 * marks and carries in step. Local methods read the local player's input and position and send
 * requests to the server, which checks them and rebroadcasts. One instance drives the per-frame
 * work from Update and LateUpdate, and ClearAll resets everything when the ship phase begins.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace AngelColgante;

/// <summary>
/// Hilos, marcas con halo, haz de luz, ataduras y cadaveres colgados (servidor ordena, clientes dibujan);
/// decide el dia del avistamiento y crea el angel.
/// </summary>
internal class AngelDirector : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; static handlers that need the instance lists (fading,
    /// beams, hanged) return early or skip that work while it is null.
    /// </summary>
    internal static AngelDirector Instance;

    // ================= HILOS =================

    private class ThreadInfo
    {
        /// <summary>
        /// Key shared by server and clients, taken from nextThreadId on the server.
        /// </summary>
        internal int Id;
        /// <summary>
        /// Ground end of the thread; its x/z is the axis that the touch and cut tests measure
        /// against.
        /// </summary>
        internal Vector3 Bottom;
        /// <summary>
        /// Height of the upper end; the line runs straight up from Bottom to (Bottom.x, TopY,
        /// Bottom.z).
        /// </summary>
        internal float TopY;
        internal LineRenderer Line;
        internal float TouchSent;     // ultimo aviso de contacto enviado por este hilo
        /// <summary>
        /// Local Time.time when the add packet was handled; the server's expiry check compares its
        /// own copy of this value.
        /// </summary>
        internal float Born;
    }

    /// <summary>
    /// Each peer fills this from ThreadAdd packets and empties it on ThreadRemove packets or
    /// ClearAll.
    /// </summary>
    private static readonly Dictionary<int, ThreadInfo> threads = new();
    /// <summary>
    /// Starts at 1 and only ServerAddThread increments it; ClearAll does not reset it, so ids keep
    /// growing across rounds in one session.
    /// </summary>
    private static int nextThreadId = 1;
    internal static int ThreadCount => threads.Count;

    internal static void ServerAddThread(Vector3 bottom, float topY)
    {
        // Only broadcasts; within this class a thread enters the dictionary only through
        // OnThreadAdd, so the server's list fills through the same path as everyone else's.
        AngelNet.Broadcast(new AngelNet.Packet
        {
            Type = AngelNet.MessageType.ThreadAdd, Index = nextThreadId++, Position = bottom, Scalar = topY
        });
    }

    private static void ServerExpireThreads()
    {
        // Lifetime is floored at 10 s: a configured 4 becomes 10, while 60 stays 60.
        var life = Mathf.Max(10f, Plugin.ThreadLife.Value);
        // Ids are collected first and the removals are broadcast after the loop, so threads is not
        // changed while the foreach runs over it; the list is created lazily, so frames with
        // nothing expired allocate nothing.
        List<int> old = null;
        foreach (var t in threads.Values)
            if (Time.time - t.Born > life)
                (old ??= new List<int>()).Add(t.Id);
        if (old == null) return;
        // Detail 2 marks the removal as an expiry, which OnThreadRemove fades out instead of
        // destroying at once.
        foreach (var id in old)
            AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ThreadRemove, Index = id, Detail = 2 });
    }

    internal static void OnThreadAdd(int id, Vector3 bottom, float topY)
    {
        // A repeated id is ignored so a duplicate packet does not create a second line; without an
        // instance there is no parent transform, so the packet is dropped.
        if (threads.ContainsKey(id) || Instance == null) return;
        var line = AngelAssets.NewLine("AngelHilo" + id, Instance.transform, Plugin.ThreadWidth.Value);
        line.SetPosition(0, bottom);
        line.SetPosition(1, new Vector3(bottom.x, topY, bottom.z));
        threads[id] = new ThreadInfo { Id = id, Bottom = bottom, TopY = topY, Line = line, Born = Time.time };
    }

    internal static void OnThreadRemove(int id, int reason)
    {
        // An unknown id means the thread was already removed or wiped by ClearAll, so the call
        // does nothing.
        if (!threads.TryGetValue(id, out var t)) return;
        threads.Remove(id);
        // The Unity null check also catches a line object that was already destroyed.
        if (t.Line == null) return;
        // Reason 2 (expired) hands the line to the fade list with its start time and current
        // width; reasons 1 (touched) and 0 (cut) destroy it right away.
        if (reason == 2 && Instance != null) Instance.fading.Add((t.Line, Time.time, t.Line.widthMultiplier));
        else Destroy(t.Line.gameObject);
    }

    /// <summary>
    /// Each entry holds the line, the Time.time its fade began and its width multiplier at that
    /// moment.
    /// </summary>
    private readonly List<(LineRenderer line, float t0, float w0)> fading = new();
    /// <summary>
    /// One property block is reused by threads, halos and beams to avoid allocating per frame;
    /// Awake creates it before any of those draw methods run.
    /// </summary>
    private MaterialPropertyBlock mpb;
    /// <summary>
    /// Duration of the expiry fade; for example, 1.5 s into a fade the strength a is 0.5.
    /// </summary>
    private const float ThreadFadeSeconds = 3f;

    private void Awake()
    {
        Instance = this;
        mpb = new MaterialPropertyBlock();
    }

    private void OnDestroy()
    {
        // AudioListener.volume is global and outlives this object, so an active duck is undone
        // here.
        if (ducking) AudioListener.volume = 1f;
        ClearAll();
        if (Instance == this) Instance = null;
    }

    private void UpdateFading()
    {
        // Iterates backwards so RemoveAt does not skip the following entry.
        for (var i = fading.Count - 1; i >= 0; i--)
        {
            var (line, t0, w0) = fading[i];
            // Example: fade started at t0 = 10 and now is 11.5, so a = 0.5 and the width becomes
            // w0 × Lerp(0.3, 1, 0.5) = 0.65 × w0.
            var a = 1f - (Time.time - t0) / ThreadFadeSeconds;
            // The line may already be destroyed, for instance by ClearAll; such entries are
            // dropped along with fully faded ones.
            if (line == null || a <= 0f)
            {
                if (line != null) Destroy(line.gameObject);
                fading.RemoveAt(i);
                continue;
            }
            // GetPropertyBlock reloads the shared block from this renderer, so values set for
            // another renderer do not carry over.
            line.GetPropertyBlock(mpb);
            mpb.SetColor("_UnlitColor", AngelAssets.ThreadColor(a));
            line.SetPropertyBlock(mpb);
            line.widthMultiplier = w0 * Mathf.Lerp(0.3f, 1f, a);
        }
    }

    /// <summary>El propio jugador toca un hilo: avisa al servidor.</summary>
    private void LocalTouchCheck()
    {
        var p = Local;
        // Dead or uncontrolled players, and frames with no threads, do no touch test.
        if (p == null || p.isPlayerDead || !p.isPlayerControlled || threads.Count == 0) return;
        // A player who is being carried cannot trigger threads.
        if (carries.ContainsKey((int)p.playerClientId)) return;
        var pos = p.transform.position;
        foreach (var t in threads.Values)
        {
            // Each thread waits 1.5 s between touch reports, so standing inside it does not flood
            // the server; TouchSent is kept only on this peer.
            if (Time.time - t.TouchSent < 1.5f) continue;
            var dx = pos.x - t.Bottom.x;
            var dz = pos.z - t.Bottom.z;
            // Horizontal radius of 0.45 m: dx = dz = 0.3 gives 0.18, which is within 0.2025 and
            // counts as a touch.
            if (dx * dx + dz * dz > 0.45f * 0.45f) continue;
            // Feet must be no higher than the top and no more than 2 m below the bottom, that is y
            // within [Bottom.y − 2, TopY].
            if (pos.y > t.TopY || pos.y + 2f < t.Bottom.y) continue;
            t.TouchSent = Time.time;
            Plugin.Log.LogInfo($"[AngelColgante] Tocaste el hilo {t.Id}");
            AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Touch, Index = t.Id });
            // At most one touch is reported per frame.
            return;
        }
    }

    internal static void ServerOnTouch(int player, int id)
    {
        // A negative player slot or an id that is already gone is ignored.
        if (player < 0 || !threads.TryGetValue(id, out var t)) return;
        // The bell sounds at the toucher's position, or at the thread's foot if that player cannot
        // be found.
        var bell = AngelNet.Player(player)?.transform.position ?? t.Bottom;
        // Detail 1 makes every peer destroy the line immediately instead of fading it.
        AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ThreadRemove, Index = id, Detail = 1 });
        // ring: true plays the bell and refreshes the expiry even when the player is already
        // marked.
        ServerMark(player, bell, ring: true, why: Localizer.Translate("tocar un hilo", "touched a thread"));
    }

    // ================= CORTE =================

    /// <summary>Golpe del jugador local contra los hilos; los de las ataduras mandan a la
    /// victima (Detail = su slot).</summary>
    internal static void LocalSwing(PlayerControllerB holder)
    {
        // Only the local player's own swing is tested here; other players' swings are tested on
        // their own clients.
        if (holder == null || holder != Local || holder.gameplayCamera == null) return;
        var cam = holder.gameplayCamera.transform;
        var a0 = cam.position;
        // The swing is a 2.2 m segment straight out from the camera.
        var a1 = cam.position + cam.forward * 2.2f;
        foreach (var t in threads.Values)
        {
            var b0 = t.Bottom;
            // The thread segment is capped 2.5 m above the camera, so a tall thread is only hit
            // within reach of the player.
            var b1 = new Vector3(t.Bottom.x, Mathf.Min(t.TopY, cam.position.y + 2.5f), t.Bottom.z);
            // Two segments closer than 0.55 m count as a hit.
            if (SegSegDistance(a0, a1, b0, b1) >= 0.55f) continue;
            Plugin.Log.LogInfo($"[AngelColgante] Cortaste el hilo {t.Id}");
            // Detail −1 tells the server this is a world thread, not a tie.
            AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Cut, Index = t.Id, Detail = -1 });
            // One cut per swing; world threads are checked before ties, so they take priority.
            return;
        }
        foreach (var kv in carries)
        {
            var c = kv.Value;
            // The ties of every carry are tested, including those binding the local player.
            for (var k = 0; k < c.Ties; k++)
            {
                if (!c.IsTied(k)) continue;
                TiePoints(c, k, out var h0, out var h1);
                if (SegSegDistance(a0, a1, h0, h1) >= 0.55f) continue;
                Plugin.Log.LogInfo($"[AngelColgante] Cortaste el hilo {k} que ataba al jugador {c.Player}");
                // Marked untied locally at once so the line hides before the server's Untied
                // packet comes back.
                c.Untied[k] = true;
                // Here Index is the tie number and Detail the bound player's slot.
                AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Cut, Index = k, Detail = c.Player });
                return;
            }
        }
    }

    internal static void ServerOnCut(int player, int id, int victim)
    {
        // A negative victim means a world thread; Detail 0 makes peers destroy it immediately.
        if (victim < 0)
        {
            if (threads.ContainsKey(id))
                AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ThreadRemove, Index = id, Detail = 0 });
        }
        else ServerOnUntie(victim, id);
    }

    // ================= DIA DEL AVISTAMIENTO (SERVIDOR) =================

    private bool dayDecided;
    /// <summary>
    /// Rolled once per landing when dayDecided is first set.
    /// </summary>
    private bool spawnToday;
    /// <summary>
    /// Stops a second spawn on the same day.
    /// </summary>
    private bool spawnedToday;
    /// <summary>
    /// Game hour, in the same scale as CurrentHour, at or after which the angel may appear.
    /// </summary>
    private float spawnHour;
    /// <summary>
    /// Time.time of the first landed frame; 0 means not landed yet.
    /// </summary>
    private float landedTime;

    private void Update()
    {
        var sor = StartOfRound.Instance;
        if (sor == null) return;

        // On the change into ship phase everything is cleared, including dayDecided, so the next
        // landing rolls again.
        if (sor.inShipPhase && !wasInShipPhase) ClearAll();
        wasInShipPhase = sor.inShipPhase;

        // Spawning, mark expiry and thread expiry are decided only on the server.
        if (AngelNet.IsServer)
        {
            ServerSpawner(sor);
            ServerMarks(sor);
            ServerExpireThreads();
        }

        // These run on every peer, the host included.
        LocalTouchCheck();
        CheckDroppedDeaths();
        LocalUnhangCheck();
        UpdateBeams();
        UpdateFading();
    }

    /// <summary>
    /// LateUpdate runs after every Update of the frame; LocalCarryMove comes before DrawCarries so
    /// the tie lines use this frame's pinned position.
    /// </summary>
    private void LateUpdate()
    {
        LocalCarryMove();
        LocalUntie();
        DrawCarries();
        DrawHalos();
        DuckGameAudio();
        DrawHanged();
    }

    private static float CurrentHour()
    {
        var tod = TimeOfDay.Instance;
        // Example: normalizedTimeOfDay 0.5 with 18 hours gives 6 + 9 = 15. Without TimeOfDay it
        // returns 0, which stays below any positive spawnHour.
        return tod == null ? 0f : 6f + tod.normalizedTimeOfDay * tod.numberOfHours;
    }

    private static bool MoonAllowed(SelectableLevel level)
    {
        // The filter is a comma-separated list of case-insensitive substrings; blank means every
        // moon is allowed.
        var filter = Plugin.Moons.Value;
        if (string.IsNullOrWhiteSpace(filter)) return true;
        foreach (var part in filter.Split(','))
        {
            var f = part.Trim();
            // Example: with "alpha, beta" a planet named "Beta Station" matches on "beta"; empty
            // entries such as those from ",," are skipped.
            if (f.Length > 0 && level.PlanetName.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    private void ServerSpawner(StartOfRound sor)
    {
        // Resetting landedTime while in orbit or not landed restarts the post-landing wait on the
        // next landing.
        if (sor.inShipPhase || !sor.shipHasLanded) { landedTime = 0f; return; }
        // 0 is the not-yet-landed sentinel, so the first landed frame records the time.
        if (landedTime == 0f) landedTime = Time.time;

        var level = sor.currentLevel;
        // Levels without a clock or without enemy spawning never get an angel.
        if (level == null || !level.planetHasTime || !level.spawnEnemiesAndScrap) return;

        // The roll happens once per landing; ClearAll resets dayDecided when the ship phase
        // begins.
        if (!dayDecided)
        {
            dayDecided = true;
            spawnedToday = false;
            // Test mode always spawns; otherwise the moon must pass the filter and a roll must
            // beat Chance clamped to 0..1.
            spawnToday = Plugin.TestMode.Value ||
                         (MoonAllowed(level) && UnityEngine.Random.value < Mathf.Clamp01(Plugin.Chance.Value));
            // Example: SpawnHour 14 and SpawnWindow 3 give a random hour from 14 to 17; a negative
            // window counts as 0, and test mode uses hour 0.
            spawnHour = Plugin.TestMode.Value
                ? 0f
                : Plugin.SpawnHour.Value + UnityEngine.Random.Range(0f, Mathf.Max(0f, Plugin.SpawnWindow.Value));
            Plugin.Log.LogInfo($"[AngelColgante] Luna {level.PlanetName}: " +
                               (spawnToday ? $"aparecera a las {spawnHour:0.00} h" : "no aparece hoy") +
                               $" (hora actual {CurrentHour():0.00}, horas del dia {TimeOfDay.Instance?.numberOfHours})");
        }

        if (!spawnToday || spawnedToday) return;
        if (CurrentHour() < spawnHour) return;
        // The spawn also waits 10 s after landing (20 s in test mode), even once the hour is
        // reached.
        if (Time.time - landedTime < (Plugin.TestMode.Value ? 20f : 10f)) return;
        spawnedToday = true;

        ServerSpawnAngel(sor);
    }

    internal static void ServerSpawnAngel(StartOfRound sor)
    {
        var rm = RoundManager.Instance;
        // With no round manager or no registered enemy type, nothing spawns.
        if (rm == null || AngelEnemy.Type == null) return;

        // Punto lejos de la nave: un nodo exterior a mas de 45 m si lo hay
        var ship = sor.elevatorTransform.position;
        // Fallback point used only when the level has no outside AI nodes.
        var target = ship + new Vector3(40f, 0f, 40f);
        var nodes = rm.outsideAINodes;
        if (nodes is { Length: > 0 })
        {
            var far = new List<GameObject>();
            foreach (var n in nodes)
                if (n != null && Vector3.Distance(n.transform.position, ship) > 45f) far.Add(n);
            // A random node more than 45 m from the ship is picked; if none is that far, any node
            // is used.
            target = (far.Count > 0 ? far[UnityEngine.Random.Range(0, far.Count)] : nodes[UnityEngine.Random.Range(0, nodes.Length)]).transform.position;
        }
        // The target's height comes from AngelEnemy.GroundAt, probing from 50 m above it.
        target.y = AngelEnemy.GroundAt(target, target.y + 50f);

        // El haz llega a todos antes de que el angel cruce el cielo
        AngelNet.Broadcast(new AngelNet.Packet
        {
            Type = AngelNet.MessageType.Beam, Position = target, Scalar = 16f
        });

        // The angel spawns PatrolHeight + RingDrop + 70 m above the beam's foot.
        var spawnPos = target + Vector3.up * (Plugin.PatrolHeight.Value + AngelEnemy.RingDrop + 70f);
        rm.SpawnEnemyGameObject(spawnPos, 0f, -1, AngelEnemy.Type);
        Plugin.Log.LogInfo($"[AngelColgante] Haz de luz en {target}, angel creado en {spawnPos}");
    }

    // ================= CADAVERES COLGADOS =================

    /// <summary>Jugadores soltados desde el aire: si mueren al caer, se cuelga su cuerpo.</summary>
    private static readonly Dictionary<int, float> dropped = new();

    /// <summary>
    /// Untie progress in seconds for each of the local player's three possible ties.
    /// </summary>
    private readonly float[] untieProg = new float[3];
    /// <summary>
    /// −1 means the local player is not looking at any tie.
    /// </summary>
    private int untieTarget = -1;

    private void CheckDroppedDeaths()
    {
        if (dropped.Count == 0) return;
        List<int> remove = null;
        foreach (var kv in dropped)
        {
            var p = AngelNet.Player(kv.Key);
            // Entries last 15 s or until the player is gone; a death after that window does not
            // hang the body.
            if (p == null || Time.time - kv.Value > 15f)
            {
                (remove ??= new List<int>()).Add(kv.Key);
                continue;
            }
            // The entry is kept until the player is dead and the game has produced a body.
            if (!p.isPlayerDead || p.deadBody == null) continue;
            (remove ??= new List<int>()).Add(kv.Key);
            // The entry is removed whether or not HangCorpse is on.
            if (Plugin.HangCorpse.Value) HangBody(p.deadBody, kv.Key);
        }
        if (remove != null) foreach (var k in remove) dropped.Remove(k);
    }

    /// <summary>Cuelga el cadaver de una soga: el cuello (o la cabeza) queda enganchado a un punto fijo
    /// 2 m sobre el suelo.</summary>
    private void HangBody(DeadBodyInfo body, int player)
    {
        try
        {
            Rigidbody neck = null;
            // Name fragments are tried in order and the first one that matches any part wins, so a
            // "neck" part is chosen over a "head" part.
            foreach (var key in new[] { "neck", "head", "spine.004", "spine.003" })
            {
                foreach (var rb in body.bodyParts)
                    if (rb != null && rb.name.ToLowerInvariant().Contains(key)) { neck = rb; break; }
                if (neck != null) break;
            }
            // With no name match, the first body part is used.
            if (neck == null && body.bodyParts.Length > 0) neck = body.bodyParts[0];
            if (neck == null) return;
            var names = new List<string>();
            foreach (var rb in body.bodyParts) if (rb != null) names.Add(rb.name);
            Plugin.Log.LogInfo($"[AngelColgante] Colgando el cadaver de {neck.name} (partes: {string.Join(", ", names)})");
            var at = neck.position;
            // The anchor sits 2 m above the ground height found below the neck.
            var floor = AngelEnemy.GroundAt(at, at.y + 2f);
            var anchor = new GameObject("AngelSoga").transform;
            anchor.position = new Vector3(at.x, floor + 2f, at.z);
            // Pinning the limb to the anchor hangs the body; DrawHanged and OnUnhang treat
            // attachedTo == Anchor as "still hanging".
            body.attachedLimb = neck;
            body.attachedTo = anchor;
            body.matchPositionExactly = true;
            // Rope width is the thread width, floored at 0.008.
            var line = AngelAssets.NewLine("AngelSogaHilo", transform, Mathf.Max(0.008f, Plugin.ThreadWidth.Value));
            hanged.Add(new Hanged { Player = player, Body = body, Anchor = anchor, Neck = neck, Line = line });
        }
        catch (Exception e)
        {
            // On failure the exception is only logged and no entry is added.
            Plugin.Log.LogWarning("[AngelColgante] No se pudo colgar el cadaver: " + e.Message);
        }
    }

    /// <summary>Todos: soltar el cuerpo de ESE jugador (la soga corta).</summary>
    internal static void OnUnhang(int player)
    {
        var inst = Instance;
        if (inst == null) return;
        // The entry stays in hanged; DrawHanged sees the changed attachment and removes it in the
        // next LateUpdate.
        foreach (var h in inst.hanged)
        {
            if (h.Player != player || h.Body == null) continue;
            // The body is detached only while it is still fastened to this anchor, so an
            // attachment set by something else is left alone.
            if (h.Body.attachedTo == h.Anchor)
            {
                h.Body.attachedTo = null;
                h.Body.attachedLimb = null;
                h.Body.matchPositionExactly = false;
            }
            Plugin.Log.LogInfo($"[AngelColgante] Soga cortada: cuerpo del jugador {player}");
        }
    }

    /// <summary>Interactuar mirando de cerca un cuerpo colgado pide al servidor cortar la soga.</summary>
    private void LocalUnhangCheck()
    {
        var p = Local;
        // Nothing is checked without hanged bodies or a live local player with a camera.
        if (hanged.Count == 0 || p == null || p.isPlayerDead || p.gameplayCamera == null) return;
        var pressed = false;
        // The Interact action is read first and the E key is the fallback; exceptions are
        // swallowed so input problems do not stop Update.
        try { pressed = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact", false)?.WasPressedThisFrame() ?? false; }
        catch { }
        try { if (!pressed && Keyboard.current != null) pressed = Keyboard.current.eKey.wasPressedThisFrame; } catch { }
        if (!pressed) return;
        var cam = p.gameplayCamera.transform;
        foreach (var h in hanged)
        {
            if (h.Body == null || h.Neck == null || h.Body.attachedTo != h.Anchor) continue;
            foreach (var rb in h.Body.bodyParts)
            {
                if (rb == null) continue;
                var to = rb.position - cam.position;
                // Any body part within 3.2 m and 20° of the view direction counts as looking at
                // the corpse.
                if (to.magnitude >= 3.2f || Vector3.Angle(cam.forward, to) >= 20f) continue;
                // Index is the hanged player's slot; the request goes to the server.
                AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.UnhangReq, Index = h.Player });
                return;
            }
        }
    }

    private void DrawHanged()
    {
        for (var i = hanged.Count - 1; i >= 0; i--)
        {
            var h = hanged[i];
            // The entry is cleaned up once the body is gone, deactivated or no longer fastened to
            // its anchor, which includes the detach done by OnUnhang.
            if (h.Body == null || h.Neck == null || h.Body.deactivated || h.Body.attachedTo != h.Anchor)
            {
                if (h.Line != null) Destroy(h.Line.gameObject);
                if (h.Anchor != null) Destroy(h.Anchor.gameObject);
                hanged.RemoveAt(i);
                continue;
            }
            h.Line.SetPosition(0, h.Neck.position);
            // The rope runs from the neck to 220 m above the anchor.
            h.Line.SetPosition(1, h.Anchor.position + Vector3.up * 220f);
        }
    }

    /// <summary>
    /// One entry per hanged corpse on this peer; the Anchor and Line objects are owned by the entry
    /// and destroyed with it.
    /// </summary>
    private class Hanged
    {
        internal int Player;
        internal DeadBodyInfo Body;
        internal Transform Anchor;
        internal Rigidbody Neck;
        internal LineRenderer Line;
    }

    private readonly List<Hanged> hanged = new();

    // ================= MARCAS (SERVIDOR) =================

    private static readonly Dictionary<int, float> serverMarks = new();
    /// <summary>
    /// Time.time until which ServerMark ignores a player; ServerRelease sets it 20 s ahead.
    /// </summary>
    private static readonly Dictionary<int, float> serverMarkCooldown = new();

    /// <summary>Bajo techo: dentro del edificio, en la nave o con algo encima.</summary>
    internal static bool IsCovered(PlayerControllerB p)
    {
        // Being inside the building, the ship room or the elevator counts as covered without a
        // raycast.
        if (p.isInsideFactory || p.isInHangarShipRoom || p.isInElevator) return true;
        var sor = StartOfRound.Instance;
        // Otherwise a ray from 2.1 m above the feet, straight up for 150 m; any non-trigger hit
        // counts as a roof.
        return Physics.Raycast(p.transform.position + Vector3.up * 2.1f, Vector3.up, 150f,
            sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    internal static void ServerMark(int player, Vector3 bellPos, bool ring, string why)
    {
        var p = AngelNet.Player(player);
        // Missing, dead, uncontrolled or carried players are not marked.
        if (p == null || p.isPlayerDead || !p.isPlayerControlled || carries.ContainsKey(player)) return;
        // The cooldown after a release blocks new marks.
        if (serverMarkCooldown.TryGetValue(player, out var cd) && Time.time < cd) return;
        // An existing mark keeps its expiry unless ring is set, in which case it is refreshed.
        if (serverMarks.ContainsKey(player) && !ring) return;
        // The expiry is in server time; clients get only the duration and compute their own
        // expiry.
        serverMarks[player] = Time.time + Plugin.MarkSeconds.Value;
        Plugin.Log.LogInfo($"[AngelColgante] Jugador {player} ({p.playerUsername}) marcado por {why}");
        AngelNet.Broadcast(new AngelNet.Packet
        {
            Type = AngelNet.MessageType.Mark, Index = player, Scalar = Plugin.MarkSeconds.Value, Position = bellPos, Detail = ring ? 1 : 0
        });
    }

    /// <summary>
    /// The ClearMark broadcast is sent only if a mark was actually removed.
    /// </summary>
    internal static void ServerClearMark(int player)
    {
        if (!serverMarks.Remove(player)) return;
        AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.ClearMark, Index = player });
    }

    private static void ServerMarks(StartOfRound sor)
    {
        if (serverMarks.Count == 0) return;
        List<int> dead = null;
        foreach (var kv in serverMarks)
        {
            var p = AngelNet.Player(kv.Key);
            // Marks end when they expire or when the player is gone, dead or uncontrolled; the ids
            // are collected first because ServerClearMark removes from serverMarks.
            if (Time.time > kv.Value || p == null || p.isPlayerDead || !p.isPlayerControlled)
                (dead ??= new List<int>()).Add(kv.Key);
        }
        if (dead == null) return;
        foreach (var d in dead)
        {
            Plugin.Log.LogInfo($"[AngelColgante] Termina la marca del jugador {d}");
            ServerClearMark(d);
        }
    }

    /// <summary>Objetivo: el marcado a la intemperie que antes expira; si no hay, uno cubierto.</summary>
    internal static int ServerChooseTarget(out bool covered)
    {
        // Uncovered players win over covered ones, and in each group the earliest expiry wins.
        // Example: A uncovered expiring at 30 and B covered expiring at 20 gives A. Returns −1
        // when no one qualifies, and covered is true only when a covered player is returned.
        covered = false;
        int fresh = -1, cov = -1;
        var freshAt = float.MaxValue;
        var covAt = float.MaxValue;
        foreach (var kv in serverMarks)
        {
            var p = AngelNet.Player(kv.Key);
            if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;
            // Players already being carried are not chosen.
            if (carries.ContainsKey(kv.Key)) continue;
            if (IsCovered(p))
            {
                if (kv.Value >= covAt) continue;
                covAt = kv.Value;
                cov = kv.Key;
            }
            else if (kv.Value < freshAt)
            {
                freshAt = kv.Value;
                fresh = kv.Key;
            }
        }
        if (fresh >= 0) return fresh;
        covered = cov >= 0;
        return cov;
    }

    // ================= HALOS: RESUELVEN TODOS =================

    private class MarkInfo
    {
        /// <summary>
        /// Local Time.time at which the halo should go, set from the duration in the mark packet.
        /// </summary>
        internal float Expire;
        internal GameObject Halo;
        internal Light HaloLight;
        /// <summary>
        /// True for the local player's own halo, which is dimmer, smaller in range and sits higher.
        /// </summary>
        internal bool Own;
        /// <summary>
        /// −1 means not measured yet, so the first frame takes the head height directly instead of
        /// smoothing toward it.
        /// </summary>
        internal float HeadY = -1f;
    }

    private static readonly Dictionary<int, MarkInfo> marks = new();

    internal static void OnMark(int player, float seconds, Vector3 bellPos, int ring)
    {
        // The bell sounds even when an existing mark is only refreshed.
        if (ring != 0) PlayBell(bellPos);
        // The halo and light are created once per player; later marks only push back the expiry.
        if (!marks.TryGetValue(player, out var m))
        {
            m = new MarkInfo { Own = player == AngelNet.LocalIndex };
            // No parent; DrawHalos places it over the player every frame.
            m.Halo = AngelAssets.NewMeshObject("AngelHaloJugador", null, AngelAssets.TorusMesh, AngelAssets.Halo, false);
            m.Halo.transform.localScale = Vector3.one * 0.3f;
            m.HaloLight = AngelAssets.NewLight("LuzHalo", m.Halo.transform, HDLightTypeAndShape.Point,
                new Color(1f, 0.85f, 0.45f),
                HaloLightLumens(m.Own),
                m.Own ? 2.5f : 3.5f);
            // The light sits at the halo's centre.
            if (m.HaloLight != null) m.HaloLight.transform.localPosition = Vector3.zero;
            marks[player] = m;
        }
        m.Expire = Time.time + seconds;
    }

    /// <summary>
    /// Example: HaloGlow 1 gives 6 lumens for one's own halo and 40 for others; a negative setting
    /// gives 0.
    /// </summary>
    private static float HaloLightLumens(bool own) =>
        (own ? 6f : 40f) * Mathf.Max(0f, Plugin.HaloGlow.Value);

    internal static void OnClearMark(int player)
    {
        if (!marks.TryGetValue(player, out var m)) return;
        marks.Remove(player);
        if (m.Halo != null) Destroy(m.Halo);
    }

    /// <summary>Halo sobre la cabeza. Para tu propia marca la luz es mas tenue.</summary>
    private void DrawHalos()
    {
        if (marks.Count == 0) return;
        List<int> gone = null;
        foreach (var kv in marks)
        {
            var p = AngelNet.Player(kv.Key);
            var m = kv.Value;
            // Halos are also dropped 1 s after their expiry if no ClearMark arrives, and at once
            // if the player is gone or dead.
            if (p == null || p.isPlayerDead || Time.time > m.Expire + 1f)
            {
                (gone ??= new List<int>()).Add(kv.Key);
                continue;
            }
            if (m.Halo == null) continue;
            // Head height relative to the feet, with 1.9 m as the fallback.
            var headY = p.playerGlobalHead != null ? p.playerGlobalHead.position.y - p.transform.position.y : 1.9f;
            // Exponential smoothing at rate 1.5/s: at 60 fps each frame moves about 2.5% of the
            // way toward the new head height.
            m.HeadY = m.HeadY < 0f ? headY : Mathf.Lerp(m.HeadY, headY, 1f - Mathf.Exp(-1.5f * Time.deltaTime));
            m.Halo.transform.position = p.transform.position +
                Vector3.up * (m.HeadY + (m.Own ? 1.15f : 0.95f) + Mathf.Sin(Time.time * 1.6f) * 0.04f);
            m.Halo.transform.rotation = Quaternion.Euler(0f, Time.time * 40f, 0f);
            // Brightness fades over the last 15 s: with 7.5 s left, life is 0.5.
            var life = Mathf.Clamp01((m.Expire - Time.time) / 15f);
            var hr = m.Halo.GetComponent<MeshRenderer>();
            if (hr != null)
            {
                hr.GetPropertyBlock(mpb);
                mpb.SetColor("_UnlitColor", AngelAssets.HaloColor(life, m.Own));
                hr.SetPropertyBlock(mpb);
            }
            if (m.HaloLight != null)
                m.HaloLight.intensity = HaloLightLumens(m.Own) * life;
        }
        // Removal happens after the loop because OnClearMark changes marks.
        if (gone != null) foreach (var g in gone) OnClearMark(g);
    }

    // ================= CAMPANA =================

    /// <summary>Sonido 3D fijo en el sitio.</summary>
    internal static void PlayBell(Vector3 pos)
    {
        // With no bell clips loaded, nothing plays.
        if (Plugin.BellClips.Count == 0) return;
        var clip = Plugin.BellClips[UnityEngine.Random.Range(0, Plugin.BellClips.Count)];
        // A standalone object keeps the sound fixed where it started instead of following anyone.
        var go = new GameObject("AngelCampana") { transform = { position = pos } };
        var src = AngelAssets.NewSource(go, Plugin.BellDistance.Value);
        src.minDistance = 10f;
        src.PlayOneShot(clip, Mathf.Clamp01(Plugin.Volume.Value));
        // The object is destroyed half a second after the clip ends.
        Destroy(go, clip.length + 0.5f);
    }

    /// <summary>
    /// Starting at true means loading into a scene that is already in ship phase does not trigger a
    /// clear.
    /// </summary>
    private bool wasInShipPhase = true;

    // ================= HAZ DE LUZ =================

    private class BeamState
    {
        /// <summary>
        /// Root object placed at the ground point; destroying it removes the column and the light.
        /// </summary>
        internal GameObject Go;
        /// <summary>
        /// Local Time.time when the beam appeared.
        /// </summary>
        internal float T0;
        /// <summary>
        /// Total lifetime in seconds; the server sends 16.
        /// </summary>
        internal float Seconds;
        internal Light Light;
        internal MeshRenderer Renderer;
    }

    private readonly List<BeamState> beams = new();

    /// <summary>El haz de luz que baja del cielo donde caera el angel: aparece, brilla y se esfuma.</summary>
    internal static void OnBeam(Vector3 ground, float seconds)
    {
        // Without an instance there is no list to track the beam, so nothing is created.
        if (Instance == null) return;
        var go = new GameObject("AngelHazDeLuz");
        go.transform.position = ground;
        var col = AngelAssets.NewMeshObject("Columna", go.transform, AngelAssets.BeamMesh, AngelAssets.Beam, false);
        // Column 2.2 m wide and 220 m tall.
        col.transform.localScale = new Vector3(2.2f, 220f, 2.2f);
        var light = AngelAssets.NewLight("LuzHaz", go.transform, HDLightTypeAndShape.ConeSpot,
            new Color(1f, 0.93f, 0.78f), 30000f, 140f);
        if (light != null)
        {
            // The spot light sits 90 m up, and the 90° pitch aims its cone straight down.
            light.transform.localPosition = Vector3.up * 90f;
            light.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            light.spotAngle = 12f;
        }
        Instance.beams.Add(new BeamState
        {
            Go = go, T0 = Time.time, Seconds = seconds, Light = light,
            Renderer = col.GetComponent<MeshRenderer>()
        });
        // The bell is placed 20 m above the ground point.
        PlayBell(ground + Vector3.up * 20f); // la campana se oye desde arriba
        Plugin.Log.LogInfo($"[AngelColgante] Haz de luz en {ground}");
    }

    private void UpdateBeams()
    {
        for (var i = beams.Count - 1; i >= 0; i--)
        {
            var b = beams[i];
            // Normalized age; reaching 1 removes the beam.
            var t = (Time.time - b.T0) / b.Seconds;
            if (b.Go == null || t >= 1f)
            {
                if (b.Go != null) Destroy(b.Go);
                beams.RemoveAt(i);
                continue;
            }
            // Fades in over 1.5 s and out over the last 30% of life. With 16 s: k = 0.5 at 0.75 s,
            // and at 14 s t = 0.875 gives k ≈ 0.42.
            var k = Mathf.Clamp01((Time.time - b.T0) / 1.5f) * Mathf.Clamp01((1f - t) / 0.3f);
            if (b.Renderer != null)
            {
                b.Renderer.GetPropertyBlock(mpb);
                // Column alpha peaks at 0.22.
                mpb.SetColor("_UnlitColor", new Color(1f, 0.93f, 0.75f, 0.22f * k));
                b.Renderer.SetPropertyBlock(mpb);
            }
            if (b.Light != null) b.Light.intensity = 30000f * k;
        }
    }

    // ================= ATAR (SERVIDOR ORDENA, CLIENTES OBEDECEN) =================

    internal class Carry
    {
        /// <summary>
        /// Slot of the bound player.
        /// </summary>
        internal int Player;
        /// <summary>
        /// Network id used to find the angel whose rings anchor the ties.
        /// </summary>
        internal ulong AngelId;
        /// <summary>
        /// Position at the grab; the local bound player is pinned at Start + up × Lift.
        /// </summary>
        internal Vector3 Start;
        /// <summary>
        /// Grab heading; tie offsets on the body are rotated by it, not by the player's current
        /// facing.
        /// </summary>
        internal float Yaw;
        /// <summary>
        /// Local Time.time of the grab on this peer.
        /// </summary>
        internal float T0;
        /// <summary>
        /// Number of ties, 1 to 3, taken from Hits.
        /// </summary>
        internal int Ties;
        /// <summary>
        /// Sized 3 so any valid tie index fits, whatever Ties is.
        /// </summary>
        internal bool[] Untied = new bool[3];
        internal LineRenderer[] Lines = new LineRenderer[3];
        internal AudioSource LiftAudio;

        internal float Elapsed => Time.time - T0;
        /// <summary>
        /// Example: 3 ties take 0.3 + 1.5 = 1.8 s to attach.
        /// </summary>
        internal float AttachDuration => 0.3f + Ties * 0.5f;
        /// <summary>
        /// Example: 2 ties (1.3 s) with 3.3 s elapsed and LiftSpeed 2 give a 4 m lift.
        /// </summary>
        internal float Lift => Mathf.Max(0f, Elapsed - AttachDuration) * Plugin.LiftSpeed.Value;

        internal int TiedCount(int k) => Elapsed >= 0.3f + k * 0.5f ? 1 : 0;
        /// <summary>
        /// Tie k attaches at 0.3 + 0.5k s: 0.3, 0.8 and 1.3 s. It counts as tied from then until it
        /// is untied.
        /// </summary>
        internal bool IsTied(int k) => k < Ties && !Untied[k] && Elapsed >= 0.3f + k * 0.5f;
    }

    /// <summary>
    /// At most one carry per player slot; a new grab replaces the old one.
    /// </summary>
    private static readonly Dictionary<int, Carry> carries = new();
    /// <summary>
    /// Last time the local player's gaze picked a tie, used for the 0.4 s grace in LocalUntie.
    /// </summary>
    private float lastOnTarget;
    /// <summary>
    /// Whether the HUD fill bar is currently above zero.
    /// </summary>
    private bool fillShown;
    /// <summary>
    /// Time.time until which fall damage is suppressed; 0 means off.
    /// </summary>
    private float safeFallUntil;
    /// <summary>
    /// Set when the local player teleports out of a carry, so the carry no longer pins or mutes
    /// them.
    /// </summary>
    private bool teleportEscaped;

    internal static Carry GetCarry(int player) =>
        player >= 0 && carries.TryGetValue(player, out var c) ? c : null;

    internal static void ServerGrab(int player, ulong angelId, Vector3 start, float yaw)
    {
        // The mark is dropped on the server without a ClearMark packet; OnGrab removes the halo on
        // each peer instead.
        serverMarks.Remove(player);
        AngelNet.Broadcast(new AngelNet.Packet
        {
            Type = AngelNet.MessageType.Grab, Index = player, Id = angelId, Position = start, Scalar = yaw
        });
    }

    internal static void OnGrab(int player, ulong angelId, Vector3 start, float yaw)
    {
        // The grabbed player's halo goes away.
        OnClearMark(player);
        // A second grab of the same player replaces the old carry, destroying its lines and sound
        // first.
        if (carries.TryGetValue(player, out var old))
        {
            foreach (var l in old.Lines) if (l != null) Destroy(l.gameObject);
            if (old.LiftAudio != null) Destroy(old.LiftAudio.gameObject);
        }
        var c = new Carry { Player = player, AngelId = angelId, Start = start, Yaw = yaw, T0 = Time.time,
                            Ties = Mathf.Clamp(Plugin.Hits.Value, 1, 3) };
        for (var k = 0; k < c.Ties; k++)
        {
            c.Lines[k] = AngelAssets.NewLine("AngelAtadura" + k, Instance != null ? Instance.transform : null,
                Mathf.Max(0.01f, Plugin.ThreadWidth.Value * 1.2f));
            // Lines stay hidden until DrawCarries enables each one at its attach time.
            c.Lines[k].enabled = false;
        }
        carries[player] = c;
        Plugin.Log.LogInfo($"[AngelColgante] Jugador {player} atrapado en {start}");

        // Only the bound player's own client resets its hit count, untie progress and escape flag.
        if (player == AngelNet.LocalIndex && Instance != null)
        {
            Instance.localHits = 0;
            Instance.untieTarget = -1;
            Array.Clear(Instance.untieProg, 0, 3);
            Instance.teleportEscaped = false;
        }
    }

    /// <summary>Servidor: intenta desatar el hilo k de un jugador.</summary>
    internal static void ServerOnUntie(int player, int k)
    {
        // Out-of-range tie numbers or an unknown player are ignored.
        if (!carries.TryGetValue(player, out var c) || k < 0 || k >= c.Ties) return;
        if (c.Elapsed < 0.3f + k * 0.5f) return; // aun no estaba atado
        // The server broadcasts; its own OnUntied then checks whether every tie is free.
        AngelNet.Broadcast(new AngelNet.Packet
        {
            Type = AngelNet.MessageType.Untied, Index = player, Detail = k
        });
    }

    internal static void OnUntied(int player, int k)
    {
        // The bound of 3 matches the Untied array size.
        if (!carries.TryGetValue(player, out var c) || k < 0 || k >= 3) return;
        c.Untied[k] = true;
        Plugin.Log.LogInfo($"[AngelColgante] Jugador {player}: hilo {k} desatado");
        // On the server, freeing the last tie releases the player with the untied flag.
        if (AngelNet.IsServer)
        {
            var todos = true;
            for (var i = 0; i < c.Ties; i++) if (!c.Untied[i]) todos = false;
            if (todos) ServerRelease(player, safe: true);
        }
    }

    /// <summary>Servidor: suelta al jugador (a suelo).</summary>
    internal static void ServerRelease(int player, bool safe)
    {
        if (!carries.ContainsKey(player)) return;
        serverMarks.Remove(player);
        // The player cannot be marked again for 20 s.
        serverMarkCooldown[player] = Time.time + 20f;
        AngelNet.Broadcast(new AngelNet.Packet
        {
            Type = AngelNet.MessageType.Release, Index = player, Detail = safe ? 1 : 0
        });
    }

    internal static void OnRelease(int player, int safe)
    {
        if (!carries.TryGetValue(player, out var c)) return;
        // The carry is removed here; until this packet arrives the player stays in carries on
        // every peer.
        carries.Remove(player);
        foreach (var l in c.Lines) if (l != null) Destroy(l.gameObject);
        if (c.LiftAudio != null) Destroy(c.LiftAudio.gameObject);
        // Only a drop (Detail 0) is recorded, so a death within the next 15 s hangs the body.
        if (safe == 0) dropped[player] = Time.time; // soltado: si muere al caer, se cuelga el cuerpo
        Plugin.Log.LogInfo($"[AngelColgante] Jugador {player} liberado ({(safe != 0 ? "se desato" : "lo solto")}, altura {c.Lift:0.0} m)");

        if (player == AngelNet.LocalIndex && Instance != null)
        {
            var p = Local;
            if (p != null) p.disableMoveInput = false;
            Instance.wasCarried = false;
            // Si se desato (y no escapo teletransportandose), cae sin daño un rato
            if (!Instance.teleportEscaped)
                Instance.safeFallUntil = safe != 0 && Plugin.SafeFall.Value ? Time.time + 10f : 0f;
            Instance.teleportEscaped = false;
        }
    }

    // ================= SILENCIO MIENTRAS LO ELEVAN =================

    private bool ducking;
    private void DuckGameAudio()
    {
        var p = Local;
        // Muting applies only while the local player is alive, bound, past attachment (the lift
        // sound exists) and has not teleported out.
        bool wantMute = Plugin.SilenceWhileLifted.Value && p != null && !p.isPlayerDead &&
                        carries.TryGetValue((int)p.playerClientId, out var c) && c.LiftAudio != null &&
                        !teleportEscaped;
        // Nothing to do when not muting and the volume was already restored.
        if (!wantMute && !ducking) return;
        var target = wantMute ? 0.03f : 1f;
        // Volume moves down at 0.8 per second, so 1 to 0.03 takes about 1.2 s, and back up at 1.5
        // per second.
        AudioListener.volume = Mathf.MoveTowards(AudioListener.volume, target, Time.deltaTime * (wantMute ? 0.8f : 1.5f));
        // Ducking stays on until the volume is back at full, and then it is snapped to exactly 1.
        ducking = wantMute || AudioListener.volume < 0.999f;
        if (!ducking) AudioListener.volume = 1f;
    }

    private static void LiftSound(Carry c)
    {
        var p = AngelNet.Player(c.Player);
        // El sonido empieza al final del ataque, cuando lo estan subiendo
        if (c.LiftAudio == null)
        {
            // The sound starts only once every tie has attached, and only if clips and the player
            // exist.
            if (Plugin.LiftClips.Count == 0 || c.Elapsed < c.AttachDuration || p == null) return;
            var go = new GameObject("AngelElevacion");
            var src = AngelAssets.NewSource(go, 60f);
            src.clip = Plugin.LiftClips[UnityEngine.Random.Range(0, Plugin.LiftClips.Count)];
            src.loop = true;
            src.minDistance = 6f;
            // Los demas lo oyen en 3D
            src.spatialBlend = c.Player == AngelNet.LocalIndex ? 0.3f : 1f;
            // For the bound player the sound ignores the global volume, so the ducking in
            // DuckGameAudio does not silence it.
            src.ignoreListenerVolume = c.Player == AngelNet.LocalIndex;
            src.Play();
            c.LiftAudio = src;
        }
        // The source follows 2 m above the player.
        if (p != null) c.LiftAudio.transform.position = p.transform.position + Vector3.up * 2f;
    }

    /// <summary>Punto del hilo k en el mundo: en el jugador (sigue donde esta y donde cae) y la anilla del
    /// angel (sigue donde se mueve).</summary>
    private static void TiePoints(Carry c, int k, out Vector3 p0, out Vector3 p1)
    {
        var p = AngelNet.Player(c.Player);
        // If the player cannot be found, the grab position is used.
        var pos = p != null ? p.transform.position : c.Start;
        var rot = Quaternion.Euler(0f, c.Yaw, 0f);
        // Ties 0 and 1 attach at the left and right of the upper body, and tie 2 higher in the
        // centre, all in grab-yaw space.
        var local = k == 0 ? new Vector3(-0.42f, 1.05f, 0.30f)
                  : k == 1 ? new Vector3(0.42f, 1.05f, 0.30f)
                  : new Vector3(0f, 1.30f, 0.34f);
        p0 = pos + rot * local;
        var e = AngelEnemy.Find(c.AngelId);
        p1 = e != null ? e.TieAnchor(k) : pos + Vector3.up * 3f; // sin angel: 3 m sobre el jugador
    }

    private void DrawCarries()
    {
        // Sound upkeep runs for every carry before the lines are drawn.
        foreach (var c in carries.Values) LiftSound(c);

        foreach (var c in carries.Values)
            for (var k = 0; k < c.Ties; k++)
            {
                var line = c.Lines[k];
                if (line == null) continue;
                // A line shows only while its tie is attached and not untied.
                var attached = c.IsTied(k);
                line.enabled = attached;
                if (attached)
                {
                    TiePoints(c, k, out var p0, out var p1);
                    line.SetPosition(0, p0);
                    line.SetPosition(1, p1);
                }
            }
    }

    /// <summary>
    /// How many tie hits have damaged the local player in the current carry; OnGrab resets it.
    /// </summary>
    private int localHits;
    /// <summary>
    /// Remembers that movement was locked, so input is unlocked once the carry ends.
    /// </summary>
    private bool wasCarried;

    /// <summary>El jugador local atrapado: inmovil, daño por atadura y elevado; cuando se las quitan
    /// cae sin daño un rato.</summary>
    private void LocalCarryMove()
    {
        var p = Local;
        if (p == null) return;
        var id = (int)p.playerClientId;
        if (carries.TryGetValue(id, out var c) && !p.isPlayerDead && !teleportEscaped)
        {
            wasCarried = true;
            // Each tie deals damage once as it attaches, and the loop catches up after long
            // frames: with 3 ties and 1.0 s elapsed, hits 0 and 1 are both applied.
            while (localHits < c.Ties && c.Elapsed >= 0.3f + localHits * 0.5f)
            {
                localHits++;
                p.DamagePlayer(Mathf.Max(0, Plugin.Damage.Value), hasDamageSFX: true, callRPC: true, CauseOfDeath.Strangulation);
                // Stops at once if the damage killed the player.
                if (p.isPlayerDead) return;
            }
            p.disableMoveInput = true;
            // The position is overwritten every frame, so the player rises with Lift and cannot
            // move.
            p.transform.position = c.Start + Vector3.up * c.Lift; // el tiron
            // Fall tracking is zeroed while lifted, so the lift itself builds up no fall damage.
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            p.takingFallDamage = false;
            p.externalForces = Vector3.zero;
        }
        else if (wasCarried)
        {
            wasCarried = false;
            p.disableMoveInput = false;
        }

        if (safeFallUntil > 0f && !p.isPlayerDead)
        {
            // The window ends at its deadline, or on touching ground after its first 0.5 s of a 10
            // s window; for the 6 s teleport window that threshold has already passed, so any
            // grounded frame ends it.
            if (Time.time > safeFallUntil || (p.thisController != null && p.thisController.isGrounded &&
                Time.time > safeFallUntil - 9.5f)) // ~0.5 s tocando suelo ya vale
            {
                safeFallUntil = 0f;
            }
            else
            {
                // While the window lasts, the uncapped fall value is held no lower than −20.
                p.fallValueUncapped = Mathf.Max(p.fallValueUncapped, -20f);
                p.takingFallDamage = false;
            }
        }
    }

    /// <summary>Teletransportarse estando atrapado libera al jugador local a salvo y avisa al servidor.</summary>
    internal static void OnLocalTeleported(PlayerControllerB p)
    {
        var inst = Instance;
        // Only the local player's own teleport counts.
        if (inst == null || p == null || p != Local) return;
        var id = (int)p.playerClientId;
        // Works once per carry and only while the player is bound.
        if (!carries.ContainsKey(id) || inst.teleportEscaped) return;
        inst.teleportEscaped = true;
        p.disableMoveInput = false;
        p.fallValue = 0f;
        p.fallValueUncapped = 0f;
        p.takingFallDamage = false;
        inst.safeFallUntil = Time.time + 6f;
        Plugin.Log.LogInfo("[AngelColgante] Teletransportado mientras estaba atrapado: liberado a salvo");
        // The carry stays in carries until the server's Release arrives; meanwhile LocalCarryMove
        // and DuckGameAudio skip it because teleportEscaped is set.
        AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Escape });
    }

    /// <summary>Mantener Interactuar mirando un hilo lo desata; el progreso de los demas baja poco a poco.</summary>
    private void LocalUntie()
    {
        var p = Local;
        // Before all ties have attached, or when not bound, the fill bar and target are cleared.
        if (p == null || p.isPlayerDead || !carries.TryGetValue((int)p.playerClientId, out var c) ||
            c.Elapsed < c.AttachDuration)
        {
            if (untieTarget >= 0 || fillShown) SetFill(0f);
            untieTarget = -1;
            return;
        }
        var cam = p.gameplayCamera.transform;
        int target = -1;
        // A tie must come within 22° of the view direction to be chosen.
        var best = 22f;
        for (var k = 0; k < c.Ties; k++)
        {
            if (!c.IsTied(k)) continue;
            TiePoints(c, k, out var h0, out var h1); // el jugador y la anilla del angel se mueven
            // Thirteen points along each tie are sampled, and the smallest angle to any of them
            // decides.
            for (var i = 0; i <= 12; i++)
            {
                var pt = Vector3.Lerp(h0, h1, i / 12f);
                var a = Vector3.Angle(cam.forward, pt - cam.position);
                // The current tie gets an 8° bonus so the target does not flicker between
                // neighbouring ties.
                if (k == untieTarget) a -= 8f; // histeresis: favorece el hilo actual
                if (a < best) { best = a; target = k; }
            }
        }
        // Conserva el hilo un momento si la mirada se aparta
        if (target >= 0) lastOnTarget = Time.time;
        else if (untieTarget >= 0 && c.IsTied(untieTarget) && Time.time - lastOnTarget < 0.4f)
            target = untieTarget;
        if (target != untieTarget)
        {
            untieTarget = target;
            if (target >= 0) Plugin.Log.LogInfo($"[AngelColgante] Mirando el hilo {target}");
        }

        var held = false;
        try { held = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact")?.IsPressed() ?? false; }
        catch { }
        try { if (!held && Keyboard.current != null) held = Keyboard.current.eKey.isPressed; }
        catch { }
        // Untie time is floored at 0.1 s.
        var total = Mathf.Max(0.1f, Plugin.UntieSeconds.Value);
        for (var k = 0; k < 3; k++)
            if (!held || k != target) untieProg[k] = Mathf.Max(0f, untieProg[k] - Time.deltaTime * 0.5f);

        if (held && target >= 0)
        {
            if (untieProg[target] == 0f) Plugin.Log.LogInfo($"[AngelColgante] Desatando el hilo {target}");
            untieProg[target] += Time.deltaTime;
            // Example: 1.5 s held of a 3 s total shows a half-full bar.
            SetFill(untieProg[target] / total);
            if (untieProg[target] >= total)
            {
                // Freed locally at once; the packet carries only the tie number.
                c.Untied[target] = true; // el hilo se suelta ya en local
                AngelNet.ToServer(new AngelNet.Packet { Type = AngelNet.MessageType.Untie, Index = target });
                // Progress and target reset so the next tie starts from zero.
                untieProg[target] = 0f;
                untieTarget = -1;
                SetFill(0f);
            }
        }
        else if (fillShown) SetFill(0f);
    }

    private void SetFill(float f)
    {
        // Records whether the bar is showing, so callers clear it only when needed.
        fillShown = f > 0f;
        try
        {
            var hud = HUDManager.Instance;
            if (hud != null && hud.holdInteractionFillAmount != null)
                hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(f);
        }
        catch { }
    }

    // ================= LIMPIEZA =================

    internal static void ClearAll()
    {
        // Thread lines are destroyed before the dictionary is cleared, so no line objects are left
        // behind.
        foreach (var t in threads.Values) if (t.Line != null) Destroy(t.Line.gameObject);
        threads.Clear();
        if (Instance != null)
        {
            foreach (var (line, _, _) in Instance.fading) if (line != null) Destroy(line.gameObject);
            Instance.fading.Clear();
        }
        foreach (var m in marks.Values) if (m.Halo != null) Destroy(m.Halo);
        marks.Clear();
        foreach (var kv in carries)
        {
            var c = kv.Value;
            foreach (var l in c.Lines) if (l != null) Destroy(l.gameObject);
            if (c.LiftAudio != null) Destroy(c.LiftAudio.gameObject);
        }
        carries.Clear();
        // Server-only dictionaries are cleared on every peer; on clients they are empty anyway.
        serverMarks.Clear();
        serverMarkCooldown.Clear();
        dropped.Clear();
        var p = Local;
        // Unlocks movement in case the local player was bound when the clear happened.
        if (p != null) p.disableMoveInput = false;
        if (Instance != null)
        {
            if (Instance.ducking) { AudioListener.volume = 1f; Instance.ducking = false; }
            foreach (var b in Instance.beams) if (b.Go != null) Destroy(b.Go);
            foreach (var h in Instance.hanged)
            {
                if (h.Line != null) Destroy(h.Line.gameObject);
                if (h.Anchor != null) Destroy(h.Anchor.gameObject);
            }
            Instance.hanged.Clear();
            Instance.beams.Clear();
            Instance.wasCarried = false;
            Instance.localHits = 0;
            Instance.untieTarget = -1;
            // Resetting dayDecided lets the next landing roll the spawn again.
            Instance.dayDecided = false;
            Instance.spawnedToday = false;
        }
    }

    private static PlayerControllerB Local =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    /// <summary>Distancia mas corta entre dos segmentos (para cortar hilos).</summary>
    private static float SegSegDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
    {
        // Closest points on two segments: s is the parameter on p1→q1 and t the parameter on
        // p2→q2, both kept in 0..1.
        var d1 = q1 - p1;
        var d2 = q2 - p2;
        var r = p1 - p2;
        var a = Vector3.Dot(d1, d1);
        var e = Vector3.Dot(d2, d2);
        var f = Vector3.Dot(d2, r);
        float s, t;
        // Both segments are points, so the distance is simply between their starts.
        if (a <= 1e-6f && e <= 1e-6f) return r.magnitude;
        // With the first segment a point, only t is clamped along the second.
        if (a <= 1e-6f) { s = 0f; t = Mathf.Clamp01(f / e); }
        else
        {
            var c = Vector3.Dot(d1, r);
            // With the second segment a point, only s is clamped along the first.
            if (e <= 1e-6f) { t = 0f; s = Mathf.Clamp01(-c / a); }
            else
            {
                var b = Vector3.Dot(d1, d2);
                // denom is 0 for parallel segments; s then starts at 0 and t is clamped below.
                var denom = a * e - b * b;
                s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                t = (b * s + f) / e;
                // If t leaves 0..1 it is clamped and s is recomputed for that end point.
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
            }
        }
        // Example: (0,1,0)→(2,1,0) against (1,0,0.5)→(1,3,0.5) gives s = 0.5 and t = 1/3, so the
        // distance is 0.5.
        return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
    }
}
