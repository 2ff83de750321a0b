/*
 * Drives a simulated round through the death cam's lighting, audio and HUD work, and checks the
 * results. Each test sets plugin config values and kills a player with KillPlayer or a crawler
 * strike. It then advances time with Run and reads back the light objects, camera settings, mixer
 * snapshot IDs, canvas alphas and the text gathered in Log. The death light is looked up by its
 * object name on every access, so a destroyed light reads as null. The timings lean on the
 * five-second default duration, after which the view ends and everything is put back.
 */
using System.Linq;
using LethalDeathCam;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// Jobs 10, 11, 12, 13 and 16: the death light, other lights and revival, ghost audio, the HUD
// and the light log.
public class LightTests : Host
{
    /// <summary>
    /// Searches every Light in the scene by name on each access, so it returns null once the death
    /// light is destroyed. The presence and removal checks rely on that.
    /// </summary>
    private static Light DeathLight => Object.FindObjectsOfType<Light>().FirstOrDefault(l => l.name == "LethalDeathCam Light");

    /// <summary>
    /// Includes inactive children, so HUD parts that are hidden or switched off are still found;
    /// throws if no renderer has that name.
    /// </summary>
    private CanvasRenderer Hud(string name) =>
        round.HUDManager.GetComponentsInChildren<CanvasRenderer>(true).First(c => c.name == name);

    [Fact]
    public void TheDeathLightCopiesYourNightVisionFollowsItAndTheViewIsLoggedOnceAndGoesAtTheEnd()
    {
        // A range factor of 1.5 on the night vision's range of 12 gives the expected 18. The night
        // vision's intensity of 360 times the default brightness of 2 gives 720.
        Plugin.LightRange.Value = 1.5f;
        round.LocalPlayer.KillPlayer(Vector3.zero);
        Light light = DeathLight;
        Assert.True(Vector3.Distance(new Vector3(0f, 1.6f, 0f), light.transform.position) < 0.001f);
        Assert.Equal((720f, 18f), (light.intensity, light.range));
        Assert.Equal(new Color(0.6f, 0.8f, 0.6f), light.color);
        // The light keeps tracking the night vision's intensity: after half a second, 100 becomes
        // 100 × 2 = 200.
        round.LocalPlayer.nightVision.intensity = 100f;
        Run(0.5f);
        Assert.Equal(200f, light.intensity);
        // Moving the body 4 m away shows that the light eases toward its target over frames rather
        // than jumping. One frame later it is only partway, between 0.2 and 1 m along x.
        round.LocalPlayer.deadBody.transform.position = new Vector3(4f, 0f, 0f);
        Run(1f / 60f);
        Assert.InRange(light.transform.position.x, 0.2f, 1f);
        // About 1.4 s after death the light sits at the view, lifted to at least 1.6 m, and no
        // light listing has been written yet.
        Run(0.9f);
        Assert.DoesNotContain("Death cam: lights near", Log);
        Vector3 view = SpectateCamera.transform.position;
        Assert.True(Vector3.Distance(new Vector3(view.x, Mathf.Max(1.6f, view.y), view.z), light.transform.position) < 0.01f);
        // By about 3.4 s exactly one listing has been logged, and it marks the death light.
        Run(2f);
        Assert.Single(Log.Split('\n'), line => line.Contains("Death cam: lights near the camera:"));
        Assert.Contains("<- death cam light", Log);
        // The light still exists at about 4.9 s and is gone by about 5.6 s, once the five-second
        // view has ended.
        Run(1.5f);
        Assert.True(light != null);
        Run(0.7f);
        Assert.True(light == null);
    }

