/*
 * Hooks the game through Harmony at four points. Level start registers networking, clears angel
 * state and makes sure an AngelDirector is attached. Shovel hits, knife hits and player teleports
 * are each forwarded to the director. The hit patches are prefixes that skip cancelled swings and
 * catch their own exceptions, so the game's hit logic still runs.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace AngelColgante
{
    internal static class Patches
    {
        /// <summary>Resetea marcas/hilos y asegura el director en cada nivel.</summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        private static class StartPatch
        {
            [HarmonyPostfix]
            private static void Postfix(StartOfRound __instance)
            {
                // Runs on every StartOfRound.Start. Registering again replaces the earlier
                // handler, and ClearAll empties marks and threads before the director is reused or
                // created.
                AngelNet.Register();
                AngelDirector.ClearAll();
                // The director lives on the StartOfRound object. This check keeps a second copy
                // from being added when Start runs again on the same object.
                if (__instance.GetComponent<AngelDirector>() == null)
                {
                    __instance.gameObject.AddComponent<AngelDirector>();
                }
            }
        }

        /// <summary>Avisa al director de cada golpe de pala.</summary>
        [HarmonyPatch(typeof(Shovel), nameof(Shovel.HitShovel))]
        private static class ShovelPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Shovel __instance, bool cancel)
            {
                if (cancel)
                {
                    return;
                }
                // Errors are logged as warnings and not rethrown, so a fault in the director does
                // not stop the shovel hit.
                try
                {
                    AngelDirector.LocalSwing(__instance.playerHeldBy);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[AngelColgante] Pala: " + e.Message);
                }
            }
        }

        /// <summary>Avisa al director de cada golpe de cuchillo.</summary>
        [HarmonyPatch(typeof(KnifeItem), nameof(KnifeItem.HitKnife))]
        private static class KnifePatch
        {
            [HarmonyPrefix]
            private static void Prefix(KnifeItem __instance, bool cancel)
            {
                if (cancel)
                {
                    return;
                }
                // As with the shovel, a failure is only logged and the knife hit still runs.
                try
                {
                    AngelDirector.LocalSwing(__instance.playerHeldBy);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[AngelColgante] Cuchillo: " + e.Message);
                }
            }
        }

        /// <summary>Avisa al director de cada teletransporte (solo cuenta el jugador local).</summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer))]
        private static class TeleportPatch
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerControllerB __instance)
            {
                // Runs after every TeleportPlayer call, for whichever player instance was
                // teleported.
                AngelDirector.OnLocalTeleported(__instance);
            }
        }
    }
}
