using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace AngelColgante
{
    /// <summary>
    /// El Ángel Colgante. El host mueve la criatura y decide; el resto la sigue.
    /// </summary>
    public class AngelEnemy : EnemyAI
    {
        internal enum AngelState { Spawning, Patrol, Hunt, Wait, Grab, Carry, Return }
        internal static EnemyType Type;
        internal static GameObject Prefab;
        internal static readonly List<AngelEnemy> All = new List<AngelEnemy>();

        /// <summary>
        /// Size is floored at 0.5 before dividing, so the angel never shrinks below that. A Size of
        /// 1.085 gives a scale of exactly 1; a Size of 0.2 is treated as 0.5 and gives about 0.461.
        /// </summary>
        internal static float Scale => Mathf.Max(0.5f, Plugin.Size.Value) / AngelAssets.ModelHeight;
        /// <summary>Distancia del anillo (y los hilos de su parte de arriba) por debajo del centro.</summary>
        internal static float RingDrop => AngelAssets.RingY * Scale;

        /// <summary>
        /// Every client starts in Spawning and only leaves it when the host's State message arrives
        /// through OnState.
        /// </summary>
        internal AngelState state = AngelState.Spawning;
        internal int targetIdx = -1;
        float stateTime;
        /// <summary>
        /// These are only starting values. ComputeThreadBudget overwrites both on the host before
        /// any thread is dropped.
        /// </summary>
        int threadTarget = 40;
        float threadInterval = 4f, nextThread;
        int lastTargetIdx = -1;
        /// <summary>
        /// Hunt, Grab and Carry all aim for HangGap + RingDrop above their reference point, so
        /// changing this moves all three heights at once.
        /// </summary>
        const float HangGap = 2.4f; // altura del anillo sobre el jugador al colgarlo

        int noiseCount;

        // Movimiento del host
        Vector3 patrolDest;
        float patrolDestTime;
        float groundY, groundCheckTime, spawnTargetY;
        Vector3 lastTargetPos;
        float targetSpeed, coverTimer, nextNoise;

        // Aspecto y sonido
        Transform visual;
        readonly List<Wing> wings = new List<Wing>();
        LineRenderer mainThread;
        Light glow;
        readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
        MaterialPropertyBlock mpb;
        AudioSource loopCalm, loopAggro;
        float aggro, nextFlap;
        /// <summary>
        /// hasNetPos stays false until the first Pos message. Until then a client keeps the spawn
        /// position instead of lerping toward a zero vector.
        /// </summary>
        Vector3 netPos; bool hasNetPos;

        class Wing
        {
            internal Transform Cable;
            internal Transform Body;
            internal Vector3 Axis;
            internal float Phase;
            internal float FlapStart = -10f;
            internal float FlapSign = 1f;
        }

        /// <summary>
        /// This must run before enemies spawn. The prefab, the EnemyType and the bestiary entry are
        /// all built here once and shared by every angel.
        /// </summary>
        internal static void Register()
        {
            Prefab = NetworkPrefabs.CreateNetworkPrefab("AngelColgante");
            AngelEnemy angel = Prefab.AddComponent<AngelEnemy>();
            NavMeshAgent navAgent = Prefab.AddComponent<NavMeshAgent>();
            // The agent exists because EnemyAI expects one, but movement is done by writing
            // transform.position directly. Start disables it again on every instance.
            navAgent.enabled = false;
            angel.agent = navAgent;
            AudioSource voice = Prefab.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1f;
            angel.creatureVoice = voice;
            // One source serves as both voice and effects, and MakeLoop later reuses it for the
            // calm loop.
            angel.creatureSFX = voice;

            Transform eyeXf = new GameObject("Eye").transform;
            eyeXf.SetParent(Prefab.transform, false);
            // Eye and scan node sit just above the ring, which is RingDrop below the network
            // centre, so they follow the same scale as the visual.
            eyeXf.localPosition = new Vector3(0f, -RingDrop + 0.3f * Scale, 0f);
            angel.eye = eyeXf;

            // nodo de escaneo a la altura de las alas
            GameObject scanNode = new GameObject("ScanNode") { layer = 22 };
            scanNode.transform.SetParent(Prefab.transform, false);
            scanNode.transform.localPosition = new Vector3(0f, -RingDrop + 0.28f * Scale, 0f);
            BoxCollider box = scanNode.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = Vector3.one * 1.2f;
            ScanNodeProperties scan = scanNode.AddComponent<ScanNodeProperties>();
            scan.headerText = Localizer.Translate("Ángel Colgante", "Hanging Angel");
            scan.subText = "";
            scan.nodeType = 1;
            scan.minRange = 1;
            scan.maxRange = 110;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;

            Type = ScriptableObject.CreateInstance<EnemyType>();
            Type.name = "AngelColganteType";
            Type.enemyName = Localizer.Translate("Ángel Colgante", "Hanging Angel");
            Type.enemyPrefab = Prefab;
            Type.PowerLevel = 2f;
            // With MaxCount 1 and canDie false, at most one angel is counted per round and it
            // stays until the round ends.
            Type.MaxCount = 1;
            Type.isOutsideEnemy = true;
            Type.isDaytimeEnemy = false;
            Type.canDie = false;
            Type.canBeStunned = false;
            Type.canBeDestroyed = false;
            Type.destroyOnDeath = false;
            Type.canSeeThroughFog = true;
            Type.stunTimeMultiplier = 1f;
            Type.doorSpeedMultiplier = 1f;
            Type.loudnessMultiplier = 1f;
            Type.normalizedTimeInDayToLeave = 1f;
            Type.spawnInGroupsOf = 1;
            Type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            Type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            Type.audioClips = new AudioClip[0];
            Type.miscAnimations = new MiscAnimation[0];

            angel.enemyType = Type;
            angel.enemyHP = 100;
            // The interval has no effect, because DoAIInterval is empty and all logic runs in
            // Update.
            angel.AIIntervalTime = 0.2f;
            angel.enemyBehaviourStates = new EnemyBehaviourState[0];
            angel.skinnedMeshRenderers = new SkinnedMeshRenderer[0];
            angel.meshRenderers = new MeshRenderer[0];

            // entrada del bestiario en el terminal
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.clearPreviousText = true;
            node.maxCharactersToType = 35;
            node.creatureName = Type.enemyName;
            node.displayText = Localizer.Translate("ÁNGEL COLGANTE\n\nNivel de peligro: 70%\nNombre científico: Desconocido\n\nLos Ángeles Colgantes son entidades aéreas de origen desconocido, compuestas por una agrupación de alas blancas suspendidas mediante numerosos filamentos. Aunque inicialmente fueron confundidos con organismos voladores, observaciones posteriores revelaron que sus alas no parecen contribuir a su desplazamiento. En cambio, estas cuelgan de una estructura cruciforme prácticamente transparente, cuya presencia solo ha podido identificarse por la disposición de los filamentos que la rodean.\n\nNo se ha determinado si las alas pertenecen a un mismo organismo, ni si alguna vez estuvieron unidas a uno.\n\nLos Ángeles Colgantes aparecen generalmente durante la tarde, descendiendo a través de una columna de luz de origen desconocido. Una vez alcanzada cierta altura, permanecen suspendidos y se desplazan lentamente por el entorno, liberando filamentos casi invisibles que desaparecen después de un tiempo. Estos filamentos parecen reaccionar a la proximidad de organismos vivos, aunque se desconoce el mecanismo que permite esta detección.\n\nEl contacto con uno de ellos produce un fenómeno particularmente difícil de explicar. Los individuos afectados presentan un anillo luminoso sobre la cabeza, acompañado por el sonido de campanas que no parece proceder de ninguna fuente física identificable. Poco después, el Ángel Colgante abandona su comportamiento pasivo y comienza a aproximarse al individuo marcado.\n\nDurante este estado, todas sus alas se agitan de forma violenta, aunque el movimiento de la entidad parece permanecer independiente de ellas. Se ha observado que evita perseguir objetivos bajo estructuras cubiertas, permaneciendo a cierta distancia hasta que estos vuelven a quedar expuestos.\n\nAl alcanzar a su objetivo, la entidad fija tres filamentos al cuerpo de la víctima y comienza a elevarse. Los individuos capturados permanecen conscientes y conservan cierta movilidad, lo que les permite desprenderse de los filamentos. De no hacerlo, son liberados desde alturas que generalmente resultan mortales.\n\nSe desconoce el propósito de este comportamiento. No se ha observado que los Ángeles Colgantes consuman a sus víctimas, recolecten sus restos o manifiesten interés alguno por los cuerpos después de soltarlos.\n\nAlgunos investigadores han propuesto que la estructura visible no constituye al organismo completo, sino únicamente una parte de él. Esta hipótesis se basa en la aparente tensión de los filamentos superiores, que parecen prolongarse hacia un punto situado por encima de la entidad. Hasta la fecha, no se ha logrado identificar dicho punto ni determinar si realmente existe.\n\nNota de Sigurd:\n\nAl principio pense que eran pajaros atrapados en algo. No se mueven como pajaros.\n\nNo se como explicarlo. Las alas se agitan, pero la cosa sigue moviendose exactamente igual. Como si alguien la estuviera llevando.\n\nRich dice que vio los hilos subir hasta desaparecer. Le pregunte que habia arriba y dijo que nada.\n\nSi escuchan las campanas, CORRAN A UN TECHO. No intenten mirar hacia arriba para averiguar de donde vienen.\n\nNo creo que sea buena idea que sepan que los estamos mirando.\n\n",
                "HANGING ANGEL\n\nDanger level: 70%\nScientific name: Unknown\n\nHanging Angels are aerial entities of unknown origin, made up of a cluster of white wings suspended by numerous filaments. Although they were first mistaken for flying organisms, later observations revealed that their wings do not appear to contribute to their movement. Instead, they hang from a nearly transparent cross-shaped structure whose presence has only been inferred from the arrangement of the filaments around it.\n\nIt has not been determined whether the wings belong to a single organism, or whether they were ever attached to one.\n\nHanging Angels usually appear in the afternoon, descending through a column of light of unknown origin. Once they reach a certain height, they remain suspended and drift slowly through the area, releasing nearly invisible filaments that disappear after some time. These filaments seem to react to the proximity of living organisms, although the mechanism behind this detection is unknown.\n\nContact with one of them produces a phenomenon that is particularly hard to explain. Affected individuals display a luminous ring above their heads, accompanied by the sound of bells that does not seem to come from any identifiable physical source. Shortly afterwards, the Hanging Angel abandons its passive behavior and begins to approach the marked individual.\n\nIn this state, all of its wings flap violently, although the entity's movement appears to remain independent of them. It has been observed to avoid pursuing targets under covered structures, keeping its distance until they are exposed again.\n\nUpon reaching its target, the entity attaches three filaments to the victim's body and begins to rise. Captured individuals remain conscious and retain some mobility, which allows them to free themselves from the filaments. Those who fail to do so are released from heights that are usually fatal.\n\nThe purpose of this behavior is unknown. Hanging Angels have not been observed consuming their victims, collecting their remains or showing any interest in the bodies after releasing them.\n\nSome researchers have proposed that the visible structure is not the whole organism, but only part of it. This hypothesis is based on the apparent tension of the upper filaments, which seem to extend toward a point above the entity. To date, that point has not been identified, nor has it been determined whether it actually exists.\n\nSigurd's note:\n\nAt first i thought they were birds caught in something. They dont move like birds.\n\nI dont know how to explain it. The wings flap but the thing keeps moving exactly the same. Like someone is carrying it.\n\nRich says he saw the strings go up until they disappeared. I asked him what was up there and he said nothing.\n\nIf you hear the bells, RUN TO A ROOF. Dont try to look up to find out where theyre coming from.\n\nI dont think its a good idea to let them know were watching.\n\n");
            TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.word = "angel";
            keyword.isVerb = false;

            Enemies.RegisterEnemy(Type, 0, Levels.LevelTypes.All, Enemies.SpawnType.Outside, node, keyword);
            Plugin.Log.LogInfo($"[AngelColgante] Enemigo registrado (escala {Scale:0.00}, anillo a {RingDrop:0.00} m sobre las alas)");
        }

        /// <summary>
        /// Start runs on host and clients alike. Only the host computes ground height, thread
        /// budget and the spawn state; clients wait for network messages.
        /// </summary>
        public override void Start()
        {
            // EnemyAI.Start usa RPCs y colisionadores que se saltó; puede lanzar y eso no
            // debe matar el aspecto ni la lógica, que van aparte.
            try { base.Start(); } catch (Exception e) { Plugin.Log.LogWarning($"[AngelColgante] EnemyAI.Start: {e.Message}"); }
            // Registering in All before anything else lets Find locate this angel even if
            // BuildVisual throws.
            All.Add(this);
            if (agent != null) agent.enabled = false;
            BuildVisual();
            netPos = transform.position;
            if (IsServer)
            {
                // lo primero es bajar la columna de luz; luego aparece
                groundY = GroundAt(transform.position, transform.position.y);
                // This is the target height of the centre: patrol height above ground plus
                // RingDrop, so that the ring, not the centre, ends up at PatrolHeight.
                spawnTargetY = groundY + Plugin.PatrolHeight.Value + RingDrop;
                nextThread = Time.time + 12f; // los primeros hilos tardan en asentarse
                ComputeThreadBudget();
                SetState(AngelState.Spawning, -1);
            }
            Plugin.Log.LogInfo($"[AngelColgante] Angel aparecio en {transform.position} (host={IsServer}, suelo={groundY:0.0})");
        }
        /// <summary>
        /// Removal comes first, so a failing base OnDestroy cannot leave a destroyed angel in All.
        /// </summary>
        public override void OnDestroy() { All.Remove(this); try { base.OnDestroy(); } catch { } }

        /// <summary>Busca el ángel con ese id de red.</summary>
        internal static AngelEnemy Find(ulong id)
        {
            // This is a linear search, which is fine for the small number of angels. Entries
            // already destroyed by Unity are skipped through the null check.
            foreach (AngelEnemy a in All)
                if (a != null && a.NetworkObjectId == id) return a;
            return null;
        }

        // ---------- Aspecto ----------

        void BuildVisual()
        {
            visual = new GameObject("Visual").transform;
            visual.SetParent(transform, false);

            // k must be the same Scale used for RingDrop; otherwise the visual ring and the
            // network anchor points (eye, TieAnchor, noise) drift apart.
            float k = Scale;
            // Todos los meshes vienen centrados en el centro del anillo y la cruceta en
            // el travesaño, así que colocar algo no es calcular coordenadas: se deja
            // tal cual a escala 1 y se multiplica el conjunto.
            Transform body = new GameObject("Cuerpo").transform; // lo que cuelga: se balancea
            body.SetParent(visual, false);
            // el cuerpo se baja hasta dejar el anillo en su sitio
            body.localPosition = new Vector3(0f, -AngelAssets.RingY * k, 0f);
            body.localScale = Vector3.one * k;

            // piezas del cuerpo, cada una colgada de su padre
            var xforms = new Transform[AngelAssets.Parts.Count];
            // Each part's Parent must be a lower index than the part itself, because
            // xforms[part.Parent] has to be filled already. A negative Parent hangs the part from
            // the body.
            for (int i = 0; i < AngelAssets.Parts.Count; i++)
            {
                AngelAssets.Part part = AngelAssets.Parts[i];
                Transform parent = part.Parent >= 0 ? xforms[part.Parent] : body;
                GameObject go = AngelAssets.NewMeshObject("Pieza" + i, parent, part.Mesh, AngelAssets.Body, true);
                // posición relativa al pivote del padre
                go.transform.localPosition = part.Parent >= 0
                    ? part.Pivot - AngelAssets.Parts[part.Parent].Pivot : part.Pivot;
                go.layer = 19;
                xforms[i] = go.transform;
                renderers.Add(go.GetComponent<MeshRenderer>());
            }

            for (int i = 0; i < AngelAssets.Parts.Count; i++)
            {
                AngelAssets.Part part = AngelAssets.Parts[i];
                // toda pieza que cuelga de otra se balancea como un ala
                if (part.Parent < 0)
                    continue;
                // The parent's horizontal pivot direction points outward from the centre. Crossing
                // it with up gives a horizontal axis at right angles, so each wing swings in and
                // out. A pivot right above the centre falls back to the right vector so the cross
                // product is not zero.
                Vector3 axis = AngelAssets.Parts[part.Parent].Pivot;
                axis.y = 0f;
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.right;
                wings.Add(new Wing
                {
                    Cable = xforms[part.Parent],
                    Body = xforms[i],
                    Axis = Vector3.Cross(Vector3.up, axis.normalized),
                    // no todos colgados a la vez: cada uno tiene su tiempo
                    Phase = UnityEngine.Random.Range(0f, 10f),
                });
            }
            // The first random flap comes 1 to 3 s after the visual is built.
            nextFlap = Time.time + UnityEngine.Random.Range(1f, 3f);

            // cruceta, a la misma altura que el cuerpo
            GameObject cg = AngelAssets.NewMeshObject("Cruceta", visual, AngelAssets.CrossMesh, AngelAssets.Cross, false);
            cg.transform.localPosition = body.localPosition;
            cg.transform.localScale = Vector3.one * k;
            cg.layer = 19;

            // hilo principal que sube hacia el cielo
            mainThread = AngelAssets.NewLine("HiloPrincipal", transform, Mathf.Max(0.004f, Plugin.ThreadWidth.Value * 0.8f));

            // luz puntual a la altura de las alas
            glow = AngelAssets.NewLight("LuzAlas", visual, HDLightTypeAndShape.Point,
                new Color(1f, 0.93f, 0.8f), 160f, 9f);
            // The light uses the same height as the eye, 0.3 scaled units above the ring.
            if (glow != null) glow.transform.localPosition = new Vector3(0f, -AngelAssets.RingY * k + 0.3f * k, 0f);

            mpb = new MaterialPropertyBlock();
            // The calm loop reuses creatureVoice. If either clip list is empty, that loop is null
            // and Sounds handles the missing source.
            loopCalm = MakeLoop(creatureVoice, Plugin.NeutralClips, 60f);
            loopAggro = MakeLoop(null, Plugin.AggressiveClips, 95f);
        }

        public override void Update()
        {
            float dt = Time.deltaTime;
            stateTime += dt;
            if (IsServer) ServerTick(dt);
            else if (hasNetPos) transform.position = Vector3.Lerp(transform.position, netPos, 1f - Mathf.Exp(-12f * dt));
            // Animation and sound run on every machine and use only state and local time, so the
            // host sends no animation data.
            Animate(dt);
            Sounds();
        }

        // Toda la lógica va en Update; el intervalo de la base no hace nada.
        public override void DoAIInterval() { }

        bool Aggressive => state == AngelState.Hunt || state == AngelState.Grab || state == AngelState.Carry;

        void Animate(float dt)
        {
            if (visual == null) return;
            // tensión: los cables se estiran y las alas arrancan de repente
            aggro = Mathf.MoveTowards(aggro, Aggressive ? 1f : 0f, dt * 1.2f);
            float t = Time.time;
            // giro repentino: arranca de lado y se ajusta solo (en caza, cada ráfaga es un giro distinto)
            float yawKick = aggro * (Mathf.PerlinNoise(t * 6f, 0.3f) - 0.5f) * 10f;
            // lo que cuelga no es rígido: se balancea y gira sobre sí mismo
            visual.localPosition = new Vector3(0f, Mathf.Sin(t * 0.8f) * 0.12f * (1f - aggro), 0f);
            visual.localRotation = Quaternion.Euler(
                Mathf.Sin(t * 0.37f) * Mathf.Lerp(1.5f, 4f, aggro) + yawKick,
                Mathf.Sin(t * 0.11f) * 12f,                       // gira sobre su eje
                Mathf.Sin(t * 0.29f + 1.3f) * Mathf.Lerp(1.2f, 4f, aggro) - yawKick * 0.7f);

            // alas sueltas: en calma, de vez en cuando una se sacude sola, sin avisar.
            if (aggro < 0.5f && wings.Count > 0 && t >= nextFlap)
            {
                Wing pick = wings[UnityEngine.Random.Range(0, wings.Count)];
                pick.FlapStart = t;
                pick.FlapSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                nextFlap = t + UnityEngine.Random.Range(1.2f, 4f);
            }

            foreach (Wing w in wings)
            {
                float df = t - w.FlapStart;
                // batido: una oscilación que se apaga sola
                float flap = df < 2.2f ? 30f * Mathf.Sin(df * 10f) * Mathf.Exp(-df * 2f) * w.FlapSign : 0f;

                // Cuelgan de lado a lado; en caza se estiran hacia abajo y se agitan fuerte.
                float idle = Mathf.Sin(t * 0.6f + w.Phase) * 1.5f + flap * 0.15f;
                float hang = Mathf.Sin(t * 0.45f + w.Phase * 1.7f) * 2f + flap;
                // tirón hacia abajo: cada ala distinta, nunca a la vez
                float tug = -(14f + 9f * Mathf.Sin(t * 3.1f + w.Phase)
                              + 8f * (Mathf.PerlinNoise(t * 4f, w.Phase) - 0.5f));
                float agit = 38f * Mathf.Sin(t * 15f + w.Phase * 3f) + 10f * Mathf.Sin(t * 23f + w.Phase);
                // y a cada una un rato de lado a lado, a su aire
                float thrash = aggro * 15f * Mathf.Sin(t * 5f + w.Phase * 2f);
                // Lerping by aggro blends calm sway into the hunting tug without a snap. Thrash
                // about the vertical axis adds only while aggressive.
                w.Cable.localRotation = Quaternion.AngleAxis(Mathf.Lerp(idle, tug, aggro), w.Axis)
                    * Quaternion.AngleAxis(thrash, Vector3.up);
                w.Body.localRotation = Quaternion.AngleAxis(Mathf.Lerp(hang, agit, aggro), w.Axis);
            }

            // brillo: titila en caza, late despacio en calma
            float flicker = aggro > 0.5f ? 0.75f + 0.5f * Mathf.Abs(Mathf.Sin(t * 5.5f)) // titila
                                         : 0.85f + 0.2f * Mathf.Sin(t * 1.3f);
            // color de emisión casi blanco
            Color emissive = Color.Lerp(new Color(1f, 0.96f, 0.88f), new Color(1f, 0.97f, 0.92f), aggro)
                             * (Mathf.Lerp(1.3f, 1.8f, aggro) * flicker);
            foreach (MeshRenderer r in renderers)
            {
                if (r == null) continue;
                // A property block sets emission per renderer without instancing or changing the
                // shared material. Reading it first keeps any other properties already set on it.
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_EmissiveColor", emissive);
                r.SetPropertyBlock(mpb);
            }
            if (glow != null) glow.color = new Color(1f, 0.93f, 0.8f);
            if (mainThread != null)
            {
                // The thread starts at the swaying visual, not at the network centre, so it
                // follows the bob and tilt.
                Vector3 top = visual.position;
                mainThread.SetPosition(0, top);
                mainThread.SetPosition(1, top + Vector3.up * 220f); // sube hasta perderse de vista
            }
        }

        AudioSource MakeLoop(AudioSource reuse, List<AudioClip> clips, float maxDistance)
        {
            // An empty clip list yields null. The reused source is then left as it was.
            if (clips.Count == 0) return null;
            AudioSource s = reuse != null ? reuse : gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = true;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear; // al llegar al límite baja solo, sin corte
            s.minDistance = 6f;
            s.maxDistance = maxDistance;
            s.dopplerLevel = 0f;
            s.clip = clips[UnityEngine.Random.Range(0, clips.Count)];
            s.volume = 0f;
            // A random start of up to 90% of the clip keeps several angels from playing the same
            // loop in sync.
            s.time = UnityEngine.Random.Range(0f, s.clip.length * 0.9f); // no todos igual de alineados
            s.Play();
            return s;
        }

        /// <summary>Cada estado suena de fondo; el paso de uno a otro se funde en vez de cortarse.</summary>
        void Sounds()
        {
            float vol = Mathf.Clamp01(Plugin.Volume.Value);
            // Without an aggressive loop the calm loop never fades out, even while hunting.
            if (loopAggro == null) { if (loopCalm != null) loopCalm.volume = vol; return; }
            if (loopCalm != null) loopCalm.volume = vol * (1f - aggro);
            loopAggro.volume = vol * aggro;
        }

        // ---------- Estado de red ----------

        internal void OnState(int st, int target)
        {
            if (IsServer) return;
            // stateTime is reset only on a real state change, so a Hunt message that only changes
            // the target does not restart the timer.
            if ((int)state != st) stateTime = 0f;
            state = (AngelState)st; targetIdx = target;
        }

        /// <summary>
        /// fwdY is accepted but not used; only the position is followed.
        /// </summary>
        internal void OnPos(Vector3 pos, float fwdY)
        {
            if (IsServer) return;
            netPos = pos;
            // The first position snaps straight to the target so a late-joining client does not
            // glide across the map.
            if (!hasNetPos) { transform.position = pos; hasNetPos = true; }
        }

        /// <summary>Cambia de estado y se lo cuenta a todos.</summary>
        void SetState(AngelState s, int target)
        {
            if (s != state || target != targetIdx)
                Plugin.Log.LogInfo($"[AngelColgante] Estado {state} -> {s} (objetivo {target})");
            // This always resets stateTime and always broadcasts, even when the state is the same
            // and only the target changes.
            state = s; targetIdx = target; stateTime = 0f;
            AngelNet.Broadcast(new AngelNet.Packet
            {
                Type = AngelNet.MessageType.State, Id = NetworkObjectId, Index = (int)s, Detail = target,
            }, false);
        }

        // Próximo envío de la posición a los clientes.
        float nextPosSync;
        void ServerTick(float dt)
        {
            if (Time.time >= nextPosSync)
            {
                // About 12.5 position messages per second. Clients smooth between them in Update.
                nextPosSync = Time.time + 0.08f;
                AngelNet.Broadcast(new AngelNet.Packet { Type = AngelNet.MessageType.Pos, Id = NetworkObjectId, Position = transform.position }, true);
            }

            // el suelo se mide cada 0.4 s, no en cada frame
            if (Time.time >= groundCheckTime)
            {
                groundCheckTime = Time.time + 0.4f;
                groundY = GroundAt(transform.position, transform.position.y);
            }
            float groundTarget = groundY + Plugin.PatrolHeight.Value + RingDrop;
            // Noise is made only while hunting, grabbing or carrying, at most once a second, and
            // only when HuntNoiseRange is positive.
            if (Aggressive && Plugin.HuntNoiseRange.Value > 0f && Time.time >= nextNoise && RoundManager.Instance != null)
            {
                nextNoise = Time.time + 1f;
                Vector3 vis = transform.position - Vector3.up * RingDrop; // el visual queda por debajo del centro
                // el sonido nace en el suelo: el radio es 3D y una bajada larga se las comía
                Vector3 noiseAt = new Vector3(vis.x, Mathf.Max(groundY + 0.5f, vis.y - 6f), vis.z);
                RoundManager.Instance.PlayAudibleNoise(noiseAt, Plugin.HuntNoiseRange.Value, 0.8f, noiseCount++, false, 77541);
            }
            // The noise id counter starts again from 0 at each aggressive phase.
            if (!Aggressive) noiseCount = 0;
            switch (state)
            {
                // ---- Aparece desde la columna de luz ----
                case AngelState.Spawning:
                {
                    MoveTo(new Vector3(transform.position.x, spawnTargetY, transform.position.z), 7f, dt);
                    // Patrol begins only once the angel is within 0.3 m of the spawn height, so
                    // patrol destinations are not picked mid-descent.
                    if (Mathf.Abs(transform.position.y - spawnTargetY) < 0.3f)
                    {
                        PickPatrolDest();
                        SetState(AngelState.Patrol, -1);
                    }
                    break;
                }

                // ---- Patrulla y deja hilos ----
                case AngelState.Patrol:
                {
                    Vector3 dest = new Vector3(patrolDest.x, groundTarget, patrolDest.z);
                    MoveTo(dest, Plugin.PatrolSpeed.Value, dt);

                    Vector3 d = Flat(transform.position - patrolDest);
                    // A new destination is chosen on arrival within 4 m, or after 70 s if the
                    // angel never gets there.
                    if (d.magnitude < 4f || Time.time > patrolDestTime) PickPatrolDest();

                    if (Time.time >= nextThread)
                    {
                        nextThread = Time.time + threadInterval * UnityEngine.Random.Range(0.7f, 1.3f);
                        TryDropThread();
                    }

                    CheckUnder();

                    // This runs every tick, so a mark placed by a thread or by CheckUnder starts
                    // the hunt right away.
                    int found = AngelDirector.ServerChooseTarget(out _);
                    if (found >= 0) SetState(AngelState.Hunt, found);
                    break;
                }

                // ---- Persigue al marcado ----
                case AngelState.Hunt:
                {
                    int idx = AngelDirector.ServerChooseTarget(out bool covered);
                    if (idx < 0) { SetState(AngelState.Return, -1); break; }
                    if (idx != targetIdx) SetState(AngelState.Hunt, idx);

                    // The counter builds only while the target is covered and resets the moment it
                    // is not. It takes 0.75 s of unbroken cover before the angel moves to Wait.
                    coverTimer = covered ? coverTimer + dt : 0f;
                    if (coverTimer > 0.75f) // pasado un rato, espera a un lado
                    {
                        coverTimer = 0f;
                        waitPoint = WaitPointFor(AngelNet.Player(idx));
                        SetState(AngelState.Wait, idx);
                        break;
                    }

                    PlayerControllerB p = AngelNet.Player(idx);
                    // se coloca con el anillo a HangGap sobre el jugador
                    Vector3 hangSpot = p.transform.position + Vector3.up * (HangGap + RingDrop);
                    float dist = Vector3.Distance(transform.position, hangSpot);
                    // velocidad del jugador medida entre dos ticks; un salto imposible (teletransporte,
                    // cambio de objetivo) no cuenta
                    float now = Vector3.Distance(p.transform.position, lastTargetPos) / Mathf.Max(dt, 1e-4f);
                    // A jump above 40 m/s, or the first tick on a new target, counts as standing
                    // still so teleports do not spike the chase speed.
                    if (lastTargetIdx != idx || now > 40f) now = 0f;
                    lastTargetPos = p.transform.position; lastTargetIdx = idx;
                    // se amortigua para no seguir cada tirón
                    targetSpeed = Mathf.Lerp(targetSpeed, now, 1f - Mathf.Exp(-3f * dt));
                    float speed = Mathf.Max(Plugin.HuntMinSpeed.Value, targetSpeed * Plugin.HuntFactor.Value);
                    if (Time.time >= nextSpeedLog)
                    {
                        nextSpeedLog = Time.time + 3f;
                        Plugin.Log.LogInfo($"[AngelColgante] Caza: jugador a {targetSpeed:0.0} m/s, angel a {speed:0.0} m/s, distancia {dist:0.0} m");
                    }
                    // The speed is at least HuntMinSpeed, or the player's speed times HuntFactor.
                    // It then drops linearly inside 4 m, down to half at 2 m and closer, to avoid
                    // overshooting the hang spot.
                    MoveTo(hangSpot, speed * Mathf.Clamp(dist / 4f, 0.5f, 1f), dt);

                    Vector3 near = Flat(transform.position - hangSpot);
                    // A grab needs the angel within 1.3 m horizontally and 1.2 m vertically of the
                    // hang spot.
                    if (near.magnitude < 1.3f
                        && Mathf.Abs(transform.position.y - hangSpot.y) < 1.2f
                        && !p.isClimbingLadder) // a media escalera no lo agarra
                    {
                        AngelDirector.ServerGrab(idx, NetworkObjectId, p.transform.position, p.transform.eulerAngles.y);
                        SetState(AngelState.Grab, idx);
                    }
                    break;
                }

                // ---- Espera a distancia hasta volver a cazar ----
                case AngelState.Wait:
                {
                    int idx = AngelDirector.ServerChooseTarget(out bool covered);
                    if (idx < 0) { SetState(AngelState.Return, -1); break; }

                    // This mirrors Hunt: in Wait, 0.75 s with the target out of cover, unbroken, sends
                    // it back to Hunt.
                    coverTimer = covered ? 0f : coverTimer + dt;
                    if (coverTimer > 0.75f)
                    {
                        coverTimer = 0f;
                        SetState(AngelState.Hunt, idx);
                        break;
                    }

                    // targetIdx is changed here without SetState, so clients keep the old target
                    // index until the next state message.
                    if (idx != targetIdx) { waitPoint = WaitPointFor(AngelNet.Player(idx)); targetIdx = idx; }
                    PlayerControllerB p = AngelNet.Player(idx);
                    // si se alejan, se acerca el punto
                    if (p != null && Flat(waitPoint - p.transform.position).magnitude > 20f)
                        waitPoint = WaitPointFor(p);
                    MoveTo(new Vector3(waitPoint.x, groundTarget, waitPoint.z), Plugin.PatrolSpeed.Value * 2.5f, dt);
                    break;
                }

                // ---- Sube a quien agarró, y se lo lleva un rato ----
                case AngelState.Grab:
                case AngelState.Carry:
                {
                    AngelDirector.Carry carry = AngelDirector.GetCarry(targetIdx);
                    // No carry record means the director has released the player; the angel then
                    // returns instead of hovering.
                    if (carry == null) { SetState(AngelState.Return, -1); break; }

                    // la altura del vuelo la lleva el director
                    float lift = carry.Lift;
                    Vector3 up = carry.Start + Vector3.up * (lift + HangGap + RingDrop);
                    // Grab climbs slowly at 6 m/s while the threads attach. Carry follows the
                    // director's lift at up to 20 m/s.
                    MoveTo(up, state == AngelState.Grab ? 6f : 20f, dt);

                    if (state == AngelState.Grab && carry.Elapsed >= carry.AttachDuration) SetState(AngelState.Carry, targetIdx);

                    // si el jugador murió o se fue, lo suelta
                    PlayerControllerB p = AngelNet.Player(targetIdx);
                    if (p == null || p.isPlayerDead || !p.isPlayerControlled)
                    {
                        AngelDirector.ServerRelease(targetIdx, false);
                        break;
                    }

                    // The release time runs from the start of the grab: the attach time plus
                    // FlightSeconds.
                    if (state == AngelState.Carry && carry.Elapsed >= carry.AttachDuration + Plugin.FlightSeconds.Value)
                    {
                        // se acabó el vuelo: lo suelta desde la altura alcanzada
                        Plugin.Log.LogInfo($"[AngelColgante] Se acabo el vuelo: suelta al jugador {targetIdx} a {lift:0.0} m");
                        AngelDirector.ServerRelease(targetIdx, false);
                    }
                    break;
                }

                // ---- Vuelve a su patrulla ----
                case AngelState.Return:
                {
                    MoveTo(new Vector3(transform.position.x, groundTarget, transform.position.z), 6f, dt);
                    // For the first 1.5 s of Return no new hunt can start, which gives a released
                    // player a head start.
                    if (stateTime > 1.5f)
                    {
                        int found = AngelDirector.ServerChooseTarget(out _);
                        if (found >= 0) { SetState(AngelState.Hunt, found); break; }
                    }
                    // Patrol resumes once the angel is within 1 m of patrol height.
                    if (Mathf.Abs(transform.position.y - groundTarget) < 1f) { PickPatrolDest(); SetState(AngelState.Patrol, -1); }
                    break;
                }
            }
        }

        void MoveTo(Vector3 goal, float speed, float dt)
        {
            transform.position = Vector3.MoveTowards(transform.position, goal, speed * dt);
        }

        /// <summary>
        /// El suelo que hay debajo. El rayo arranca 5 m por encima para no empezar
        /// dentro de un objeto sólido.
        /// </summary>
        internal static float GroundAt(Vector3 pos, float fromY)
        {
            // A mask of -1 hits every layer when StartOfRound is not ready yet.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            if (Physics.Raycast(new Vector3(pos.x, Mathf.Max(fromY, pos.y) + 5f, pos.z),
                Vector3.down, out RaycastHit hit,
                400f, mask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            // With no hit, this value makes groundTarget equal the current height, so the angel
            // holds altitude instead of diving.
            return pos.y - Plugin.PatrolHeight.Value - RingDrop;
        }

        /// <summary>Un nodo exterior lejano; si no hay, un punto a menos de 90 m de la nave.</summary>
        void PickPatrolDest()
        {
            // Every new destination carries its own 70 s timeout.
            patrolDestTime = Time.time + 70f;
            GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.outsideAINodes : null;
            if (nodes != null && nodes.Length > 0)
            {
                // varios intentos: uno sale justo debajo y no va a ningún lado
                for (int i = 0; i < 8; i++)
                {
                    GameObject n = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                    if (n == null) continue;
                    // Nodes within 20 m horizontally are skipped. After 8 failed picks the
                    // fallback circle is used.
                    if (Flat(n.transform.position - transform.position).magnitude < 20f) continue;
                    patrolDest = n.transform.position;
                    return;
                }
            }
            Vector3 c = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
            // The fallback is up to 90 m from the elevator in any direction, at the elevator's
            // height, but patrol overrides the height anyway.
            Vector2 off = UnityEngine.Random.insideUnitCircle * 90f;
            patrolDest = c + new Vector3(off.x, 0f, off.y);
        }

        // ---------- Cuántos hilos deja, según el tamaño de la luna ----------

        float nextSpeedLog;
        void ComputeThreadBudget()
        {
            float area = 0f; int nodes = 0; bool fromNodes;
            try
            {
                GameObject[] arr = RoundManager.Instance != null ? RoundManager.Instance.outsideAINodes : null;
                var pts = new List<Vector2>();
                if (arr != null)
                    foreach (GameObject n in arr)
                        if (n != null) pts.Add(new Vector2(n.transform.position.x, n.transform.position.z));
                nodes = pts.Count;
                area = HullArea(pts);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[AngelColgante] No se pudo medir la luna: {e.Message}"); }
            // A hull smaller than 500 m² is treated as too few nodes, and a default of 40000 m² is
            // used.
            fromNodes = area > 500f;
            // sin nodos suficientes se usa una superficie por defecto
            if (!fromNodes) area = 40000f;

            // Example: 40000 m² with density 1 and multiplier 1 gives 40 threads before the clamp.
            // A negative setting acts as 0.
            float raw = (area / 1000f) * Mathf.Max(0, Plugin.ThreadDensity.Value) * Mathf.Max(0, Plugin.ThreadMultiplier.Value);
            int min = Mathf.Max(0, Plugin.ThreadMin.Value);
            // max is forced to at least min, so Clamp never gets an inverted range.
            int max = Mathf.Max(min, Plugin.ThreadMax.Value);
            threadTarget = Mathf.Clamp(Mathf.RoundToInt(raw), min, max);

            // reparten su vida entre los que tienen que quedar
            threadInterval = threadTarget > 0 ? Mathf.Clamp(Mathf.Max(10f, Plugin.ThreadLife.Value) / threadTarget, 1.5f, 30f) : 9999f;
            Plugin.Log.LogInfo($"[AngelColgante] Superficie exterior: {area:0} m2 ({(fromNodes ? nodes + " nodos" : "sin nodos, valor por defecto")}) -> {threadTarget} hilos, uno cada {threadInterval:0.0} s");
        }

        /// <summary>Área de los nodos del exterior: su envolvente convexa.</summary>
        static float HullArea(List<Vector2> p)
        {
            // The list passed in is sorted in place.
            if (p.Count < 3) return 0f;
            // envolvente convexa (Andrew monotone chain)
            p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            float Cross(Vector2 r, Vector2 a, Vector2 b) => (a.x - r.x) * (b.y - r.y) - (a.y - r.y) * (b.x - r.x);
            var h = new Vector2[p.Count * 2]; int k = 0;
            for (int i = 0; i < p.Count; i++)
            {
                while (k >= 2 && Cross(h[k - 2], h[k - 1], p[i]) <= 0) k--;
                h[k++] = p[i];
            }
            for (int i = p.Count - 2, t = k + 1; i >= 0; i--)
            {
                while (k >= t && Cross(h[k - 2], h[k - 1], p[i]) <= 0) k--;
                h[k++] = p[i];
            }
            float area = 0f;
            // Shoelace sum over the closed hull. The chain repeats the first point at the end, so
            // no wrap-around term is needed. Example: a 10×10 square gives 100.
            for (int i = 0; i + 1 < k; i++) area += h[i].x * h[i + 1].y - h[i + 1].x * h[i].y;
            return Mathf.Abs(area) * 0.5f;
        }

        // ---------- Deja hilos ----------

        void TryDropThread()
        {
            // The threadTarget limit counts all threads the director holds.
            if (AngelDirector.ThreadCount >= threadTarget) return;
            Vector2 off = UnityEngine.Random.insideUnitCircle * 2.5f;
            // The start point is scattered within 2.5 m and sits 0.5 m below the visual, so the
            // ray does not hit the angel's own colliders.
            Vector3 from = new Vector3(transform.position.x + off.x, transform.position.y - RingDrop - 0.5f, transform.position.z + off.y);
            var sor = StartOfRound.Instance;
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 200f, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;
            if (Vector3.Distance(hit.point, sor.elevatorTransform.position) < 16f) return; // no sobre la nave
            // A normal's y below 0.6 means a slope steeper than about 53 degrees.
            if (hit.normal.y < 0.6f) return;                                               // nada de pendientes
            // Threads sit ThreadBottom above the hit point, and their top is 75 m above the
            // ground.
            AngelDirector.ServerAddThread(hit.point + Vector3.up * Plugin.ThreadBottom.Value, hit.point.y + 75f);
        }

        // ---------- Pasar debajo ----------

        void CheckUnder()
        {
            var sor = StartOfRound.Instance;
            float r = Plugin.UnderRadius.Value;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                // Distance is checked horizontally only, so any height below the centre counts as
                // being underneath.
                if (Flat(p.transform.position - transform.position).magnitude > r) continue;
                if (p.transform.position.y > transform.position.y) continue; // por encima no cuenta
                if (AngelDirector.IsCovered(p)) continue; // bajo una cubierta está a salvo
                // This runs every patrol tick for each player in range. Repeated marks of the same
                // player are handled by ServerMark.
                AngelDirector.ServerMark(i, p.transform.position, Plugin.BellUnder.Value, Localizer.Translate("pasar debajo", "walked under"));
            }
        }

        Vector3 waitPoint;

        /// <summary>Punto a 10 m del jugador, del lado donde está el ángel.</summary>
        Vector3 WaitPointFor(PlayerControllerB p)
        {
            if (p == null) return transform.position;
            Vector3 side = Flat(transform.position - p.transform.position);
            // If the player stands right under the angel, the side falls back to world forward.
            if (side.sqrMagnitude < 0.01f) side = Vector3.forward;
            side = side.normalized;
            return p.transform.position + side * 10f;
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>Punto de amarre k de los hilos que sujetan a la víctima, sobre el anillo.</summary>
        internal Vector3 TieAnchor(int k)
        {
            // Anchors sit 0.08 scaled units above the ring. k 0 and 2 are 0.12 to either side of k
            // 1, and k 2 is also pushed 0.08 forward.
            float s = Scale;
            Vector3 a = new Vector3((k - 1) * 0.12f * s,
                                    -AngelAssets.RingY * s + 0.08f * s, // sobre el anillo, pegados
                                    (k == 2 ? 0.08f : 0f) * s);
            return transform.position + a;
        }
    }
}