    /// <summary>
    /// Off never shows a light, Inside shows it only when your last living frame was inside, and
    /// Always shows it regardless. The neutral colour option swaps the green tint for white.
    /// </summary>
    [Theory]
    [InlineData(DeathLightMode.Off, true, false, false)]
    [InlineData(DeathLightMode.Inside, true, true, false)]
    [InlineData(DeathLightMode.Inside, false, false, false)]
    [InlineData(DeathLightMode.Always, false, true, true)]
    public void TheDeathLightShowsByModeAndWhereYouLastLived(DeathLightMode mode, bool inside, bool shown, bool neutral)
    {
        Plugin.DeathLight.Value = mode;
        Plugin.LightNeutralColor.Value = neutral;
        round.LocalPlayer.isInsideFactory = inside;
        Run(1f / 60f);
        // Only your last living frame tells inside from outside; the game's light is off from now.
        round.LocalPlayer.isInsideFactory = round.LocalPlayer.nightVision.enabled = false;
        round.LocalPlayer.KillPlayer(Vector3.zero);
        round.LocalPlayer.nightVision.intensity = 50f;
        Run(0.5f);
        Assert.Equal(shown, DeathLight != null);
        if (shown)
        {
            // The game's night vision is disabled here, so the light keeps the 720 copied at death
            // and ignores the later change to 50.
            Assert.Equal(720f, DeathLight.intensity);
            Assert.Equal(neutral ? Color.white : new Color(0.6f, 0.8f, 0.6f), DeathLight.color);
        }
    }

    /// <summary>
    /// A low eye at 0.5 is raised to 1.6, and a high eye at 2.2 is kept. A box whose underside is
    /// at 1.2 pulls the light down to 1.05. Off the floor at x 30, the floor is taken as 1.6 − 0.3
    /// = 1.3, so the light stands at 1.3 + 1.6 = 2.9. The last row changes only the far clip plane.
    /// </summary>
    [Theory]
    [InlineData(0f, 0.5f, 0f, 1.6f, true)]
    [InlineData(0f, 2.2f, 0f, 2.2f, true)]
    [InlineData(0f, 0.5f, 1.2f, 1.05f, true)]
    [InlineData(30f, 1.6f, 0f, 2.9f, true)]
    [InlineData(0f, 1.6f, 0f, 1.6f, false)]
    public void TheDeathLightStandsAboveTheFloorUnderTheViewNeverBelowItAndUnderACeiling(float x, float eye, float ceiling, float height, bool matchAlive)
    {
        Plugin.ViewMode.Value = DeathViewMode.Keep;
        Plugin.MatchAliveCamera.Value = matchAlive;
        // Where earlier spectating left the game's spectator camera.
        round.LocalPlayer.spectateCameraPivot.position = new Vector3(5f, 1.4f, 5f);
        if (ceiling > 0f)
        {
            // On the Room layer, which the height placement detects. The default unit box puts its
            // underside exactly at the given ceiling height.
            var low = new GameObject("Low ceiling") { layer = LayerMask.NameToLayer("Room") };
            low.transform.position = new Vector3(0f, ceiling + 0.5f, 0f);
            low.AddComponent<BoxCollider>();
        }
        // Off the room's floor (x 30) no floor is within 3 m: it is taken as 0.3 m under the view.
        round.LocalPlayer.transform.position = new Vector3(x, 0f, 0f);
        round.LocalPlayer.gameplayCamera.transform.localPosition = new Vector3(0f, eye, 0f);
        Run(1f / 60f);
        round.LocalPlayer.KillPlayer(Vector3.zero);
        Assert.True(Vector3.Distance(new Vector3(x, height, 0f), DeathLight.transform.position) < 0.001f);
        // With MatchAliveCamera the far clip is set to 400, as in the living view; without it the
        // spectator camera keeps the game's 1000.
        Assert.Equal(matchAlive ? 400f : 1000f, SpectateCamera.farClipPlane);
        // Half a second later the height is unchanged, so in Keep mode it is fixed at death and
        // not measured again.
        Run(0.5f);
        Assert.True(Vector3.Distance(new Vector3(x, height, 0f), DeathLight.transform.position) < 0.001f);
    }

    [Fact]
    public void OtherPlayersNightVisionIsOffWhileYouLiveOrWatchYourDeathAndOnWhileYouSpectate()
    {
        Assert.True(round.LocalPlayer.nightVision.enabled);
        Assert.False(round.OtherPlayer.nightVision.enabled);
        // During the view, other players' night vision stays off; once the view has ended at five
        // seconds it is turned on for spectating.
        round.LocalPlayer.KillPlayer(Vector3.zero);
        Run(1f);
        Assert.False(round.OtherPlayer.nightVision.enabled);
        Run(5f);
        Assert.Contains("Death cam ended", Log);
        Assert.True(round.OtherPlayer.nightVision.enabled);
    }

