/*
 * Checks the follow-body death view and what it hides of your own body, stepping time with Host's
 * Run and reading the spectate camera, the dead body's bones and Log. Tests set Plugin options,
 * and sometimes the ragdoll prefabs in StartOfRound.playerRagdolls, before Kill, so that the body
 * made at death carries those changes. Prefab 1 is the one with a detached head object. Bone
 * searches inactive transforms too, and Skin is the skinned mesh whose bones array the hiding code
 * rewrites. EndOfRound calls FillEndGameStats, after which everything hidden must be restored.
 */
using System.Linq;
using GameNetcodeStuff;
using LethalDeathCam;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Jobs 4, 5, 6, 7 and 15: following your body, a detached head, your own body on screen, mouse
// look and keeping the pose.
public class FollowTests : Host
{
    private PlayerControllerB Player => round.LocalPlayer;

    private DeadBodyInfo Body => Player.deadBody;

    private Transform View => SpectateCamera.transform;

    private SkinnedMeshRenderer Skin => Bone("LOD1").GetComponent<SkinnedMeshRenderer>();

    private Transform Bone(string name) => Body.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    private DeadBodyInfo Prefab(int ragdoll) => round.StartOfRound.playerRagdolls[ragdoll].GetComponent<DeadBodyInfo>();

