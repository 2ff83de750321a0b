/*
 * Checks the death view for a kill and drag by the Bracken, and the killer line written to Log for
 * any enemy's kill call. Each test sets Plugin options or enemy fields on Host's round, advances
 * time with Run, and then compares the spectate camera with the dead body's 'spine.004' bone.
 * Mouse-look input is set on Round.LookAction and must be put back to zero afterwards, or it keeps
 * acting in later frames.
 */
using System.Linq;
using GameNetcodeStuff;
using LethalDeathCam;
using UnityEngine;
using Xunit;

// Jobs 8 and 9: the Bracken's drag view, and who killed you.
public class BrackenTests : Host
{
    /// <summary>
    /// First throws if the dead body has no 'spine.004' transform, which fails the test.
    /// </summary>
    private Transform Head => round.LocalPlayer.deadBody.GetComponentsInChildren<Transform>().First(t => t.name == "spine.004");

    private Vector3 View => SpectateCamera.transform.forward;

    // The Bracken kills you and walks off east, dragging your body behind it.
    private void KillAndDragEast(float seconds)
    {
        round.Bracken.KillAndCarry(round.LocalPlayer);
        // The body is dragged along +x, so a view looking back at it faces about -x, which is why
        // the first test checks View.x < -0.8.
        round.Bracken.destination = new Vector3(8f, 0f, -1f);
        Run(seconds);
    }

    [Fact]
    public void ADragLooksBackFromAboveYourBodySwaysAndEndsWhenTheBrackenLetsGo()
    {
        // The Bracken and your body on a layer the wall casts see, so they must skip them.
        round.Bracken.gameObject.layer = 0;
        foreach (Transform part in round.StartOfRound.playerRagdolls[0].GetComponentsInChildren<Transform>(true))
        {
            part.gameObject.layer = 0;
        }
        KillAndDragEast(1.5f);
        Vector3 first = View;
        float sway = 0f;
        // Sixty frames of 1/60 s keep the largest angle from the first view. On every frame the
        // view must still point back along -x and downward.
        for (int frame = 0; frame < 60; frame++)
        {
            Run(1f / 60f);
            sway = Mathf.Max(sway, Vector3.Angle(View, first));
            Assert.True(View.x < -0.8f && View.y < 0f, $"view {View}");
        }
        Assert.Contains("Killed by: Bracken", Log);
        Assert.Contains("a Bracken is dragging your body", Log);
        Assert.True(sway > 2f, $"sway {sway}");
        // The camera must stay at least 0.15 m above the head bone and 0.1 m further along -x than
        // it.
        Assert.True(SpectateCamera.transform.position.y > Head.position.y + 0.15f);
        Assert.True(SpectateCamera.transform.position.x < Head.position.x - 0.1f);
        round.Bracken.DropBody();
        Run(1.2f);
        Assert.Contains("the Bracken let go of your body", Log);
        // 1.2 s after the drop the camera is back within 0.16 m of the head, the same bound the
        // plain follow view is held to below.
        Assert.True(Vector3.Distance(SpectateCamera.transform.position, Head.position) < 0.16f);
    }

    [Fact]
    public void ADragViewNeverGoesThroughTheWallTheBodyIsSwungInto()
    {
        round.Bracken.KillAndCarry(round.LocalPlayer);
        round.Bracken.destination = new Vector3(0f, 0f, -9.5f);
        Run(3f);
        // Turning back at the wall swings the body behind the Bracken into it.
        round.Bracken.destination = new Vector3(0f, 0f, -5f);
        // Both minima start at 0, so they keep the smallest z reached in the 60 frames. The head
        // must pass z -10.2 while the camera stays above -9.9.
        float camera = 0f, head = 0f;
        for (int frame = 0; frame < 60; frame++)
        {
            Run(1f / 60f);
            camera = Mathf.Min(camera, SpectateCamera.transform.position.z);
            head = Mathf.Min(head, Head.position.z);
        }
        Assert.True(head < -10.2f);
        Assert.True(camera > -9.9f, $"camera reached z {camera}");
    }