    [Fact]
    public void RevivalClearsAStaleSpectateTargetAndSwitchesOffOnlyYourOldBodysRadarLight()
    {
        // Both players die so that the other player's body has a radar light to compare against.
        // After six seconds the view has ended and you are spectating.
        round.OtherPlayer.KillPlayer(Vector3.zero);
        round.LocalPlayer.KillPlayer(Vector3.zero);
        Run(6f);
        round.LocalPlayer.spectatedPlayerScript = round.OtherPlayer;
        // Reviving while still pointed at a dead player must clear the target and switch off only
        // your own body's radar light.
        round.LocalPlayer.isPlayerDead = false;
        Run(1f / 60f);
        Assert.Null(round.LocalPlayer.spectatedPlayerScript);
        Assert.False(round.LocalPlayer.deadBody.nightVisionRadar.enabled);
        Assert.True(round.OtherPlayer.deadBody.nightVisionRadar.enabled);
        Assert.False(round.OtherPlayer.nightVision.enabled);
        Assert.Contains("still marked as spectating Player 2", Log);
    }

    [Fact]
    public void GhostAudioMufflesTheViewWithTheFadeTimeAndGoesBackToNormalAtTheEnd()
    {
        // A crawler strike starts the view with ghost audio: snapshot 1 with the configured fade
        // time, then snapshot 0 with the same fade once the view ends.
        Plugin.GhostAudioFade.Value = 2.5f;
        round.Crawler.Strike(round.LocalPlayer);
        Assert.Equal((1, 2.5f), (round.SoundManager.currentMixerSnapshotID, round.SoundManager.currentMixerTransitionTime));
        Run(6f);
        Assert.Equal((0, 2.5f), (round.SoundManager.currentMixerSnapshotID, round.SoundManager.currentMixerTransitionTime));
    }

    [Theory]
    [InlineData(true, 0, 1, 0)]
    [InlineData(true, 2, 2, 2)]
    [InlineData(false, 0, 0, 0)]
    public void WhileGhostAudioIsOnOnlyTheGamesSwitchToNormalIsRefused(bool ghostAudio, int gameSnapshot, int during, int after)
    {
        Plugin.GhostAudio.Value = ghostAudio;
        round.LocalPlayer.KillPlayer(Vector3.zero);
        // With ghost audio on, the game's request for snapshot 0 is refused and 1 stays, while a
        // request for 2 goes through. With ghost audio off, no snapshot is forced.
        round.SoundManager.SetDiageticMixerSnapshot(gameSnapshot);
        Assert.Equal(during, round.SoundManager.currentMixerSnapshotID);
        Run(6f);
        Assert.Equal(after, round.SoundManager.currentMixerSnapshotID);
    }

    [Fact]
    public void TheHudIsHiddenSaveTheQuickMenuAndTheScreenRescannedAndPutBackAtTheEnd()
    {
        // The game's spectate UI update is called by hand, so the periodic rescan is seen alone
        // and the box it adds must be hidden right after it.
        round.HUDManager.enabled = false;
        // A non-default alpha checks that the ending restores each element's earlier alpha rather
        // than just setting 1.
        Hud("Clock").SetAlpha(0.7f);
        round.LocalPlayer.KillPlayer(Vector3.zero);
        string[] hidden = { "Inventory", "Clock", "SpectatingText", "SpectatorTip", "EndgameStats" };
        Assert.All(hidden, n => Assert.Equal(0f, Hud(n).GetAlpha()));
        Assert.All(new[] { "PlayerScreen", "MainButtons", "SettingsPanel" }, n => Assert.Equal(1f, Hud(n).GetAlpha()));
        var added = new GameObject("Added");
        added.transform.SetParent(round.HUDManager.HUDContainer.transform, false);
        CanvasRenderer addedRenderer = added.AddComponent<Image>().GetComponent<CanvasRenderer>();
        // An element added after death is hidden by the periodic rescan within 0.3 s.
        Run(0.3f);
        Assert.Equal(0f, addedRenderer.GetAlpha());
        // Called by hand, the game's box update adds a player box, which must be hidden at once.
        round.HUDManager.UpdateBoxesSpectateUI();
        Assert.Equal(0f, Hud("Box Player 2").GetAlpha());
        Run(6f);
        Assert.Equal((0.7f, 1f, 1f, 1f), (Hud("Clock").GetAlpha(), Hud("Inventory").GetAlpha(), Hud("Box Player 2").GetAlpha(), addedRenderer.GetAlpha()));
    }

