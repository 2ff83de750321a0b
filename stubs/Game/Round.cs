// Stand-in for the game's level: lays out one round in place of the game's scene (a facility
// room of box colliders, your player and one other, the spectator camera, the HUD, two enemies,
// an item and the ragdoll prefabs). The example and the tests share it. Not the game.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public sealed class Round
{
    public StartOfRound StartOfRound;
    public SoundManager SoundManager;
    public HUDManager HUDManager;
    public QuickMenuManager QuickMenu;
    public RawImage Screen;
    public PlayerControllerB LocalPlayer;
    public PlayerControllerB OtherPlayer;
    public FlowermanAI Bracken;
    public CrawlerAI Crawler;

    // The game's Look action; the settings object lives across rounds.
    public static InputAction LookAction => IngamePlayerSettings.Instance.playerInput.actions.FindAction("Look");

    // Loads a fresh round: everything but what was kept across scene loads is replaced.
    public static Round Load()
    {
        EngineHost.LoadNewScene();
        var round = new Round();
        if (IngamePlayerSettings.Instance == null)
        {
            var settings = new GameObject("IngamePlayerSettings");
            Object.DontDestroyOnLoad(settings);
            PlayerInput input = settings.AddComponent<PlayerInput>();
            // The Look action is created with no bindings, so it reads zero until a test drives
            // it, unlike the game's Look action, which reads the mouse or stick.
            input.actions.actions.Add(new InputAction("Look"));
            settings.AddComponent<IngamePlayerSettings>().playerInput = input;
        }
        var screen = new RenderTexture(860, 520, 24);

        // The facility room: 20 x 20 m, 3 m high.
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        Box("Ceiling", new Vector3(0f, 3.5f, 0f), new Vector3(20f, 1f, 20f));
        Box("Wall North", new Vector3(0f, 1.5f, 10.5f), new Vector3(20f, 3f, 1f));
        Box("Wall South", new Vector3(0f, 1.5f, -10.5f), new Vector3(20f, 3f, 1f));
        Box("Wall East", new Vector3(10.5f, 1.5f, 0f), new Vector3(1f, 3f, 20f));
        Box("Wall West", new Vector3(-10.5f, 1.5f, 0f), new Vector3(1f, 3f, 20f));
        Light sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.transform.position = new Vector3(0f, 50f, 0f);

        var system = new GameObject("Systems");
        round.QuickMenu = system.AddComponent<QuickMenuManager>();
        round.LocalPlayer = Player("Player", new Vector3(0f, 0f, 0f), screen, round.QuickMenu);
        round.OtherPlayer = Player("Player 2", new Vector3(3f, 0f, 3f), screen, round.QuickMenu);
        round.LocalPlayer.gameplayCamera.gameObject.tag = "MainCamera";
        round.LocalPlayer.isInsideFactory = round.OtherPlayer.isInsideFactory = true;
        system.AddComponent<GameNetworkManager>().localPlayerController = round.LocalPlayer;
        round.SoundManager = system.AddComponent<SoundManager>();

        // The spectator camera sits behind a pivot that the game's spectating moves.
        var pivot = new GameObject("SpectateCameraPivot");
        round.LocalPlayer.spectateCameraPivot = pivot.transform;
        Camera spectate = new GameObject("SpectateCamera").AddComponent<Camera>();
        spectate.transform.SetParent(pivot.transform, false);
        spectate.gameObject.AddComponent<HDAdditionalCameraData>();
        spectate.enabled = false;
        spectate.targetTexture = screen;
        spectate.cullingMask = LayerMask.GetMask("Default", "Room", "Enemies", "PlayerRagdoll");

        round.StartOfRound = system.AddComponent<StartOfRound>();
        round.StartOfRound.spectateCamera = spectate;
        round.StartOfRound.activeCamera = round.LocalPlayer.gameplayCamera;
        round.StartOfRound.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
        round.StartOfRound.playerRagdolls.Add(Ragdoll(false));
        round.StartOfRound.playerRagdolls.Add(Ragdoll(true));

        BuildHud(round, screen);

        round.Bracken = Enemy<FlowermanAI>("Flowerman", "Bracken", new Vector3(0f, 0f, -1f));
        round.Crawler = Enemy<CrawlerAI>("Crawler", "Crawler", new Vector3(-4f, 0f, 4f));

        GameObject flashlight = Part("Flashlight", round.OtherPlayer.transform, new Vector3(0.3f, 1.2f, 0.3f));
        GrabbableObject item = flashlight.AddComponent<GrabbableObject>();
        item.itemProperties = new Item { itemName = "Flashlight" };
        item.playerHeldBy = round.OtherPlayer;
        Light beam = Part("Beam", flashlight.transform, Vector3.zero).AddComponent<Light>();
        beam.type = LightType.Spot;
        beam.intensity = 300f;
        beam.range = 20f;
        return round;
    }

    private static BoxCollider Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Room") };
        go.transform.position = center;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    private static GameObject Part(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static PlayerControllerB Player(string name, Vector3 position, RenderTexture screen, QuickMenuManager menu)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = position;
        PlayerControllerB player = go.AddComponent<PlayerControllerB>();
        player.playerUsername = name;
        player.quickMenuManager = menu;
        player.gameplayCamera = Part("MainCamera", go.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        player.gameplayCamera.fieldOfView = 66f;
        player.gameplayCamera.nearClipPlane = 0.05f;
        player.gameplayCamera.farClipPlane = 400f;
        player.gameplayCamera.targetTexture = screen;
        player.gameplayCamera.cullingMask = LayerMask.GetMask("Default", "Room", "Enemies", "Player");
        player.gameplayCamera.gameObject.AddComponent<HDAdditionalCameraData>().customRenderingSettings = true;
        player.nightVision = Part("NightVision", go.transform, new Vector3(0f, 1.7f, 0f)).AddComponent<Light>();
        player.nightVision.intensity = 360f;
        player.nightVision.range = 12f;
        player.nightVision.color = new Color(0.6f, 0.8f, 0.6f);
        player.nightVision.enabled = false;
        return player;
    }

    private static T Enemy<T>(string objectName, string enemyName, Vector3 position) where T : EnemyAI
    {
        var go = new GameObject(objectName) { layer = LayerMask.NameToLayer("Enemies") };
        go.transform.position = position;
        go.AddComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
        Part("Model", go.transform, new Vector3(0f, 1f, 0f)).AddComponent<MeshRenderer>();
        T enemy = go.AddComponent<T>();
        enemy.enemyType = new EnemyType { enemyName = enemyName };
        return enemy;
    }

    private static void BuildHud(Round round, RenderTexture screen)
    {
        var canvas = new GameObject("Canvas") { layer = LayerMask.NameToLayer("UI") };
        canvas.AddComponent<Canvas>();
        round.Screen = Part("PlayerScreen", canvas.transform, Vector3.zero).AddComponent<RawImage>();
        round.Screen.texture = screen;
        HUDManager hud = round.HUDManager = canvas.AddComponent<HUDManager>();
        hud.HUDContainer = Part("HUDContainer", canvas.transform, Vector3.zero);
        Part("Inventory", hud.HUDContainer.transform, Vector3.zero).AddComponent<Image>();
        Part("Clock", hud.HUDContainer.transform, Vector3.zero).AddComponent<Text>();
        GameObject spectateUI = Part("SpectateUI", canvas.transform, Vector3.zero);
        hud.spectatingPlayerText = Part("SpectatingText", spectateUI.transform, Vector3.zero).AddComponent<Text>();
        hud.SpectateBoxesContainer = Part("SpectateBoxes", spectateUI.transform, Vector3.zero).transform;
        hud.spectatorTipText = Part("SpectatorTip", spectateUI.transform, Vector3.zero).AddComponent<Text>();
        hud.endgameStats = Part("EndgameStats", canvas.transform, Vector3.zero);
        hud.endgameStats.AddComponent<Image>();
        hud.endgameStats.SetActive(false);
        round.QuickMenu.menuContainer = Part("QuickMenu", canvas.transform, Vector3.zero);
        Part("MainButtons", round.QuickMenu.menuContainer.transform, Vector3.zero).AddComponent<Image>();
        round.QuickMenu.settingsPanel = Part("SettingsPanel", round.QuickMenu.menuContainer.transform, Vector3.zero);
        round.QuickMenu.settingsPanel.AddComponent<Image>();
    }

    // A standing ragdoll (torso 'spine' parts, the head 'spine.004', arms and legs as chains of
    // parts) that KillPlayer copies; with a detached head, the head lies beside it as an
    // object of its own.
    private static GameObject Ragdoll(bool headOff)
    {
        var root = new GameObject(headOff ? "PlayerRagdollHeadless" : "PlayerRagdoll");
        root.SetActive(false);
        DeadBodyInfo body = root.AddComponent<DeadBodyInfo>();
        Transform spine = Bone("spine", root.transform, new Vector3(0f, 0.95f, 0f), Vector3.zero,
            new Vector3(0.35f, 0.25f, 0.2f));
        Transform chest = Bone("spine.002", Bone("spine.001", spine, new Vector3(0f, 0.15f, 0f)),
            new Vector3(0f, 0.15f, 0f), Vector3.zero, new Vector3(0.38f, 0.25f, 0.22f));
        Transform neck = Bone("spine.003", chest, new Vector3(0f, 0.2f, 0f));
        Transform head = Bone("spine.004", neck, new Vector3(0f, 0.2f, 0f), Vector3.zero, Vector3.zero);
        Part("Visor", head, new Vector3(0f, 0.05f, 0.1f)).AddComponent<MeshRenderer>();
        foreach (float side in new[] { -1f, 1f })
        {
            string suffix = side < 0f ? ".L" : ".R";
            Transform upperArm = Bone("arm" + suffix + "_upper", neck, new Vector3(0.22f * side, 0f, 0f),
                new Vector3(0.12f * side, 0f, 0f), new Vector3(0.25f, 0.09f, 0.09f));
            Transform lowerArm = Bone("arm" + suffix + "_lower", upperArm, new Vector3(0.26f * side, 0f, 0f),
                new Vector3(0.12f * side, 0f, 0f), new Vector3(0.25f, 0.08f, 0.08f));
            Bone("hand" + suffix, lowerArm, new Vector3(0.25f * side, 0f, 0f));
            Transform thigh = Bone("thigh" + suffix, spine, new Vector3(0.1f * side, -0.05f, 0f),
                new Vector3(0f, -0.2f, 0f), new Vector3(0.12f, 0.42f, 0.12f));
            Transform shin = Bone("shin" + suffix, thigh, new Vector3(0f, -0.42f, 0f),
                new Vector3(0f, -0.2f, 0f), new Vector3(0.12f, 0.42f, 0.12f));
            Bone("foot" + suffix, shin, new Vector3(0f, -0.42f, 0.05f));
        }
        Part("LOD1", root.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>().bones
            = spine.GetComponentsInChildren<Transform>(true);
        body.nightVisionRadar = Part("RadarLight", root.transform, new Vector3(0f, 1.2f, 0f)).AddComponent<Light>();
        body.nightVisionRadar.color = Color.green;
        body.bodyParts = root.GetComponentsInChildren<Rigidbody>(true);
        if (headOff)
        {
            body.detachedHead = true;
            body.detachedHeadObject = Bone("DetachedHead", root.transform, new Vector3(0.4f, 0.15f, 0.3f),
                Vector3.zero, Vector3.zero);
            Part("HeadModel", body.detachedHeadObject, Vector3.zero).AddComponent<MeshRenderer>();
        }
        return root;
    }

    // A bone; with a collider size it is a physics part (a zero size makes a 0.12 m sphere).
    private static Transform Bone(string name, Transform parent, Vector3 localPosition, Vector3? center = null,
        Vector3? size = null)
    {
        GameObject go = Part(name, parent, localPosition);
        go.layer = LayerMask.NameToLayer("PlayerRagdoll");
        if (size is Vector3 boxSize)
        {
            go.AddComponent<Rigidbody>();
            if (boxSize == Vector3.zero)
            {
                go.AddComponent<SphereCollider>().radius = 0.12f;
            }
            else
            {
                BoxCollider box = go.AddComponent<BoxCollider>();
                box.center = center.Value;
                box.size = boxSize;
            }
        }
        return go.transform;
    }
}
