/*
 * Binds config entries under fixed English section and key names, looked up from the Spanish names
 * the plugin passes in, and always uses the English description. Translate likewise always picks
 * the English text, so the config file and the texts are the same for every player.
 */
using BepInEx.Configuration;
using System.Collections.Generic;

namespace AngelColgante
{
    /// <summary>Textos del juego (en inglés fijo).
    /// Cada sección y nombre de opción viene siempre en las dos lenguas: Secciones/Claves.</summary>
    internal static class Localizer
    {
        internal const bool UseEnglish = true;
        /// <summary>
        /// Returns en in every case; es is never read.
        /// </summary>
        internal static string Translate(string es, string en) => en;

        /// <summary>
        /// Maps a Spanish section name to the English heading written to the file. A section that
        /// is not listed keeps the name it was given.
        /// </summary>
        private static readonly Dictionary<string, string> Sections = new Dictionary<string, string>
        {
            { "Aparicion", "Spawning" },
            { "Hilos", "Threads" },
            { "Marca", "Mark" },
            { "Ataque", "Attack" },
            { "Aspecto", "Looks" },
            { "Sonido", "Sound" },
        };

        /// <summary>
        /// Same mapping for option keys. For example, "Densidad" is stored as "Density", and a key
        /// that is not listed passes through unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
            { "Probabilidad", "Chance" },
            { "HoraAparicion", "SpawnHour" },
            { "VentanaHoras", "SpawnWindowHours" },
            { "Lunas", "Moons" },
            { "ModoPrueba", "TestMode" },
            { "AlturaPatrulla", "PatrolHeight" },
            { "VelocidadPatrulla", "PatrolSpeed" },
            { "FactorCaza", "HuntSpeedFactor" },
            { "VelocidadCazaMinima", "HuntMinSpeed" },
            { "Densidad", "Density" },
            { "Multiplicador", "Multiplier" },
            { "Minimo", "MinThreads" },
            { "DuracionHilo", "ThreadLifetime" },
            { "Maximo", "MaxThreads" },
            { "AlturaInferior", "BottomHeight" },
            { "Grosor", "Width" },
            { "Visibilidad", "Visibility" },
            { "Duracion", "Seconds" },
            { "RadioDebajo", "UnderRadius" },
            { "CampanaAlPasarDebajo", "BellWhenPassingUnder" },
            { "Dano", "Damage" },
            { "Golpes", "Hits" },
            { "SegundosVuelo", "FlightSeconds" },
            { "VelocidadSubida", "LiftSpeed" },
            { "SegundosDesatar", "UntieSeconds" },
            { "SinDanoAlDesatarte", "NoFallDamageWhenUntied" },
            { "ColgarCadaver", "HangCorpse" },
            { "Tamano", "Size" },
            { "OpacidadCruceta", "CrossbarOpacity" },
            { "BrilloHalo", "HaloGlow" },
            { "Volumen", "Volume" },
            { "DistanciaCampana", "BellDistance" },
            { "RuidoCaza", "HuntNoiseRange" },
            { "SilencioAlElevar", "SilenceWhileLifted" },
        };

        /// <summary>Bind con descripción EN siempre y sección/clave forzadas a inglés
        /// (así la config es igual para jugadores EN y ES).</summary>
        internal static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T def, string descEs, string descEn)
        {
            // Example: Bind(c, "Hilos", "Minimo", 15, ...) ends up as section "Threads", key
            // "MinThreads", default 15. The English pair identifies the entry in the file, so
            // renaming a value in these tables makes BepInEx read it as a new option at its
            // default.
            if (Sections.TryGetValue(section, out string enSection))
            {
                section = enSection;
            }
            if (Keys.TryGetValue(key, out string enKey))
            {
                key = enKey;
            }
            // descEs is dropped here.
            return c.Bind(section, key, def, descEn);
        }
    }
}
