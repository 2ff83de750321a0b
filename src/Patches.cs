/*
 * Forwards game calls to DeathCam through Harmony: each nested class holds one prefix or postfix
 * and keeps no state of its own. Void prefixes and postfixes only observe, running before or after
 * the game's method, while the two bool prefixes decide whether that method runs at all.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalDeathCam
{
    // Joins the death camera to the game: one small patch per game method it needs.

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    internal static class KillPlayerPatch
    {
        /// <summary>
        /// Runs before the game's KillPlayer body, so DeathCam sees the player as it was just
        /// before dying.
        /// </summary>
        private static void Prefix(PlayerControllerB __instance)
        {
            DeathCam.OnKillPlayer(__instance);
        }

        /// <summary>
        /// Harmony skips this postfix if KillPlayer throws; otherwise it runs once the kill is
        /// done.
        /// </summary>
        private static void Postfix(PlayerControllerB __instance)
        {
            DeathCam.OnLocalPlayerKilled(__instance);
        }
    }

    /// <summary>
    /// Named by string because the game's LateUpdate is not public; this postfix runs after that
    /// body every frame.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    internal static class LateUpdatePatch
    {
        private static void Postfix()
        {
            DeathCam.AfterGameCameraUpdate();
        }
    }

    // The game's own spectator orbit is held off while the death view runs.
    [HarmonyPatch(typeof(PlayerControllerB), "RaycastSpectateCameraAroundPivot")]
    internal static class SpectatorOrbitPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the game's orbit for this player.
        /// </summary>
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !DeathCam.BlocksSightOf(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetNightVisionEnabled))]
    internal static class NightVisionPatch
    {
        private static void Postfix(PlayerControllerB __instance)
        {
            DeathCam.AfterNightVisionUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(SoundManager), nameof(SoundManager.SetDiageticMixerSnapshot))]
    internal static class MixerSnapshotPatch
    {
        /// <summary>
        /// Harmony fills snapshotID from the original's argument of that name; returning false
        /// drops the snapshot change.
        /// </summary>
        private static bool Prefix(int snapshotID)
        {
            return DeathCam.AllowMixerSnapshot(snapshotID);
        }
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.UpdateBoxesSpectateUI))]
    internal static class SpectateUIPatch
    {
        private static void Postfix()
        {
            DeathCam.AfterSpectateUIUpdate();
        }
    }

    // The performance report: the round is over.
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats))]
    internal static class EndOfRoundPatch
    {
        /// <summary>
        /// A prefix, so DeathCam hears of the round's end before the report is filled.
        /// </summary>
        private static void Prefix()
        {
            DeathCam.OnEndOfRound();
        }
    }
}
