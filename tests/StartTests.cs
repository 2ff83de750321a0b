/*
 * Checks how the death cam loads, starts on the local player's death, holds or ends its view, and
 * puts the spectator camera back. Tests set config values and trigger deaths or ending events.
 * They then advance time with Run and read the spectator camera's settings, the active camera, the
 * fade level Black and the Log text. The defaults matter throughout: a five-second duration, then
 * a fade to black, a hand-back, and a fade back in. After the hand-back the camera returns to a
 * 60° field of view, 0.3 near clip and 1000 far clip.
 */
using System.Linq;
using HarmonyLib;
using LethalDeathCam;
using UnityEngine;
using Xunit;

// Jobs 1, 2, 3 and 14: loading, taking over on your death, Keep mode and the endings.
public class StartTests : Host
{
    [Fact]
    public void LoadReadsTheConfigFileAndPatchesTheGame()
    {
        Assert.Equal(5f, Plugin.Duration.Value);
        Assert.Equal(2f, Plugin.LightBrightness.Value);
        Assert.Equal(DeathViewMode.FollowBody, Plugin.ViewMode.Value);
        // Compares the sorted names of every patched game method, so adding or dropping a patch
        // fails this test.
        Assert.Equal(
            new[] { "FillEndGameStats", "KillPlayer", "LateUpdate", "RaycastSpectateCameraAroundPivot",
                "SetDiageticMixerSnapshot", "SetNightVisionEnabled", "UpdateBoxesSpectateUI" },
            Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
    }

    [Theory]
    [InlineData(0f, 66f)]
    [InlineData(80f, 80f)]
    public void YourDeathTakesOverTheSpectatorCameraFromYourLastLivingView(float fieldOfView, float expectedFieldOfView)
    {
        // A zero field of view falls back to 66 in this setup; any other value is used as given.
        Plugin.FieldOfView.Value = fieldOfView;
        // A custom target texture and culling mask must survive the takeover untouched.
        var ownTexture = new RenderTexture(64, 64, 0);
        SpectateCamera.targetTexture = ownTexture;
        int ownMask = SpectateCamera.cullingMask;
        // The turn plus a short run gives a last living view that is not the default, and the
        // camera must copy it exactly.
        round.LocalPlayer.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Run(0.05f);
        Transform eye = round.LocalPlayer.gameplayCamera.transform;

        round.LocalPlayer.KillPlayer(Vector3.zero);

        Assert.Equal(SpectateCamera, round.StartOfRound.activeCamera);
        Assert.Equal(eye.position, SpectateCamera.transform.position);
        Assert.True(Quaternion.Angle(eye.rotation, SpectateCamera.transform.rotation) < 0.01f);
        Assert.Equal(expectedFieldOfView, SpectateCamera.fieldOfView);
        Assert.Equal(0.02f, SpectateCamera.nearClipPlane);
        Assert.Equal(400f, SpectateCamera.farClipPlane);
        Assert.Same(ownTexture, SpectateCamera.targetTexture);
        Assert.Equal(ownMask, SpectateCamera.cullingMask);
    }

    [Fact]
    public void KeepModeHoldsYourLastViewForTheDuration()
    {
        Plugin.ViewMode.Value = DeathViewMode.Keep;
        Vector3 eye = round.LocalPlayer.gameplayCamera.transform.position;
        round.Crawler.Strike(round.LocalPlayer);
        // At 4.5 s, still within the five-second duration, Keep mode has not moved the camera away
        // from the eye.
        Run(4.5f);
        Assert.Contains("keeping the first-person view", Log);
        Assert.Equal(SpectateCamera, round.StartOfRound.activeCamera);
        Assert.Equal(eye, SpectateCamera.transform.position);
        Assert.DoesNotContain("Death cam ended", Log);
    }

    [Fact]
    public void TimeUpFadesToBlackThenHandsBackAndFadesIn()
    {
        round.LocalPlayer.KillPlayer(Vector3.zero);
        // At 5.3 s the end fade is partway to black and the view has not ended. By 5.6 s it has
        // ended and the camera is back on its game values, and black fades out by 6.0 s.
        Run(5.3f);
        Assert.InRange(Black, 0.1f, 0.99f);
        Assert.DoesNotContain("Death cam ended", Log);
        Run(0.3f);
        Assert.Contains("Death cam ended: time is up", Log);
        Assert.Equal(60f, SpectateCamera.fieldOfView);
        Assert.Equal(0.3f, SpectateCamera.nearClipPlane);
        Assert.Equal(1000f, SpectateCamera.farClipPlane);
        Assert.True(Black > 0f);
        Run(0.4f);
        Assert.Equal(0f, Black);
    }

    [Fact]
    public void ThePerformanceReportStopsAtOnceAndPutsTheSpectatorCameraBack()
    {
        SpectateCamera.transform.localPosition = new Vector3(0f, 0.5f, -2f);
        round.LocalPlayer.KillPlayer(Vector3.zero);
        Run(5.3f);
        // Filling the end-of-round stats during the fade ends the view at once with no fade, and
        // restores the camera's local position.
        round.HUDManager.FillEndGameStats();
        Assert.Contains("Death cam ended: the round is over", Log);
        Assert.Equal(0f, Black);
        Assert.Equal(new Vector3(0f, 0.5f, -2f), SpectateCamera.transform.localPosition);
        Assert.Equal(60f, SpectateCamera.fieldOfView);
    }

    [Theory]
    [InlineData("revived", 1f, "disabled or revived")]
    [InlineData("disabled", 1f, "disabled or revived")]
    [InlineData("camera", 1f, "another camera took over the screen")]
    [InlineData("left", 5.25f, "left the game")]
    public void OtherEndingsStopTheViewAtOnceAndClearTheEndFade(string happening, float after, string reason)
    {
        round.LocalPlayer.KillPlayer(Vector3.zero);
        // The "left" row fires at 5.25 s, during the end fade, to check that the fade is cleared
        // there too. Every ending restores the camera within 0.05 s and clears black within
        // another 0.35 s.
        Run(after);
        switch (happening)
        {
            case "revived":
                round.LocalPlayer.isPlayerDead = false;
                break;
            case "disabled":
                Plugin.Enabled.Value = false;
                break;
            case "camera":
                round.StartOfRound.SwitchCamera(round.LocalPlayer.gameplayCamera);
                break;
            case "left":
                GameNetworkManager.Instance.localPlayerController = null;
                break;
        }
        Run(0.05f);
        Assert.Contains("Death cam ended: " + reason, Log);
        Assert.Equal(60f, SpectateCamera.fieldOfView);
        Run(0.35f);
        Assert.Equal(0f, Black);
    }

    [Theory]
    [InlineData("switched off")]
    [InlineData("ship leaving")]
    public void NoViewStartsWhenSwitchedOffOrWhileTheShipLeaves(string happening)
    {
        Plugin.Enabled.Value = happening != "switched off";
        round.StartOfRound.shipIsLeaving = happening == "ship leaving";
        round.LocalPlayer.KillPlayer(Vector3.zero);
        Run(0.5f);
        Assert.DoesNotContain("Local player died", Log);
        // Either condition must stop the view from starting, so the near clip never gets the death
        // cam's 0.02.
        Assert.NotEqual(0.02f, SpectateCamera.nearClipPlane);
    }

    [Fact]
    public void NoEndFadeEndsAtOnceWhenTimeIsUp()
    {
        // With no end fade, the view ends right at the five-second mark and black never rises.
        Plugin.EndFade.Value = 0f;
        round.LocalPlayer.KillPlayer(Vector3.zero);
        Run(5.05f);
        Assert.Contains("Death cam ended: time is up", Log);
        Assert.Equal(0f, Black);
    }
}
