/*
 * Plugin entry point. Awake binds every option under English names and replaces a few specific
 * stored values. It then loads the bell, neutral, aggressive and lift sound clips from .ogg files
 * under the DLL folder, initializes assets, registers the enemy and applies all Harmony patches.
 * Config entries and clip lists are static so the rest of the mod reads them without an instance.
 * Sounds load synchronously inside Awake, so startup waits for them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace AngelColgante
{
    /// <summary>
    /// With a hard dependency, BepInEx does not load this plugin when LethalLib is absent.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and null before the plugin has loaded.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Directory of the plugin DLL; FindFile and LoadClips search from here and its subfolders.
        /// </summary>
        internal static string Folder;

        // Configuración
        internal static ConfigEntry<float> Chance, SpawnHour, SpawnWindow;
        internal static ConfigEntry<string> Moons;
        internal static ConfigEntry<bool> TestMode;
        internal static ConfigEntry<float> PatrolHeight, PatrolSpeed, HuntMinSpeed, HuntFactor;
        internal static ConfigEntry<float> ThreadDensity, ThreadMultiplier, ThreadBottom, ThreadWidth, ThreadVisibility;
        internal static ConfigEntry<int> ThreadMin, ThreadMax;
        internal static ConfigEntry<float> ThreadLife, MarkSeconds, UnderRadius;
        internal static ConfigEntry<bool> BellUnder;
        internal static ConfigEntry<int> Damage, Hits;
        internal static ConfigEntry<float> FlightSeconds, LiftSpeed, UntieSeconds;
        internal static ConfigEntry<bool> SafeFall, HangCorpse;
        internal static ConfigEntry<float> Size, CrossbarOpacity, HaloGlow;
        internal static ConfigEntry<float> Volume, BellDistance, HuntNoiseRange;
        internal static ConfigEntry<bool> SilenceWhileLifted;

        /// <summary>
        /// Filled in Awake by file-name prefix ("campana", "neutral", "agresivo", "elevacion"),
        /// each sorted by path. A prefix with no matching files leaves its list empty.
        /// </summary>
        internal static readonly List<AudioClip> BellClips = new List<AudioClip>();
        internal static readonly List<AudioClip> NeutralClips = new List<AudioClip>();
        internal static readonly List<AudioClip> AggressiveClips = new List<AudioClip>();
        internal static readonly List<AudioClip> LiftClips = new List<AudioClip>();

        /// <summary>
        /// Keyed by the plugin GUID. PatchAll at the end of Awake uses it to apply every
        /// [HarmonyPatch] class in this assembly.
        /// </summary>
        private readonly Harmony harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Folder = System.IO.Path.GetDirectoryName(Info.Location);
            ConfigFile c = Config;

            // ── Aparición ──
            Chance = Localizer.Bind(c, "Aparicion", "Probabilidad", 0.2f,
                "Probabilidad (0 a 1) de que aparezca un angel cada dia en una luna exterior.",
                "Chance (0 to 1) that an angel appears each day on an outdoor moon.");
            // On the 24-hour clock: with the defaults of 14 and a 2-hour window, the spawn falls
            // between 14:00 and 16:00.
            SpawnHour = Localizer.Bind(c, "Aparicion", "HoraAparicion", 14f,
                "Hora del dia (formato 24 h) a partir de la cual puede aparecer. 14 = 2 PM.",
                "Hour of the day (24 h) from which it can appear. 14 = 2 PM.");
            SpawnWindow = Localizer.Bind(c, "Aparicion", "VentanaHoras", 2f,
                "Aparece en un momento al azar entre HoraAparicion y HoraAparicion + este valor.",
                "It appears at a random time between SpawnHour and SpawnHour + this value.");
            // An empty string means no moon filter.
            Moons = Localizer.Bind(c, "Aparicion", "Lunas", "",
                "Lunas donde puede aparecer, separadas por coma (ej: Experimentation,Vow). Vacio = todas las lunas con exterior.",
                "Moons where it can appear, comma separated (e.g. Experimentation,Vow). Empty = every outdoor moon.");
            TestMode = Localizer.Bind(c, "Aparicion", "ModoPrueba", false,
                "Para probar: aparece siempre, 20 segundos despues de aterrizar, sin importar la hora.",
                "For testing: always appears, 20 seconds after landing, regardless of the time.");
            PatrolHeight = Localizer.Bind(c, "Aparicion", "AlturaPatrulla", 34f,
                "Altura sobre el suelo (metros) a la que patrulla.",
                "Height above the ground (meters) it patrols at.");
            PatrolSpeed = Localizer.Bind(c, "Aparicion", "VelocidadPatrulla", 3.5f,
                "Velocidad de patrulla (m/s).", "Patrol speed (m/s).");
            HuntFactor = Localizer.Bind(c, "Aparicion", "FactorCaza", 1.15f,
                "Al perseguir, va a la velocidad del jugador multiplicada por este valor (1.15 = 15% mas rapido que el jugador).",
                "When chasing, it moves at the player's speed times this value (1.15 = 15% faster than the player).");
            HuntMinSpeed = Localizer.Bind(c, "Aparicion", "VelocidadCazaMinima", 6f,
                "Velocidad minima al perseguir (m/s), aunque el jugador este quieto.",
                "Minimum chase speed (m/s), even if the player stands still.");

            // ── Hilos ──
            ThreadDensity = Localizer.Bind(c, "Hilos", "Densidad", 1f,
                "Hilos por cada 1000 m2 de superficie exterior de la luna (se mide al aparecer el angel).",
                "Threads per 1000 m2 of the moon's outdoor area (measured when the angel appears).");
            ThreadMultiplier = Localizer.Bind(c, "Hilos", "Multiplicador", 1f,
                "Multiplica la cantidad de hilos calculada (2 = el doble, 0.5 = la mitad).",
                "Multiplies the calculated thread amount (2 = double, 0.5 = half).");
            ThreadMin = Localizer.Bind(c, "Hilos", "Minimo", 15,
                "Minimo de hilos a la vez, aunque la luna sea chica.",
                "Minimum threads at once, even on small moons.");
            ThreadMax = Localizer.Bind(c, "Hilos", "Maximo", 120,
                "Maximo de hilos a la vez, aunque la luna sea enorme.",
                "Maximum threads at once, even on huge moons.");
            // A stored 45 is replaced by 120 on every load, so 45 cannot be kept as a setting; any
            // other value is left alone. With BepInEx's default save-on-set behaviour, the
            // assignment also rewrites the file.
            if (ThreadMax.Value == 45) ThreadMax.Value = 120;
            ThreadLife = Localizer.Bind(c, "Hilos", "DuracionHilo", 150f,
                "Segundos que dura cada hilo antes de desaparecer (el angel coloca nuevos).",
                "Seconds each thread lasts before it disappears (the angel places new ones).");
            ThreadBottom = Localizer.Bind(c, "Hilos", "AlturaInferior", 0.3f,
                "A cuantos metros del suelo termina cada hilo.",
                "How many meters above the ground each thread ends.");
            ThreadWidth = Localizer.Bind(c, "Hilos", "Grosor", 0.012f,
                "Grosor de los hilos (metros).", "Thread width (meters).");
            ThreadVisibility = Localizer.Bind(c, "Hilos", "Visibilidad", 0.55f,
                "Que tan visibles son los hilos (0 a 1).",
                "How visible the threads are (0 to 1).");

            // ── Marca ──
            MarkSeconds = Localizer.Bind(c, "Marca", "Duracion", 60f,
                "Segundos que dura la marca (halo) sobre el jugador.",
                "Seconds the mark (halo) lasts on the player.");
            // Migración de valores de versiones anteriores
            if (Mathf.Approximately(PatrolHeight.Value, 26f)) PatrolHeight.Value = 34f;
            // These checks, like the PatrolHeight check just above, sit after MarkSeconds because
            // all four entries must be bound first. Mathf.Approximately matches only values equal
            // within float tolerance: a stored Chance of 0.35 becomes 0.2, while 0.36 stays.
            if (Mathf.Approximately(Chance.Value, 0.35f)) Chance.Value = 0.2f;
            if (Mathf.Approximately(SpawnWindow.Value, 1.5f)) SpawnWindow.Value = 2f;
            if (Mathf.Approximately(MarkSeconds.Value, 90f)) MarkSeconds.Value = 60f;
            UnderRadius = Localizer.Bind(c, "Marca", "RadioDebajo", 4f,
                "Distancia horizontal (metros) para considerar que un jugador paso por debajo del angel.",
                "Horizontal distance (meters) to count as passing under the angel.");
            BellUnder = Localizer.Bind(c, "Marca", "CampanaAlPasarDebajo", true,
                "Tambien suena la campana cuando te marca por pasar debajo.",
                "Also ring the bell when you get marked for passing under it.");

            // ── Ataque ──
            Damage = Localizer.Bind(c, "Ataque", "Dano", 10,
                "Dano de cada golpe al atrapar.", "Damage of each hit when grabbing.");
            Hits = Localizer.Bind(c, "Ataque", "Golpes", 3,
                "Golpes al atrapar (cada uno ata un hilo, maximo 3).",
                "Hits when grabbing (each ties a thread, max 3).");
            FlightSeconds = Localizer.Bind(c, "Ataque", "SegundosVuelo", 30f,
                "Segundos de vuelo antes de soltar al jugador.",
                "Seconds of flight before dropping the player.");
            LiftSpeed = Localizer.Bind(c, "Ataque", "VelocidadSubida", 0.99f,
                "Velocidad con la que sube con el jugador (m/s).",
                "Speed it rises with the player (m/s).");
            // Same pattern: a stored 0.9 becomes 0.99.
            if (Mathf.Approximately(LiftSpeed.Value, 0.9f)) LiftSpeed.Value = 0.99f;
            UntieSeconds = Localizer.Bind(c, "Ataque", "SegundosDesatar", 1.2f,
                "Segundos manteniendo [E] mirando un hilo para desatarlo.",
                "Seconds holding [E] while looking at a thread to untie it.");
            HangCorpse = Localizer.Bind(c, "Ataque", "ColgarCadaver", true,
                "Si mueres por la caida, un hilo te deja colgando del cuello sobre el suelo.",
                "If you die from the fall, a thread leaves your body hanging by the neck above the ground.");
            SafeFall = Localizer.Bind(c, "Ataque", "SinDanoAlDesatarte", false,
                "Si te desatas, la caida no hace dano. Apagado = dano por caida normal segun la altura.",
                "If you untie yourself, the fall does no damage. Off = normal fall damage based on height.");

            // ── Aspecto ──
            Size = Localizer.Bind(c, "Aspecto", "Tamano", 7.5f,
                "Alto total del titere (alas + hilos + cruceta) en metros.",
                "Total puppet height (wings + strings + crossbar) in meters.");
            // Either stored size, 4.2 or 6, becomes 7.5.
            if (Mathf.Approximately(Size.Value, 4.2f) || Mathf.Approximately(Size.Value, 6f)) Size.Value = 7.5f;
            CrossbarOpacity = Localizer.Bind(c, "Aspecto", "OpacidadCruceta", 0.16f,
                "Opacidad de la cruceta (0 = invisible, 1 = solida).",
                "Crossbar opacity (0 = invisible, 1 = solid).");
            HaloGlow = Localizer.Bind(c, "Aspecto", "BrilloHalo", 1f,
                "Brillo del halo de los jugadores marcados.",
                "Glow of the marked players' halo.");

            // ── Sonido ──
            Volume = Localizer.Bind(c, "Sonido", "Volumen", 1f,
                "Volumen general del angel (0 a 1).", "Overall angel volume (0 to 1).");
            BellDistance = Localizer.Bind(c, "Sonido", "DistanciaCampana", 90f,
                "Distancia a la que se escucha la campana (metros).",
                "Distance at which the bell can be heard (meters).");
            HuntNoiseRange = Localizer.Bind(c, "Sonido", "RuidoCaza", 30f,
                "Alcance (metros) del ruido que atrae a criaturas que se guian por sonido mientras caza. En " +
                "pasivo no hace ruido para ellas. 0 = nunca.",
                "Range (meters) of the noise that attracts sound-based creatures while hunting. It " +
                "makes no such noise while passive. 0 = never.");
            SilenceWhileLifted = Localizer.Bind(c, "Sonido", "SilencioAlElevar", true,
                "Mientras el angel te eleva, el resto del sonido del juego baja casi hasta el silencio.",
                "While the angel lifts you, the rest of the game's sound fades almost to silence.");

            // Each call searches the plugin folder and all its subfolders for prefix*.ogg. Any
            // file whose name starts with the prefix matches, such as campana2.ogg.
            LoadClips("campana", BellClips);
            LoadClips("neutral", NeutralClips);
            LoadClips("agresivo", AggressiveClips);
            LoadClips("elevacion", LiftClips);

            // Patches are applied last, so the level-start, tool and teleport hooks only become
            // active after config, sounds, assets and enemy registration are in place.
            AngelAssets.Init();
            AngelEnemy.Register();
            harmony.PatchAll();
            Log.LogInfo($"[AngelColgante] v{MyPluginInfo.PLUGIN_VERSION} cargado. Campanas: {BellClips.Count}, neutral: {NeutralClips.Count}, agresivo: {AggressiveClips.Count}");
        }

        /// <summary>Busca un archivo junto a la .dll o en subcarpetas.</summary>
        internal static string FindFile(string name, bool optional = false)
        {
            // The DLL folder is checked first, so a file there wins over copies in subfolders.
            string direct = System.IO.Path.Combine(Folder, name);
            if (System.IO.File.Exists(direct))
            {
                return direct;
            }
            // Otherwise the first path from the recursive search is returned on the loop's first
            // pass. When several copies exist, which one that is depends on the order the file
            // system returns.
            string[] found = System.IO.Directory.GetFiles(Folder, name, System.IO.SearchOption.AllDirectories);
            foreach (string path in found)
            {
                return path;
            }
            // optional only suppresses the error log; null is returned either way.
            if (!optional)
            {
                Log.LogError("[AngelColgante] No se encontro el archivo " + name);
            }
            return null;
        }

        private static void LoadClips(string prefix, List<AudioClip> into)
        {
            // Files that fail to load are skipped, so each list holds only the clips that decoded.
            List<string> files = new List<string>(System.IO.Directory.GetFiles(Folder, prefix + "*.ogg", System.IO.SearchOption.AllDirectories));
            // The default string sort compares text, so campana1 comes before campana2, but
            // campana10 also comes before campana2.
            files.Sort();
            foreach (string path in files)
            {
                AudioClip clip = LoadClip(path);
                if (clip != null)
                {
                    into.Add(clip);
                }
            }
        }

        private static AudioClip LoadClip(string path)
        {
            try
            {
                using UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS);
                ((UnityEngine.Networking.DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                // With streaming turned off just above, the handler decodes the whole file into a
                // complete clip before GetContent reads it.
                UnityEngine.Networking.UnityWebRequestAsyncOperation op = req.SendWebRequest();
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                // If 10 000 ms pass before the request finishes, the loop exits anyway. An
                // unfinished request does not report Success, so the check below logs it and
                // returns null.
                while (!op.isDone && watch.ElapsedMilliseconds < 10000L)
                {
                    System.Threading.Thread.Sleep(2);
                }
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Log.LogError("[AngelColgante] Error cargando " + path + ": " + req.error);
                    return null;
                }
                AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(req);
                // The clip is named after its file without the extension, for example campana1,
                // which is the name shown in the log line below.
                clip.name = System.IO.Path.GetFileNameWithoutExtension(path);
                Log.LogInfo($"[AngelColgante] Sonido cargado: {clip.name} ({clip.length:0.0}s)");
                return clip;
            }
            catch (System.Exception e)
            {
                Log.LogError($"[AngelColgante] Error cargando {path}: {e}");
                return null;
            }
        }
    }
}