    [Theory]
    [InlineData("hiding off", "Clock", 1f)]
    [InlineData("screen shows a plain texture", "PlayerScreen", 0f)]
    [InlineData("quick menu panel holds the HUD", "Clock", 0f)]
    public void HudHidingKeepsOnlyRenderTextureScreensAndMenuPanelsOutsideTheHud(string change, string element, float alpha)
    {
        // Each case removes one reason to hide or to keep an element. Turning hiding off leaves
        // the clock shown. A screen showing a plain texture gets hidden. A settings panel that is
        // the HUD itself no longer shields the HUD.
        switch (change)
        {
            case "hiding off":
                Plugin.HideHud.Value = false;
                break;
            case "screen shows a plain texture":
                round.Screen.texture = new Texture();
                break;
            case "quick menu panel holds the HUD":
                round.QuickMenu.settingsPanel = round.HUDManager.gameObject;
                break;
        }
        round.LocalPlayer.KillPlayer(Vector3.zero);
        Run(0.3f);
        Assert.Equal(alpha, Hud(element).GetAlpha());
    }

    [Fact]
    public void TheLogKeyListsTheLightsAroundYourViewAndWhoseTheyAre()
    {
        round.OtherPlayer.KillPlayer(Vector3.zero);
        // F8 writes a listing of the lights near the current view and labels whose each one is.
        // Another living player's night vision is absent because it is switched off while you
        // watch.
        Keyboard.current[Key.F8].Press();
        Run(1f / 60f);
        Assert.Contains("Lights around your view ('MainCamera'): lights near the camera:", Log);
        Assert.Contains("[sun/moon] Sun colour", Log);
        Assert.Contains("Player/NightVision (Point) 0.1m away, range 12, colour RGBA(0.600, 0.800, 0.600, 1.000), intensity 360  <- night vision of Player (you)", Log);
        Assert.Contains("<- item 'Flashlight', held by Player 2", Log);
        Assert.Contains("<- ship radar light on Player 2's dead body", Log);
        Assert.DoesNotContain("night vision of Player 2", Log);
    }

    /// <summary>
    /// A light is listed when its distance is at most its range plus 1 m. Range 3 lists a light at
    /// 3.9 but not at 4.1; range 0.2 lists one at 1.9 but not at 2.1. A light with zero intensity
    /// is never listed.
    /// </summary>
    [Theory]
    [InlineData(3f, 1f, 3.9f, true)]
    [InlineData(3f, 1f, 4.1f, false)]
    [InlineData(0.2f, 1f, 1.9f, true)]
    [InlineData(0.2f, 1f, 2.1f, false)]
    [InlineData(3f, 0f, 1f, false)]
    public void TheLogListsLightsWithinTheirRangePlusOneMetre(float range, float intensity, float distance, bool listed)
    {
        Light lamp = new GameObject("Lamp").AddComponent<Light>();
        (lamp.range, lamp.intensity) = (range, intensity);
        // Placed at the view's height of 1.6, so the offset along z is the whole distance to the
        // camera.
        lamp.transform.position = new Vector3(0f, 1.6f, distance);
        Keyboard.current[Key.F8].Press();
        Run(1f / 60f);
        Assert.Equal(listed, Log.Contains("\n  Lamp (Point)"));
    }

    [Theory]
    [InlineData("spectating", "Lights around your view ('SpectateCamera')")]
    [InlineData("no active camera", "Lights around your view ('MainCamera')")]
    [InlineData("no camera", "Log nearby lights: no camera found")]
    public void TheLogUsesTheActiveCameraElseTheMainCamera(string situation, string expected)
    {
        // Spectating uses the spectator camera. With no active camera, the enabled gameplay camera
        // is used instead. With that disabled too, the listing reports that no camera was found.
        if (situation == "spectating")
        {
            round.StartOfRound.SwitchCamera(SpectateCamera);
        }
        else
        {
            round.StartOfRound.activeCamera = null;
            round.LocalPlayer.gameplayCamera.enabled = situation == "no active camera";
        }
        Keyboard.current[Key.F8].Press();
        Run(1f / 60f);
        Assert.Contains(expected, Log);
    }
}
