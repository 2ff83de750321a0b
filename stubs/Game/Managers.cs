// Stand-in for the game's round, network, sound, HUD, menu, settings and item classes: the
// fields the plug-in reads and the methods its patches hook. Not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public Camera spectateCamera;
    public Camera activeCamera;
    public bool shipIsLeaving;
    public int collidersAndRoomMaskAndDefault;
    // Ragdoll prefabs, picked by KillPlayer's deathAnimation.
    public List<GameObject> playerRagdolls = new List<GameObject>();

    private void Awake()
    {
        Instance = this;
    }

    public void SwitchCamera(Camera newCamera)
    {
        if (activeCamera != null)
        {
            activeCamera.enabled = false;
        }
        newCamera.enabled = true;
        activeCamera = newCamera;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    public int currentMixerSnapshotID;
    // Seconds the last switch of snapshot takes to blend.
    public float currentMixerTransitionTime;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDiageticMixerSnapshot(int snapshotID = 0, float transitionTime = 1f)
    {
        // Only records the ID and the blend time; the game's method also moves the diegetic audio
        // mixer to that snapshot, so nothing here changes the sound.
        currentMixerSnapshotID = snapshotID;
        currentMixerTransitionTime = transitionTime;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public GameObject HUDContainer;
    public Text spectatingPlayerText;
    public Transform SpectateBoxesContainer;
    public Text spectatorTipText;
    public GameObject endgameStats;
    private readonly HashSet<PlayerControllerB> spectateBoxes = new HashSet<PlayerControllerB>();

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        if (local != null && local.isPlayerDead)
        {
            UpdateBoxesSpectateUI();
        }
    }

    // Adds a box for each living player that can be spectated and has none yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBoxesSpectateUI()
    {
        foreach (PlayerControllerB player in FindObjectsOfType<PlayerControllerB>())
        {
            if (!player.isPlayerDead && !spectateBoxes.Contains(player))
            {
                var box = new GameObject("Box " + player.playerUsername);
                box.transform.SetParent(SpectateBoxesContainer, false);
                box.AddComponent<Image>();
                spectateBoxes.Add(player);
            }
        }
    }

    // The performance report at the end of the round.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillEndGameStats()
    {
        // The game's method fills the report's texts with each player's name and notes; this one
        // fills nothing and only shows the report object.
        endgameStats.SetActive(true);
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;
    public GameObject settingsPanel;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }

    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
}