    [Fact]
    public void WithoutSwayTheDragViewLooksAwayFromTheBrackenThroughYourBodyTiltedDown()
    {
        Plugin.BrackenSway.Value = 0f;
        Plugin.BrackenLookDown.Value = 20f;
        KillAndDragEast(2.5f);
        // Rotating -x by 20 degrees about +z gives about (-0.94, -0.34, 0): looking back and 20
        // degrees down.
        Vector3 expected = Quaternion.AngleAxis(20f, Vector3.forward) * Vector3.left;
        for (int frame = 0; frame < 30; frame++)
        {
            Run(1f / 60f);
            Assert.True(Vector3.Angle(View, expected) < 0.5f, $"view {View}");
        }
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void YourBodyAndTheBrackenAreHiddenAsConfiguredAndShownAgainOnLetGo(bool hideBody, bool hideBracken)
    {
        Plugin.BrackenHideBody.Value = hideBody;
        Plugin.BrackenHideBracken.Value = hideBracken;
        KillAndDragEast(0.5f);
        // Single fails unless there is exactly one renderer of each kind.
        Renderer body = round.LocalPlayer.deadBody.GetComponentsInChildren<SkinnedMeshRenderer>().Single();
        Renderer bracken = round.Bracken.GetComponentsInChildren<MeshRenderer>().Single();
        Assert.Equal((hideBody, hideBracken), (body.forceRenderingOff, bracken.forceRenderingOff));
        round.Bracken.DropBody();
        Run(0.3f);
        Assert.False(body.forceRenderingOff || bracken.forceRenderingOff);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void WithTheDragViewOffOrABrackenNotCarryingTheBodyItHoldsTheBodyIsSimplyFollowed(bool dragView, bool carrying)
    {
        Plugin.BrackenDragView.Value = dragView;
        round.Bracken.KillAndCarry(round.LocalPlayer);
        // This overwrites the flag that KillAndCarry set, so the (true, false) row has the drag
        // view on but a Bracken that is not carrying the body.
        round.Bracken.carryingPlayerBody = carrying;
        round.Bracken.destination = new Vector3(8f, 0f, -1f);
        Run(1.5f);
        Assert.DoesNotContain("dragging", Log);
        Assert.True(Vector3.Distance(SpectateCamera.transform.position, Head.position) < 0.16f);
        Assert.True(View.z > 0.99f, $"view {View}");
    }

    [Theory]
    [InlineData(true, 0f, false)]
    [InlineData(false, 0f, true)]
    [InlineData(false, 1f, false)]
    public void ABrackenKillerOrADragTurnsMouseLookOffForTheWholeDeathAnotherKillerAloneDoesNot(bool bracken, float drag, bool turns)
    {
        // Rows: a Bracken kill keeps mouse look off, a Crawler kill whose body is dragged for 1 s
        // keeps it off, and a Crawler kill that is never dragged lets the view turn.
        if (bracken)
        {
            round.Bracken.KillAndCarry(round.LocalPlayer);
        }
        else
        {
            round.Crawler.Strike(round.LocalPlayer);
            // A Bracken that comes for the body of someone else's kill.
            round.Bracken.carryingPlayerBody = drag > 0f;
            round.Bracken.bodyBeingCarried = round.LocalPlayer.deadBody;
            Run(drag);
        }
        round.Bracken.DropBody();
        // Past the 4 s after which a still unsettled body allows mouse look.
        Run(4.3f - drag);
        Quaternion before = SpectateCamera.transform.rotation;
        Round.LookAction.SetValue(new Vector2(100f, 0f));
        Run(0.2f);
        Round.LookAction.SetValue(Vector2.zero);
        Assert.Contains("Killed by: " + (bracken ? "Bracken" : "Crawler"), Log);
        // A turn of more than 5 degrees from a 100-unit look held for 0.2 s counts as mouse look
        // being on.
        Assert.Equal(turns, Quaternion.Angle(before, SpectateCamera.transform.rotation) > 5f);
    }

    [Theory]
    [InlineData("Biter", 29f, 0f, "Killed by: Biter")]
    [InlineData("", 5f, 0f, "Killed by: Crawling")]
    [InlineData("Biter", 31f, 0f, "No enemy killed you")]
    [InlineData("Biter", 5f, 2f, "Killed by: Second")]
    public void AKillCallNamesTheNearestEnemyOfTheCallersTypeWithin30Metres(string enemyName, float distance, float second, string expected)
    {
        // Rows: an enemyName is used at 29 m; an empty one falls back to the object name; 31 m is
        // too far; and a second CrawlerAI at 2 m is nearer than the first at 5 m, so it is the one
        // named.
        round.Crawler.enemyType.enemyName = enemyName;
        round.Crawler.name = "Crawling";
        round.Crawler.transform.position = new Vector3(0f, 0f, distance);
        if (second > 0f)
        {
            new GameObject("Second").AddComponent<CrawlerAI>().transform.position = new Vector3(0f, 0f, -second);
        }
        round.Crawler.Strike(round.LocalPlayer);
        Assert.Contains(expected, Log);
    }

    [Theory]
    [InlineData("no enemy", "No enemy killed you")]
    [InlineData("another player", "No enemy killed you")]
    [InlineData("already dead", "No enemy killed you")]
    [InlineData("stale call", "Killed by: Bracken (kill animation)")]
    public void OnlyAFreshKillCallOnYourLivingSelfNamesItsEnemy(string happening, string expected)
    {
        PlayerControllerB you = round.LocalPlayer;
        switch (happening)
        {
            case "no enemy":
                you.KillPlayer(Vector3.zero);
                break;
            case "another player":
                round.Crawler.Strike(round.OtherPlayer);
                Run(0.1f);
                Assert.DoesNotContain("Local player died", Log);
                break;
            case "already dead":
                you.KillPlayer(Vector3.zero);
                round.Crawler.Strike(you);
                // Revived within the second, so a call recorded on your body would still count.
                you.isPlayerDead = false;
                Run(0.1f);
                break;
            case "stale call":
                // Reviving you and waiting 1.2 s leaves this call more than a second old, so the
                // death falls to the enemy set in inAnimationWithEnemy.
                round.Crawler.Strike(you);
                you.isPlayerDead = false;
                Run(1.2f);
                you.inAnimationWithEnemy = round.Bracken;
                break;
        }
        // After the other happenings the game marks you dead without a kill call.
        you.isPlayerDead = true;
        Run(0.1f);
        // Only the last verdict line counts, since an earlier happening may already have logged
        // one.
        Assert.Contains(expected, Log.Split('\n').Last(l => l.Contains("Killed by") || l.Contains("No enemy")));
    }
}
