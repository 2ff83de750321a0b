/*
 * Creates the mod's options, applies its patches and drives the death camera once a frame. Awake
 * binds every option into a static ConfigEntry field that DeathCam and the patches can read
 * through Value. Only then does it apply the patches, so the options exist before any patched game
 * call can reach DeathCam. Update ticks DeathCam each frame and then polls the debug key.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace LethalDeathCam
{
    public enum DeathViewMode { FollowBody, Keep }

    public enum MouseLookSpace { Body, World }

    public enum DeathLightMode { Off, Inside, Always }

    public enum OwnBodyMode { Off, Limbs, Always }

    // The plug-in the mod loader creates: binds the options, joins the death camera to the game
    // with its patches, and ticks it every frame.
    [BepInPlugin(Guid, Guid, "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the plug-in GUID, the display name and the Harmony ID, and the loader names
        /// the config file after it, so changing it leaves users' saved settings in a file that is
        /// no longer read.
        /// </summary>
        internal const string Guid = "LethalDeathCam";

        /// <summary>
        /// Set from the base class's Logger at the start of Awake and null until then.
        /// </summary>
        internal static ManualLogSource logger;

        /// <summary>
        /// These entries are static and all assigned in Awake, so code that reads one before the
        /// plug-in has woken meets null. Each holds the value from the config file when that value
        /// parses, and the default given to Bind otherwise.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<DeathViewMode> ViewMode;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> EndFade;
        internal static ConfigEntry<string> HeadBoneName;
        internal static ConfigEntry<bool> DetachedHeadView;
        internal static ConfigEntry<float> FieldOfView;
        internal static ConfigEntry<float> NearClip;
        internal static ConfigEntry<bool> MatchAliveCamera;
        internal static ConfigEntry<float> Smoothing;
        internal static ConfigEntry<bool> LockRoll;
        internal static ConfigEntry<float> UpOffset;
        internal static ConfigEntry<float> ForwardOffset;
        internal static ConfigEntry<bool> MouseLook;
        internal static ConfigEntry<float> MouseSensitivity;
        internal static ConfigEntry<bool> InvertMouseY;
        internal static ConfigEntry<float> MaxLookAngle;
        internal static ConfigEntry<MouseLookSpace> LookSpace;
        internal static ConfigEntry<bool> HideOwnHead;
        internal static ConfigEntry<OwnBodyMode> HideOwnBody;
        internal static ConfigEntry<bool> BrackenDragView;
        internal static ConfigEntry<float> BrackenSway;
        internal static ConfigEntry<float> BrackenLookDown;
        internal static ConfigEntry<bool> BrackenHideBody;
        internal static ConfigEntry<bool> BrackenHideBracken;
        internal static ConfigEntry<DeathLightMode> DeathLight;
        internal static ConfigEntry<float> LightBrightness;
        internal static ConfigEntry<float> LightRange;
        internal static ConfigEntry<bool> LightNeutralColor;
        internal static ConfigEntry<bool> GhostAudio;
        internal static ConfigEntry<float> GhostAudioFade;
        internal static ConfigEntry<bool> HideHud;
        internal static ConfigEntry<Key> LogLightsKey;

        private void Awake()
        {
            logger = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Show the death view when you die.");
            ViewMode = Config.Bind("General", "ViewMode", DeathViewMode.FollowBody,
                "FollowBody: follow your ragdoll's head. Keep: hold your last view.");
            Duration = Config.Bind("General", "Duration", 8f,
                "Seconds the death view lasts before handing back to spectating.");
            EndFade = Config.Bind("General", "EndFade", 1f,
                "Seconds of fade to black when the time is up (0 = end at once).");
            HeadBoneName = Config.Bind("General", "HeadBoneName", "",
                "Ragdoll bone to follow (empty = found automatically).");
            DetachedHeadView = Config.Bind("General", "DetachedHeadView", true, "Follow a head that came off.");
            // The default 0 is at or below 1, so by default the gameplay camera's field of view is
            // used; a value of 75 would give the death view 75 degrees.
            FieldOfView = Config.Bind("Camera", "FieldOfView", 0f,
                "Field of view of the death view (1 or less = your gameplay camera's).");
            NearClip = Config.Bind("Camera", "NearClip", 0.02f, "Near clip plane of the death view.");
            MatchAliveCamera = Config.Bind("Camera", "MatchAliveCamera", true,
                "Copy your alive camera's settings so the death view looks the same.");
            Smoothing = Config.Bind("Camera", "Smoothing", 10f,
                "How quickly the view follows the bone's turns (0 = none).");
            LockRoll = Config.Bind("Camera", "LockRoll", true, "Keep the horizon level.");
            UpOffset = Config.Bind("Camera", "UpOffset", 0f, "Metres the camera sits above the followed point.");
            ForwardOffset = Config.Bind("Camera", "ForwardOffset", 0f,
                "Metres the camera sits ahead of the followed point.");
            MouseLook = Config.Bind("Mouse look", "MouseLook", true,
                "Look around with the mouse once the body has settled.");
            MouseSensitivity = Config.Bind("Mouse look", "MouseSensitivity", 1f, "Mouse look speed.");
            InvertMouseY = Config.Bind("Mouse look", "InvertMouseY", false, "Mouse up looks down.");
            // With the default 60, mouse look turns at most 60 degrees away from the view that
            // LookSpace names.
            MaxLookAngle = Config.Bind("Mouse look", "MaxLookAngle", 60f,
                "Largest turn away from the body's view, in degrees.");
            LookSpace = Config.Bind("Mouse look", "LookSpace", MouseLookSpace.Body,
                "Body: turn from the moving body's view. World: turn from the view when the body came to rest.");
            HideOwnHead = Config.Bind("Own body", "HideOwnHead", true, "Hide your own head from the view.");
            HideOwnBody = Config.Bind("Own body", "HideOwnBody", OwnBodyMode.Limbs,
                "Off, Limbs (hide limbs over the lens) or Always (hide the whole body).");
            BrackenDragView = Config.Bind("Bracken", "BrackenDragView", true,
                "Look along the drag while a Bracken carries your body.");
            BrackenSway = Config.Bind("Bracken", "BrackenSway", 10f, "How much the drag view sways (0 = none).");
            BrackenLookDown = Config.Bind("Bracken", "BrackenLookDown", 20f, "Degrees the drag view looks down.");
            BrackenHideBody = Config.Bind("Bracken", "BrackenHideBody", true, "Hide your body while it is dragged.");
            BrackenHideBracken = Config.Bind("Bracken", "BrackenHideBracken", false,
                "Hide the Bracken while it drags you.");
            DeathLight = Config.Bind("Light", "DeathLight", DeathLightMode.Inside,
                "Off, Inside (when you died inside) or Always: a copy of your night-vision light near the view.");
            // Both light options scale the game's own values: at 1 and 1 the death light matches
            // the night-vision light, and a brightness of 0.5 gives half the game's intensity.
            LightBrightness = Config.Bind("Light", "LightBrightness", 1f,
                "Intensity of the death light, times the game's.");
            LightRange = Config.Bind("Light", "LightRange", 1f, "Range of the death light, times the game's.");
            LightNeutralColor = Config.Bind("Light", "LightNeutralColor", false,
                "White light instead of the game's tint.");
            GhostAudio = Config.Bind("Audio", "GhostAudio", true,
                "Use the game's muffled sound while the death view runs.");
            GhostAudioFade = Config.Bind("Audio", "GhostAudioFade", 1f, "Seconds the sound takes to change.");
            HideHud = Config.Bind("HUD", "HideHud", true, "Hide the HUD and spectate UI during the death view.");
            // Key is the Input System's key enum, so the file takes names such as F8, and a name
            // that doesn't parse leaves the default.
            LogLightsKey = Config.Bind("Debug", "LogLightsKey", Key.F8, "Key that logs the lights around your view.");
            // PatchAll applies every [HarmonyPatch] class in this assembly, which are the classes
            // in Patches.cs, so a new patch class needs no line here.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            logger.LogInfo($"{Guid} loaded");
        }

        /// <summary>
        /// Unity calls this each frame on the plug-in's object; Tick runs first, so a light log
        /// requested this frame comes after that frame's tick.
        /// </summary>
        private void Update()
        {
            DeathCam.Tick();
            // wasPressedThisFrame is true only on the frame the key goes down, so holding the key
            // logs once rather than every frame.
            if (Keyboard.current[LogLightsKey.Value].wasPressedThisFrame)
            {
                DeathCam.LogLightsNow();
            }
        }
    }
}