    private void Kill(int ragdoll = 0) => Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, ragdoll);

    private void EndOfRound() => round.HUDManager.FillEndGameStats();

    private static void Look(Vector2 input) => Round.LookAction.SetValue(input);

    /// <summary>
    /// A 2 mm tolerance, so a view still easing toward its target fails.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.002f, $"{expected} vs {actual}");

    /// <summary>
    /// 0.1 degree tolerance.
    /// </summary>
    private void Facing(Quaternion expected) => Assert.InRange(Quaternion.Angle(expected, View.rotation), 0f, 0.1f);

    [Theory]
    [InlineData(10f, true, 0f, 0f)]
    [InlineData(0f, false, 0.1f, 0.2f)]
    public void FollowBodyKeepsTheViewOnTheHeadBoneWithSmoothingRollLockAndOffsets(float smoothing, bool lockRoll, float up, float forward)
    {
        (Plugin.Smoothing.Value, Plugin.LockRoll.Value, Plugin.UpOffset.Value, Plugin.ForwardOffset.Value) = (smoothing, lockRoll, up, forward);
        Kill();
        Run(0.5f);
        Assert.Contains("following ragdoll bone 'spine.004'", Log);
        Transform body = Body.transform;
        body.SetPositionAndRotation(new Vector3(2f, 0f, 3f), Quaternion.Euler(20f, 90f, 30f));
        // With roll locked, the target keeps the body's pitch of 20 and yaw of 90 but drops its
        // roll of 30.
        Quaternion level = lockRoll ? Quaternion.Euler(20f, 90f, 0f) : body.rotation;
        Run(1f / 60f);
        // One frame after the jump, smoothing 10 leaves the view more than 45 degrees off. With
        // smoothing 0 it is already there.
        Assert.Equal(smoothing > 0f, Quaternion.Angle(level, View.rotation) > 45f);
        Run(1f);
        Facing(level);
        // The expected position is the bone, then 5 cm down in the body's frame, then the up and
        // forward offsets in the view's frame. In row 2 that adds 0.1 up and 0.2 forward.
        Near(Bone("spine.004").position + body.rotation * new Vector3(0f, -0.05f, 0f) + level * new Vector3(0f, up, forward), View.position);
    }

    [Theory]
    [InlineData("", "", "SPINE.002", "spine.002")]
    [InlineData("", "", "Jaw", "spine.004")]
    [InlineData("arm.L_lower", "Head", "", "Head")]
    [InlineData("arm.L_lower", "HeadBlood", "", "spine.004")]
    [InlineData("spine.004", "Skull", "", "Skull")]
    public void TheFollowedBoneIsTheConfiguredOneElseAHeadPartElseSpine004ElseTheHighest(string bone, string renamed, string configured, string expected)
    {
        Plugin.HeadBoneName.Value = configured;
        // Rows: a configured name matches regardless of case; a missing one is logged and
        // spine.004 is used; 'Head' and 'Skull' count as head parts but 'HeadBlood' does not.
        foreach (Transform t in Prefab(0).GetComponentsInChildren<Transform>(true).Where(b => b.name == bone))
        {
            t.name = renamed;
        }
        Kill();
        Run(0.5f);
        Assert.Contains($"following ragdoll bone '{expected}'", Log);
        Assert.Equal(configured == "Jaw", Log.Contains("HeadBoneName 'Jaw' not found"));
        Assert.InRange(Vector3.Distance(Bone(expected).position, View.position), 0f, 0.1501f);
    }

    [Theory]
    [InlineData(0.1f, 0f, 0.1f, 0f)]
    [InlineData(0f, 0.45f, 0f, 0.15f)]
    [InlineData(0f, 0.6f, 0f, 0f)]
    public void AnEyeWithinHalfAMetreOfTheBoneKeepsItsDirectionClampedTo15cm(float up, float forward, float keptUp, float keptForward)
    {
        // The eye starts at 1.65 m plus the row's offsets. Its offset from the bone is kept but
        // cut to 15 cm: 0.1 up stays, 0.45 forward becomes 0.15, and 0.6, beyond half a metre, is
        // dropped.
        Player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.65f + up, forward);
        Kill();
        Run(0.5f);
        Near(new Vector3(0f, 1.65f + keptUp, keptForward), View.position);
    }

    [Fact]
    public void ANewBodyIsPickedWithinAFifthOfASecondEasedIntoAndTheOldOnePutBack()
    {
        Kill();
        Run(0.5f);
        Transform oldHead = Bone("spine.004");
        Player.deadBody = UnityEngine.Object.Instantiate(Prefab(0));
        Body.transform.position = new Vector3(4f, 0f, 0f);
        Body.gameObject.SetActive(true);
        Run(0.25f);
        // A quarter second later the view must be between the two bodies, eased rather than
        // jumped.
        Assert.InRange(View.position.x, 0.1f, 3.9f);
        // The old body gets its head bone back in the skin, and its head model is shown again.
        Assert.Contains(oldHead, oldHead.root.GetComponentsInChildren<SkinnedMeshRenderer>()[0].bones);
        Assert.False(oldHead.GetChild(0).GetComponent<MeshRenderer>().forceRenderingOff);
        Run(0.4f);
        // After another 0.4 s the view is at eye height, 1.65 m, over the new body at x 4.
        Near(new Vector3(4f, 1.65f, 0f), View.position);
    }

    [Theory]
    [InlineData("deactivated", "the body is gone")]
    [InlineData("destroyed", "the body is gone")]
    [InlineData("none", "nothing to follow")]
    public void TheViewEndsWhenTheBodyGoesOrNoneShowsIn075Seconds(string happening, string reason)
    {
        // The second argument is false only in the 'none' row, so no body appears.
        Player.KillPlayer(Vector3.zero, happening != "none");
        Run(0.7f);
        // 0.7 s is under the 0.75 s limit, so nothing may have ended yet. The next 0.1 s passes
        // the limit.
        Assert.DoesNotContain("Death cam ended: " + reason, Log);
        if (happening == "deactivated")
        {
            Body.DeactivateBody();
        }
        else if (happening == "destroyed")
        {
            UnityEngine.Object.Destroy(Body.gameObject);
        }
        Run(0.1f);
        Assert.Contains("Death cam ended: " + reason, Log);
    }

    [Fact]
    public void ADetachedHeadIsFollowedWithItsModelHiddenUntilTheEnd()
    {
        // The head turns from a yaw of -90 to 0, a turn of +90, so a view that starts at yaw 0
        // ends at 90.
        Prefab(1).detachedHeadObject.rotation = Quaternion.Euler(0f, -90f, 0f);
        Kill(1);
        Transform head = Body.detachedHeadObject;
        head.SetPositionAndRotation(new Vector3(1f, 0.1f, 2f), Quaternion.identity);
        Run(1f);
        Assert.Contains("following your detached head 'DetachedHead'", Log);
        Near(head.position, View.position);
        // The view starts as your last one and turns as the head turns.
        Facing(Quaternion.Euler(0f, 90f, 0f));
        MeshRenderer model = head.GetChild(0).GetComponent<MeshRenderer>();
        Assert.True(model.forceRenderingOff);
        EndOfRound();
        Assert.False(model.forceRenderingOff);
    }

    [Theory]
    [InlineData("LegPiece", "PlayerRagdollHeadless")]
    [InlineData("LowerBody", "SlicedBody")]
    [InlineData("LowerBody", "BodyHalf")]
    public void ALegPieceOrAPieceOfABodyCutInHalfIsIgnoredAndTheBodyFollowed(string piece, string body)
    {
        // Each row pairs a piece name with a body name that marks the piece as a leg or half of a
        // cut body.
        Prefab(1).name = body;
        Prefab(1).detachedHeadObject.name = piece;
        Kill(1);
        Run(0.5f);
        Assert.Contains($"ignoring the separate piece '{piece}'", Log);
        Assert.Contains("following ragdoll bone 'spine.004'", Log);
        Assert.DoesNotContain("detached head", Log);
    }

    [Fact]
    public void WithDetachedHeadViewOffTheBodyIsFollowed()
    {
        Plugin.DetachedHeadView.Value = false;
        Kill(1);
        Run(0.5f);
        Assert.Contains("following ragdoll bone 'spine.004'", Log);
        Assert.DoesNotContain("detached head", Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void YourHeadsBonesAreCollapsedAndItsRenderersHiddenUntilTheEnd(bool hideHead)
    {
        Plugin.HideOwnHead.Value = hideHead;
        Kill();
        Run(0.5f);
        Transform head = Bone("spine.004");
        Transform[] bones = Skin.bones;
        // Hiding drops the head bone from the skin in favour of tiny bones, under 0.0011 in scale,
        // placed under it.
        Assert.Equal(!hideHead, bones.Contains(head));
        Assert.Equal(hideHead, head.GetChild(0).GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.All(bones.Where(b => b.name == "LethalDeathCam hidden bone"), b => Assert.True(b.parent.IsChildOf(head) && b.lossyScale.x < 0.0011f));
        EndOfRound();
        // At the end the bones must again be the whole spine hierarchy in order, with no hidden
        // bones left.
        Assert.Equal(Bone("spine").GetComponentsInChildren<Transform>(true), Skin.bones);
        Assert.False(head.GetChild(0).GetComponent<MeshRenderer>().forceRenderingOff);
    }

    [Fact]
    public void ALimbOverTheLensIsHiddenUntilItHasBeenClearForHalfASecond()
    {
        Kill();
        Run(0.5f);
        Transform forearm = Bone("arm.L_lower");
        Vector3 rest = forearm.position;
        Vector3 overLens = new Vector3(0.12f, 1.6f, 0.2f);
        // Over the lens, the forearm and the upper arm above it leave the skin within 0.1 s.
        forearm.position = overLens;
        Run(0.1f);
        Assert.DoesNotContain(Bone("arm.L_upper"), Skin.bones);
        Assert.DoesNotContain(forearm, Skin.bones);
        forearm.position = rest;
        Run(0.3f);
        // Back over the lens for a frame: the clear time starts again.
        forearm.position = overLens;
        Run(1f / 60f);
        forearm.position = rest;
        Run(0.4f);
        Assert.DoesNotContain(forearm, Skin.bones);
        Run(0.2f);
        Assert.Contains(forearm, Skin.bones);
    }

    [Theory]
    [InlineData(OwnBodyMode.Off)]
    [InlineData(OwnBodyMode.Always)]
    public void OffShowsYourBodyAndAlwaysHidesAllOfItUntilTheEnd(OwnBodyMode mode)
    {
        Plugin.HideOwnBody.Value = mode;
        Kill();
        Bone("arm.L_lower").position = new Vector3(0.12f, 1.6f, 0.2f);
        Run(0.5f);
        Renderer[] renderers = Body.GetComponentsInChildren<Renderer>(true);
        Assert.Contains(Bone("arm.L_lower"), Skin.bones);
        // Always hides every renderer. Off hides only the MeshRenderers and keeps the forearm on
        // the skin even over the lens.
        Assert.All(renderers, r => Assert.Equal(mode == OwnBodyMode.Always || r is MeshRenderer, r.forceRenderingOff));
        EndOfRound();
        Assert.All(renderers, r => Assert.False(r.forceRenderingOff));
    }

    [Theory]
    [InlineData(0.2f, 0.08f)]
    [InlineData(0.45f, 0.33f)]
    public void TheCameraIsPulledInFrontOfYourOwnCollidersNearTheLens(float limbZ, float cameraZ)
    {
        // A forward offset of 0.4 would put the camera at z 0.4. A limb at z 0.2 pulls it back to
        // 0.08, and one at 0.45 pulls it back to 0.33.
        Plugin.ForwardOffset.Value = 0.4f;
        Kill();
        Bone("arm.L_lower").position = new Vector3(0.12f, 1.625f, limbZ);
        Run(0.5f);
        Assert.InRange(View.position.z, cameraZ - 0.01f, cameraZ + 0.01f);
    }

    [Fact]
    public void MouseLookTurnsTheViewWithTheGamesLookActionOnceTheBodyHasSettled()
    {
        Plugin.MouseSensitivity.Value = 2f;
        Kill();
        Run(1f);
        Assert.Contains("Body came to rest: mouse look enabled", Log);
        Look(new Vector2(25f, 10f));
        Run(0.25f);
        // Input of 25 and 10 gives 60 degrees of yaw and 24 upward, a 2.4 ratio, twice the 30 that
        // 25 gives in tests that keep the default sensitivity.
        Facing(Quaternion.Euler(-24f, 60f, 0f));
    }

    [Theory]
    [InlineData(0.3f, 1.35f)]
    [InlineData(0.4f, 3.95f)]
    public void MouseLookWaitsForTheBodyToBeCalmForAMomentOrFourSeconds(float speed, float stillWaiting)
    {
        round.Crawler.Strike(Player);
        Look(new Vector2(25f, 0f));
        Run(1f);
        foreach (Rigidbody part in Body.bodyParts)
        {
            // The body parts move at 0.3 or 0.4 m/s from t = 1. At 0.3 mouse look starts just
            // after 1.35 s; at 0.4 it waits for the 4 s limit.
            part.velocity = new Vector3(speed, 0f, 0f);
        }
        Run(stillWaiting - 1f);
        Facing(Quaternion.identity);
        Run(0.1f);
        Assert.True(Quaternion.Angle(Quaternion.identity, View.rotation) > 1f);
    }

    [Theory]
    [InlineData("typing in chat")]
    [InlineData("menu open")]
    public void MouseLookPausesWhileTypingOrWithTheMenuOpen(string pause)
    {
        Kill();
        Run(1f);
        Player.isTypingChat = pause == "typing in chat";
        round.QuickMenu.isMenuOpen = pause == "menu open";
        Look(new Vector2(25f, 0f));
        Run(0.25f);
        Assert.Contains("Mouse look paused: " + pause, Log);
        Facing(Quaternion.identity);
        Player.isTypingChat = round.QuickMenu.isMenuOpen = false;
        Run(0.25f);
        Facing(Quaternion.Euler(0f, 30f, 0f));
    }

    [Theory]
    [InlineData(false, 30f, -30f)]
    [InlineData(true, 100f, 85f)]
    public void TheMouseTurnsUpOrInvertedDownNoFartherThanTheLargestAngle(bool invert, float maxAngle, float pitch)
    {
        (Plugin.InvertMouseY.Value, Plugin.MaxLookAngle.Value) = (invert, maxAngle);
        Kill();
        Run(1f);
        // The large delta drives yaw to the limit. Without inversion the view pitches up, to -30;
        // inverted it pitches down but stops at 85 while yaw reaches 100.
        Mouse.current.delta.SetValue(new Vector2(200f, 200f));
        Run(0.5f);
        Facing(Quaternion.Euler(pitch, maxAngle, 0f));
    }

    [Theory]
    [InlineData(MouseLookSpace.Body, 120f)]
    [InlineData(MouseLookSpace.World, 30f)]
    public void LookSpaceTurnsFromTheMovingBodyOrFromTheViewAtRest(MouseLookSpace space, float yaw)
    {
        Plugin.LookSpace.Value = space;
        Kill();
        Run(1f);
        Look(new Vector2(25f, 0f));
        Run(0.25f);
        Look(Vector2.zero);
        Body.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Run(1f);
        // In Body space the 30 degrees of look add to the body's 90-degree turn, giving 120. In
        // World space the view stays at 30.
        Facing(Quaternion.Euler(0f, yaw, 0f));
    }

    [Theory]
    [InlineData("keep")]
    [InlineData("head")]
    public void NoMouseLookInKeepModeOrForADetachedHead(string death)
    {
        // The input is set before the kill and held, so any mouse look would have received it.
        Look(new Vector2(25f, 0f));
        Plugin.ViewMode.Value = death == "keep" ? DeathViewMode.Keep : DeathViewMode.FollowBody;
        Kill(death == "head" ? 1 : 0);
        Run(2f);
        Assert.DoesNotContain("Mouse look: receiving input", Log);
    }

    // Stands in for game code that moves the spectator camera during a frame.
    private sealed class CameraWriter : MonoBehaviour
    {
        public bool late;

        /// <summary>
        /// Writes in Update when late is false and in LateUpdate when it is true.
        /// </summary>
        private void Update() => Write(!late);

        private void LateUpdate() => Write(late);

        private void Write(bool now)
        {
            if (now)
            {
                StartOfRound.Instance.spectateCamera.transform.localPosition = new Vector3(0f, 0.5f, -2f);
            }
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ThePoseIsRewrittenAfterTheGamesLateUpdateAndBeforeRenderingAndAGameMoveIsHandedBack(bool late)
    {
        Kill();
        Run(1f);
        Vector3 view = View.position;
        var writer = new GameObject("Writer").AddComponent<CameraWriter>();
        writer.late = late;
        // Without rendering only the write after the game's LateUpdate can put the pose back.
        SpectateCamera.enabled = late;
        Run(0.5f);
        Near(view, View.position);
        Transform pivot = Player.spectateCameraPivot;
        // While following, the pivot is held at the origin.
        Assert.Equal(Vector3.zero, pivot.position);
        EndOfRound();
        // After the end, the game's last write to the camera is what remains.
        Assert.Equal(new Vector3(0f, 0.5f, -2f), View.localPosition);
        UnityEngine.Object.Destroy(writer.gameObject);
        Run(0.05f);
        Assert.Equal(new Vector3(0f, 1.4f, 0f), pivot.position);
    }
}
