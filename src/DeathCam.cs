using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

using Image = UnityEngine.UI.Image;

namespace LethalDeathCam
{
    // =================================================================== //
    //  The death camera itself.
    //
    //  How it works: on death the player's body is replaced by a ragdoll
    //  (DeadBodyInfo in this game). The mod takes over the spectator camera
    //  and puts it onto a piece of that ragdoll (the head, or a detached
    //  head) for a while, then hands back to the game's own spectating.
    // =================================================================== //
    internal static class DeathCam
    {
        private enum State { Idle, Active }
        private enum TargetKind { None, Body, DetachedHead }

        // Largest offset kept between the camera and the followed bone, so the
        // first view stays close to where your eyes were.
        private const float MaxEyeOffset = 0.15f;

        // ---------------- Bracken awareness ---------------- //

        // A Bracken that has your body and runs away with it: tracked so the
        // death view can look along the drag.
        private static EnemyAI carryingBracken;
        /// <summary>
        /// Null when the field doesn't exist. FindCarryingBracken then always returns null and the
        /// drag view never runs.
        /// </summary>
        private static readonly FieldInfo f_carryingPlayerBody =
            Lookup(typeof(FlowermanAI), "carryingPlayerBody");
        private static readonly FieldInfo f_bodyBeingCarried =
            Lookup(typeof(FlowermanAI), "bodyBeingCarried");

        // Renderers hidden while the body is being dragged, so they can be shown again.
        private static readonly List<Renderer> dragHiddenRenderers = new List<Renderer>();
        /// <summary>
        /// -1 means not yet computed.
        /// </summary>
        private static int viewBlockMask = -1;

        // How far the camera may go from the safe point toward its wanted
        // position without hitting a wall: 0 = at the safe point, 1 = all the way.
        private static float clearFraction = 1f;
        /// <summary>
        /// Reused buffer for SphereCastNonAlloc. Hits beyond 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] castHits = new RaycastHit[16];

        // Extra rotation of the drag view: a spring driven by the Bracken's
        // acceleration, plus slow wandering and a walking bob.
        private static Quaternion wobble = Quaternion.identity;

        private static State state = State.Idle;
        private static TargetKind targetKind = TargetKind.None;

        // Gap kept between the camera and your own ragdoll colliders.
        private const float BodyMargin = 0.08f;
        private const float LimbBlockDistance = 0.3f;

        // A limb is only drawn again once it's been clear for this long, so the
        // hand doesn't flicker when the head jiggles against it.
        private const float ShowAgainAfter = 0.5f;

        // A bone shrunk to this size collapses out of sight.
        private const float CollapsedScale = 0.001f;

        // Transforms that are blood or decal markers rather than body parts.
        internal static bool IsDecal(Transform t)
        {
            return t.name.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0
                || t.name.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        internal static bool IsHead(Transform t)
        {
            return t.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0 && !IsDecal(t);
        }

        private static DeathViewMode mode;
        private static PlayerControllerB player;
        private static float startTime;

        // The followed bone: rotation comes from rotationSource, position from
        // positionAnchor plus an offset in its local space.
        private static Transform rotationSource;
        private static Transform positionAnchor;
        private static Vector3 positionOffset;
        private static Quaternion rotationOffset = Quaternion.identity;

        private static DeadBodyInfo targetBody;
        private static float nextRetarget;
        private static Camera cam;

        // The spectator camera's transform and lens before the death cam took over.
        private static Vector3 savedLocalPosition;
        private static Quaternion savedLocalRotation;
        private static float savedFov;
        private static float savedNearClip;
        // Your gameplay camera settings are copied onto the spectator camera so
        // the death view looks the same; the spectator camera's own settings
        // are backed up first so they can be put back.
        private static GameObject cameraBackup;
        private static Camera backupCam;
        private static HDAdditionalCameraData backupHd; // HD render settings
        private static int savedLayer;
        private static bool matchedAliveCamera;
        private static bool subscribed;

        // Death detection.
        private static bool wasDead;
        private static Vector3 deathEyePosition;
        private static Quaternion deathLookRotation;
        private static bool haveAliveView;     // deathEye was captured while alive

        // Enemies that may have killed you.
        private static EnemyAI lastAnimationEnemy; // kill animation seen on your last living frame
        private static EnemyAI killer;
        private static EnemyAI frameEnemy;
        private static EnemyAI killCallEnemy;  // whichever enemy called KillPlayer() on you
        /// <summary>
        /// -99 keeps the 1 s check in PickKiller false until a kill call is seen.
        /// </summary>
        private static float killCallTime = -99f;

        // True if a Bracken killed or is dragging you: the view is automatic then
        // (no mouse look).
        private static bool brackenDeath;

        // ---------------- Death light ---------------- //

        // A copy of the game's own night vision light, kept near the camera so
        // the death view isn't pitch black. Copied so its colour, intensity,
        // range and shadows are the game's.
        private static GameObject deathLight;
        private static Light deathLightComp;
        private static Light sourceLight;
        private static float baseIntensity, baseRange;
        private static Color baseColor;
        private static bool diedInside;

        // You were inside the facility at your last living moment.
        private static bool aliveInside;

        // Height of the light above the floor under the camera.
        private const float LightHeight = 1.6f;

        private static Vector3 lightPosition;

        // You have been dead since you were last seen alive: on revival the
        // radar light left on your old body is switched off.
        private static bool deadSinceAlive;
        private static bool loggedNearbyLights;

        // ---------------- Mouse look ---------------- //

        // Mouse look: yaw/pitch in degrees relative to the current body pose.
        private static float lookYaw, lookPitch;
        private static bool loggedLookInput;
        private static string loggedLookBlock;
        private static Quaternion lookBase = Quaternion.identity;

        // The game's own Look action, read straight from the input system.
        private static UnityEngine.InputSystem.InputAction lookAction;
        // After death, wait for the body to stop twitching before allowing mouse look.
        private static bool settling;
        private static float calmSince = -1f;
        private static float targetStartTime;

        // The reason the death cam is fading out, and when the fade started.
        private static string endingReason;
        private static float endingStart;
        private const float FadeInTime = 0.35f;
        private static float fadeInStart = -99f;

        // Screen fade

        private static GameObject fadeObject;
        private static Image fadeImage;
        private static float fadeAlpha;

        // ---------------- Own body visibility ---------------- //

        // How long to wait for a body to follow before giving up.
        private const float WaitLimit = 0.75f;
        private static DeadBodyInfo loggedIgnoredPartFor;

        // Limb hiding

        // Directions probed into the view, as fractions of the half field of view
        // (the centre first).
        private static readonly Vector2[] blockProbes =
        {
            Vector2.zero,
            new Vector2(0.35f, 0f),
            new Vector2(-0.35f, 0f),
            new Vector2(0f, 0.35f),
            new Vector2(0f, -0.35f),
        };

        // Which limb transforms are hidden, and the time each stopped blocking
        // (-1 = blocking now).
        private static readonly Dictionary<Transform, float> hiddenLimbs = new Dictionary<Transform, float>();
        // Bone arrays before any limb hiding, so SkinnedMeshRenderer bone lists
        // can be put back exactly.
        private static readonly Dictionary<SkinnedMeshRenderer, Transform[]> originalBones
            = new Dictionary<SkinnedMeshRenderer, Transform[]>();
        // Collapsed stand-in for each hidden bone.
        private static readonly Dictionary<Transform, Transform> standInBones = new Dictionary<Transform, Transform>();
        private static readonly HashSet<Transform> loggedLimbs = new HashSet<Transform>();
        // Renderers switched off by whole-body hiding.
        private static readonly List<Renderer> wholeBodyHidden = new List<Renderer>();
        private static bool wholeBodyIsHidden;
        private static bool loggedRender;

        // The pose being followed right now (eye position + look direction).
        private static Vector3 posePosition;
        private static Quaternion poseRotation;

        // ---------------- Position blend ---------------- //

        // When the view switches between ragdoll pieces, the camera eases into
        // the new position over a short window instead of jumping.
        private const float PositionBlendTime = 0.35f;
        private static float blendStart = -99f;
        private static Vector3 blendFrom;

        private const float MaxPitch = 89f;

        // Our most recent result, used to detect the game writing the camera directly.
        private static Transform ourParent;
        private static Vector3 ourLocalPosition;
        private static Quaternion ourLocalRotation;

        // ------------------------------------------------------------------ //

        // Follow a ragdoll bone: the camera keeps a fixed offset in the bone's
        // local space, so the ragdoll drives the view.
        private static void AttachBody(Transform head)
        {
            positionAnchor = head;
            // Start from the yaw of the current view only (flattened onto the
            // horizontal plane).
            Vector3 fwd = Flat(poseRotation * Vector3.forward);
            Quaternion flatPose = fwd.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(fwd, Vector3.up) : poseRotation;
            // Chosen so head.rotation * rotationOffset equals the levelled view at attach time.
            // The view starts level along your last heading, then turns with the bone.
            rotationOffset = Quaternion.Inverse(head.rotation) * flatPose;
            Vector3 localPosition = Quaternion.Inverse(head.rotation) * (posePosition - head.position);
            // An eye within 0.5 m of the bone keeps its direction but is clamped to 0.15 m, so 0.3
            // m becomes 0.15 m. Farther than that, the camera sits on the bone.
            positionOffset = localPosition.magnitude < 0.5f
                ? Vector3.ClampMagnitude(localPosition, MaxEyeOffset) : Vector3.zero;
            if (Plugin.HideOwnHead.Value)
            {
                HideHeadOnScreen(head);
            }
            Plugin.logger.LogInfo($"Death cam following ragdoll bone '{head.name}'" +
                (Plugin.MouseLook.Value ? " (mouse look on)" : " (mouse look off in config)"));
        }

        // ------------------------------------------------------------------ //
        //  Which ragdoll piece to follow.
        // ------------------------------------------------------------------ //

        private static DeadBodyInfo GetBody(PlayerControllerB p)
        {
            if (p.deadBody != null && !p.deadBody.deactivated)
            {
                return p.deadBody;
            }
            // Fallback: find the body that belongs to this player.
            DeadBodyInfo[] all = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>();
            return all.FirstOrDefault(b => b != null && b.playerScript == p && !b.deactivated);
        }

        private static Transform FindHead(DeadBodyInfo body)
        {
            Transform[] all = body.GetComponentsInChildren<Transform>(true);
            var parts = (body.bodyParts ?? Array.Empty<Rigidbody>())
                .Where(r => r != null)
                .ToArray();
            Plugin.logger.LogInfo("Ragdoll physics parts: " + string.Join(", ", parts.Select(r => r.name)));

            // The configured bone wins whenever it's present in this ragdoll.
            string configured = Plugin.HeadBoneName.Value?.Trim();
            if (!string.IsNullOrEmpty(configured))
            {
                Transform named = all.FirstOrDefault(b => b.name.Equals(configured, StringComparison.OrdinalIgnoreCase));
                if (named != null)
                {
                    return named;
                }
                Plugin.logger.LogWarning($"Configured HeadBoneName '{configured}' not found; searching automatically.");
            }

            // A physics part named like a head, else 'spine.004', else any
            // head-named transform with a rigidbody.
            Transform h = parts.Select(r => r.transform).FirstOrDefault(IsHead)
                ?? all.FirstOrDefault(b => b.name == "spine.004")
                ?? all.FirstOrDefault(b => IsHead(b) && b.GetComponent<Rigidbody>() != null);
            if (h != null)
            {
                return h;
            }
            // No head piece at all: use the highest part as a last resort.
            Rigidbody top = parts.OrderByDescending(r => r.position.y).FirstOrDefault();
            return top != null ? top.transform : null;
        }

        // ------------------------------------------------------------------ //
        //  Bracken awareness.
        // ------------------------------------------------------------------ //

        // The Bracken's smoothed motion and the direction the drag view looks in.
        private static Vector3 brackenLastPos;
        private static Vector3 brackenVelocity;
        private static Vector3 brackenAccel;
        private static float brackenSpeed;
        private static Vector3 brackenLookDir;
        private static string loggedDragSource;
        private const float DragPushAway = 0.15f;   // metres pushed along the drag
        private const float DragPushUp = 0.25f;     // metres up, so the body has clearance

        // Radius of the sphere cast that keeps the camera out of walls.
        private const float WallMargin = 0.12f;

        // A point above the Bracken, clear of ceilings: the camera is never
        // placed beyond the first wall between this point and its wanted position.
        private static Vector3 dragSafePoint;
        private static bool haveDragSafePoint;

        // ------------------------------------------------------------------ //
        //  Drag wobble.
        // ------------------------------------------------------------------ //

        private const float WobbleStiffness = 55f;
        private const float WobbleDamping = 5f;
        private static float dragBlend;
        private static float wobbleYaw, wobblePitch;
        private static float wobbleYawVel, wobblePitchVel;
        private static float swaySeed;

        // ------------------------------------------------------------------ //

        private static void UpdateCarryingBracken()
        {
            EnemyAI bracken = targetKind == TargetKind.Body && Plugin.BrackenDragView.Value
                ? FindCarryingBracken(targetBody) : null;

            if (bracken != null && carryingBracken == null)
            {
                Plugin.logger.LogInfo("Death cam: a Bracken is dragging your body");
                // Motion tracking is reset, so the first velocity isn't measured from a stale
                // position.
                brackenLastPos = bracken.transform.position;
                brackenVelocity = Vector3.zero;
                brackenAccel = Vector3.zero;
                brackenSpeed = 0f;

                carryingBracken = bracken;
                loggedDragSource = null;
                // With no usable away direction, the current view direction is used.
                brackenLookDir = DragAwayDirection();
                if (brackenLookDir == Vector3.zero)
                {
                    brackenLookDir = poseRotation * Vector3.forward;
                }
                HideWhileDragged(bracken);

                // A jolt of pitch when the drag begins.
                wobblePitchVel += Mathf.Min(Plugin.BrackenSway.Value, 15f) * 6f;
            }
            if (bracken == null && carryingBracken != null)
            {
                Plugin.logger.LogInfo("Death cam: the Bracken let go of your body");
                RestoreDraggedBody();
            }

            carryingBracken = bracken;

            // Once a drag has been seen, brackenDeath stays set until Stop, even after the Bracken
            // lets go.
            if (bracken != null && !brackenDeath)
            {
                brackenDeath = true;
                Plugin.logger.LogInfo("Bracken death: automatic view only (no mouse look)");
            }
        }

        private static EnemyAI FindCarryingBracken(DeadBodyInfo body)
        {
            if (body == null || f_bodyBeingCarried == null)
            {
                return null;
            }
            foreach (FlowermanAI bracken in UnityEngine.Object.FindObjectsOfType<FlowermanAI>())
            {
                if (bracken == null || bracken.isEnemyDead)
                {
                    continue;
                }
                if (f_carryingPlayerBody != null && !GetBool(f_carryingPlayerBody, bracken))
                {
                    continue;
                }
                if (GetField(f_bodyBeingCarried, bracken) as DeadBodyInfo == body)
                {
                    return bracken;
                }
            }
            return null;
        }

        // ------------------------------------------------------------------ //

        private static void UpdateBracken(float dt)
        {
            // dt > 0 guards the divisions by dt below.
            if (carryingBracken != null && dt > 0f)
            {
                Vector3 now = carryingBracken.transform.position;
                // Per-frame velocity is capped at 12 m/s and acceleration at 20 m/s², so a
                // teleport or jump doesn't fling the view. The 1 - exp(-k·dt) blend gives the same
                // smoothing at any frame rate, for example about 0.125 per frame at 60 fps for k =
                // 8.
                Vector3 frameVelocity = Vector3.ClampMagnitude((now - brackenLastPos) / dt, 12f);
                Vector3 previousVelocity = brackenVelocity;
                brackenVelocity = Vector3.Lerp(brackenVelocity, frameVelocity, 1f - Mathf.Exp(-8f * dt));
                Vector3 frameAcceleration = Vector3.ClampMagnitude(
                    (brackenVelocity - previousVelocity) / dt, 20f);
                brackenAccel = Vector3.Lerp(brackenAccel, frameAcceleration, 1f - Mathf.Exp(-6f * dt));
                // Only horizontal speed drives the walking bob.
                brackenSpeed = new Vector3(brackenVelocity.x, 0f, brackenVelocity.z).magnitude;
                brackenLastPos = now;

                UpdateDragSafePoint(now);

                Vector3 away = DragAwayDirection();
                if (away != Vector3.zero)
                {
                    // Turns toward the new away direction at rate 3, so a sudden change in the
                    // Bracken's path swings the view over roughly a second rather than snapping
                    // it.
                    brackenLookDir = Vector3.Slerp(brackenLookDir, away,
                        1f - Mathf.Exp(-3f * dt)).normalized;
                }
            }

            UpdateWobble(dt);
        }

        private static bool TryDragRotation(out Quaternion rotation)
        {
            rotation = Quaternion.identity;
            if (carryingBracken == null || brackenLookDir.sqrMagnitude <= 0.0001f)
            {
                return false;
            }
            rotation = Quaternion.LookRotation(brackenLookDir, Vector3.up);
            return true;
        }

        private static void ResetBracken()
        {
            carryingBracken = null;
            // A new seed per reset makes each drag wander differently.
            swaySeed = UnityEngine.Random.Range(0f, 100f);
            ResetWobble();
        }

        // The direction away from the Bracken through your body, bent toward the
        // way it's moving, and tilted down by the configured angle.
        private static Vector3 DragAwayDirection()
        {
            if (carryingBracken == null || positionAnchor == null)
            {
                return Vector3.zero;
            }
            Vector3 bracken = carryingBracken.transform.position;

            // Fallback chain for the away direction: body centre from the Bracken, then the
            // followed bone when the centre is within 0.25 m (the DragPushUp value), then behind
            // the Bracken when still under 0.05 m.
            Vector3 body = Flat(BodyCenter() - bracken);
            string source = "body";
            if (body.magnitude < DragPushUp) { body = Flat(positionAnchor.position - bracken); source = "head"; }
            if (body.magnitude < 0.05f) { body = Flat(-carryingBracken.transform.forward); source = "bracken facing"; }
            body.Normalize();

            Vector3 move = Flat(brackenVelocity);
            if (move.magnitude > 0.5f)
            {
                Vector3 toward = move.normalized;
                // Movement opposite to the body side (the Bracken backing up) is flipped, so
                // blending never turns the view back toward the Bracken.
                if (Vector3.Dot(toward, body) < 0f) { toward = -toward; }
                // Halfway between the away direction and the travel direction.
                body = Vector3.Slerp(body, toward, 0.5f).normalized;
                source += " + movement";
            }

            // What the view leads with, logged once per drag.
            if (loggedDragSource == null)
            {
                loggedDragSource = source;
                bool facing = move.magnitude > 0.5f
                    && Vector3.Dot(move, Flat(carryingBracken.transform.forward)) < 0f;
                Plugin.logger.LogInfo($"Bracken drag view: looking away using {source}" +
                    (move.magnitude > 0.5f ? $" (Bracken {(facing ? "backing up" : "walking forward")})" : ""));
            }

            // Cross(up, dir) is the view's right axis. A positive BrackenLookDown turns the
            // direction downward.
            Vector3 pitchAxis = Vector3.Cross(Vector3.up, body);
            return (Quaternion.AngleAxis(Plugin.BrackenLookDown.Value, pitchAxis) * body).normalized;
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        private static Vector3 BodyCenter()
        {
            if (targetBody == null || targetBody.bodyParts == null)
            {
                return positionAnchor.position;
            }
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Rigidbody r in targetBody.bodyParts)
            {
                // The followed bone is left out so the centre describes the rest of the body. With
                // no other parts, the bone's own position is used.
                if (r == null || r.transform == rotationSource) { continue; }
                sum += r.position;
                count++;
            }
            return count > 0 ? sum / count : positionAnchor.position;
        }

        // While dragged, lift the camera and push it along the drag, kept out of walls.
        private static Vector3 AdjustForDrag(Vector3 camera)
        {
            if (dragBlend <= 0f || !haveDragSafePoint)
            {
                return camera;
            }
            Vector3 awayFlat = Flat(brackenLookDir);
            Vector3 wanted = awayFlat.sqrMagnitude > 0.0001f
                ? camera + (awayFlat.normalized * DragPushAway + Vector3.up * DragPushUp) * dragBlend
                : camera;
            return KeepOutOfWalls(wanted);
        }

        // ------------------------------------------------------------------ //
        //  Keeping the drag view out of walls.
        // ------------------------------------------------------------------ //

        private static int ViewBlockMask
        {
            get
            {
                if (viewBlockMask == -1)
                {
                    // Cached on first use, with -1 meaning not yet read. It falls back to the
                    // Room, Colliders and Default layers when there is no round yet.
                    viewBlockMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                        : LayerMask.GetMask("Room", "Colliders", "Default");
                }
                return viewBlockMask;
            }
        }

        private static void UpdateDragSafePoint(Vector3 brackenFeet)
        {
            // The cast starts 0.3 m up (the same value as LimbBlockDistance), not at the feet.
            Vector3 from = brackenFeet + Vector3.up * LimbBlockDistance;
            // Up to 0.6 m higher, lowered to stay under a ceiling.
            float altitude = 0.6f;
            // Lowered to 0.05 m under a ceiling: a ceiling hit 0.4 m up gives 0.35. The safe point
            // is therefore at most 0.9 m above the Bracken's position.
            if (CastLevel(from, Vector3.up, altitude, out float blocked))
            {
                altitude = Mathf.Max(0f, blocked - 0.05f);
            }
            dragSafePoint = from + Vector3.up * altitude;
            if (!haveDragSafePoint)
            {
                // A fresh safe point starts fully clear, so the first drag frame doesn't ease out
                // from an old, smaller value.
                clearFraction = 1f;
            }
            haveDragSafePoint = true;
        }

        // Sphere cast against level geometry, ignoring your own body and the Bracken.
        private static bool CastLevel(Vector3 from, Vector3 dir, float distance, out float hitDistance)
        {
            hitDistance = distance;
            bool hit = false;
            int n = Physics.SphereCastNonAlloc(from, WallMargin, dir, castHits, distance,
                ViewBlockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Transform t = castHits[i].transform;
                // Hits come back in no particular order, so only the nearest one that is not your
                // body or the Bracken is kept. At most the 16 entries of castHits are seen.
                if (t == null || castHits[i].distance >= hitDistance)
                {
                    continue;
                }
                // Part of your own body or of the Bracken: ignore.
                if (targetBody != null && t.IsChildOf(targetBody.transform))
                {
                    continue;
                }
                if (carryingBracken != null && t.IsChildOf(carryingBracken.transform))
                {
                    continue;
                }
                hitDistance = castHits[i].distance;
                hit = true;
            }
            return hit;
        }

        private static Vector3 KeepOutOfWalls(Vector3 wanted)
        {
            Vector3 line = wanted - dragSafePoint;
            float length = line.magnitude;
            // A near-zero line has no direction to cast along.
            if (length < CollapsedScale)
            {
                return wanted;
            }

            // How much of the line from the safe point is wall-free. A wall
            // pulls the camera in at once; it moves back out gradually.
            Vector3 dir = line / length;
            float clear = 1f;
            if (CastLevel(dragSafePoint, dir, length, out float blocked))
            {
                // 0.02 m is kept in front of the hit. For example, blocked at 0.5 m along a 1 m
                // line gives 0.48.
                clear = Mathf.Clamp01((blocked - 0.02f) / length);
            }

            // A wall pulls the camera in on the same frame. Clearing is eased at 1.5 per second,
            // so going from 0.2 back to 1 takes about 0.53 s.
            clearFraction = clear < clearFraction
                ? clear
                : Mathf.MoveTowards(clearFraction, clear, Time.deltaTime * 1.5f);
            return dragSafePoint + line * clearFraction;
        }

        // ------------------------------------------------------------------ //
        //  Hides (and puts back) your body and the Bracken during a drag.
        // ------------------------------------------------------------------ //

        private static void HideWhileDragged(EnemyAI bracken)
        {
            if (Plugin.BrackenHideBody.Value && targetBody != null)
            {
                HideForDrag(targetBody.transform);
            }
            if (Plugin.BrackenHideBracken.Value && bracken != null)
            {
                HideForDrag(bracken.transform);
            }
        }

        private static void HideForDrag(Transform root)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already off are skipped, so restoring never turns on one that
                // something else switched off.
                if (r == null || r.forceRenderingOff) { continue; }
                r.forceRenderingOff = true;
                dragHiddenRenderers.Add(r);
            }
        }

        private static void RestoreDraggedBody()
        {
            foreach (Renderer r in dragHiddenRenderers)
            {
                if (r != null) { r.forceRenderingOff = false; }
            }
            dragHiddenRenderers.Clear();
        }

        private static void UpdateWobble(float dt)
        {
            if (dt <= 0f)
            {
                return;
            }
            bool beingDragged = carryingBracken != null;
            // The drag offset and wander ramp in and out over about 0.67 s (rate 1.5 per second).
            dragBlend = Mathf.MoveTowards(dragBlend, beingDragged ? 1f : 0f, dt * 1.5f);

            float strength = Plugin.BrackenSway.Value;
            if (strength <= 0f)
            {
                // Strength 0 or below zeroes the whole wobble state, so no leftover spring motion
                // shows once sway is switched off.
                wobblePitchVel = wobbleYawVel = wobblePitch = wobbleYaw = 0f;
                wobble = Quaternion.identity;
                return;
            }
            float targetYaw = 0f, targetPitch = 0f;
            if (beingDragged)
            {
                // Acceleration along and across the view's heading tips the view
                // forward/back and sideways.
                Vector3 ahead = poseRotation * Vector3.forward;
                ahead.y = 0f;
                ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, ahead);
                // Sideways acceleration turns yaw and forward acceleration tips pitch, both in the
                // view's levelled heading. At strength 10, 1 m/s² sideways gives a target of 40,
                // which settles near 0.7°.
                targetYaw = -Vector3.Dot(brackenAccel, right) * 4f * strength;
                targetPitch = Vector3.Dot(brackenAccel, ahead) * 3.5f * strength;
            }
            // Fixed small steps keep the spring stable at low frame rates. A 33 ms frame runs 4
            // steps of 8.25 ms. Frames over 80 ms are capped at 8 larger steps.
            int sub = Mathf.Clamp(Mathf.CeilToInt(dt / 0.01f), 1, 8);
            float h = dt / sub;
            for (int i = 0; i < sub; i++)
            {
                // The spring's acceleration is target - 55·angle - 5·velocity. At rest the angle
                // settles at target/55. Natural frequency is √55 ≈ 7.4 rad/s and the damping ratio
                // is about 0.34, so the view overshoots and rings briefly. Velocity is updated
                // before angle in each step.
                wobbleYawVel += (targetYaw - WobbleStiffness * wobbleYaw - WobbleDamping * wobbleYawVel) * h;
                wobblePitchVel += (targetPitch - WobbleStiffness * wobblePitch - WobbleDamping * wobblePitchVel) * h;
                wobbleYaw += wobbleYawVel * h;
                wobblePitch += wobblePitchVel * h;
            }
            // Spring angles are capped at ±1.2 × strength degrees, for example ±12° at strength
            // 10. Noise and bob are added after this cap.
            float limit = strength * 1.2f;
            wobbleYaw = Mathf.Clamp(wobbleYaw, -limit, limit);
            wobblePitch = Mathf.Clamp(wobblePitch, -limit, limit);

            float yaw = wobbleYaw, pitch = wobblePitch;
            if (dragBlend > 0f)
            {
                // Slow wandering, plus a bob that grows with the Bracken's speed.
                float time = Time.time * 0.7f;
                // Perlin noise lies roughly in 0..1, so subtracting 0.5 centres the wander on
                // zero. swaySeed makes each drag wander differently.
                yaw += (Mathf.PerlinNoise(time, swaySeed) - 0.5f) * strength * dragBlend;
                pitch += (Mathf.PerlinNoise(swaySeed + 3.7f, time) - 0.5f) * strength * dragBlend;
                // The bob reaches full size at 4 m/s horizontal Bracken speed. Pitch runs at 7
                // rad/s and yaw at half that.
                float gait = Mathf.Clamp01(brackenSpeed / 4f) * dragBlend;
                pitch += Mathf.Sin(Time.time * 7f) * strength * 0.3f * gait;
                yaw += Mathf.Sin(Time.time * 3.5f) * strength * 0.2f * gait;
            }
            wobble = Quaternion.Euler(pitch, yaw, 0f);
        }

        private static void ResetWobble()
        {
            wobblePitchVel = wobbleYawVel = 0f;
            wobblePitch = wobbleYaw = 0f;
            dragBlend = 0f;
            brackenVelocity = brackenAccel = Vector3.zero;
            wobble = Quaternion.identity;
            haveDragSafePoint = false;
            clearFraction = 1f;
            RestoreDraggedBody();
        }

        private static void MatchAliveCamera()
        {
            matchedAliveCamera = false;
            if (!Plugin.MatchAliveCamera.Value || cam == null
                || player == null || player.gameplayCamera == null)
            {
                return;
            }
            Camera src = player.gameplayCamera;
            HDAdditionalCameraData srcHd = src.GetComponent<HDAdditionalCameraData>();
            HDAdditionalCameraData hd = cam.GetComponent<HDAdditionalCameraData>();
            cameraBackup = new GameObject("LethalDeathCam Camera Backup");
            UnityEngine.Object.DontDestroyOnLoad(cameraBackup);
            backupCam = cameraBackup.AddComponent<Camera>();
            backupCam.enabled = false;
            // The spectator camera's own settings are copied aside before being overwritten.
            backupCam.CopyFrom(cam);
            if (hd != null)
            {
                backupHd = cameraBackup.GetComponent<HDAdditionalCameraData>() ?? cameraBackup.AddComponent<HDAdditionalCameraData>();
                hd.CopyTo(backupHd);
            }
            savedLayer = cam.gameObject.layer;

            // The copy must not change where the spectator camera renders to
            // or what it can see.
            RenderTexture originalTarget = cam.targetTexture;
            int originalMask = cam.cullingMask;
            cam.CopyFrom(src);
            if (srcHd != null && hd != null)
            {
                srcHd.CopyTo(hd);
            }
            cam.targetTexture = originalTarget;
            cam.cullingMask = originalMask;
            cam.gameObject.layer = savedLayer;
            matchedAliveCamera = true;
            Plugin.logger.LogInfo($"Death cam uses your alive camera's settings (far clip {cam.farClipPlane:0}, render settings copied: {srcHd != null && hd != null})");
        }

        private static void RestoreSpectateCameraSettings()
        {
            if (matchedAliveCamera && cam != null && backupCam != null)
            {
                // The target texture is kept across the restore copy as well.
                RenderTexture originalTarget = cam.targetTexture;
                cam.CopyFrom(backupCam);
                cam.targetTexture = originalTarget;
                cam.gameObject.layer = savedLayer;
                HDAdditionalCameraData hd = cam.GetComponent<HDAdditionalCameraData>();
                if (backupHd != null && hd != null)
                {
                    backupHd.CopyTo(hd);
                }
            }
            if (cameraBackup != null)
            {
                UnityEngine.Object.Destroy(cameraBackup);
            }
            cameraBackup = null;
            backupCam = null;
            backupHd = null;
            matchedAliveCamera = false;
        }
        internal static bool BlocksSightOf(PlayerControllerB p)
        {
            // True only for the local player while the death cam runs and that player is dead.
            return state == State.Active && p != null && p == player && p.isPlayerDead;
        }

        // ------------------------------------------------------------------ //
        //  Main loop.
        // ------------------------------------------------------------------ //

        private static bool ShipIsLeaving =>
            StartOfRound.Instance != null && StartOfRound.Instance.shipIsLeaving;

        internal static void Tick()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null)
            {
                wasDead = false;
                haveAliveView = false;
                if (state != State.Idle)
                {
                    // Player gone: reset death tracking so the next session starts clean.
                    Stop("left the game");
                }
                UpdateFadeIn();
                return;
            }
            bool dead = local.isPlayerDead;
            if (dead)
            {
                deadSinceAlive = true;
            }

            // While alive, remember where you look from and what's grabbing you.
            if (!dead && local.gameplayCamera != null)
            {
                // Captured on every living frame, so the death pose is the last frame before
                // death. OnKillPlayer may refresh it even closer to the kill.
                deathEyePosition = local.gameplayCamera.transform.position;
                deathLookRotation = local.gameplayCamera.transform.rotation;
                aliveInside = local.isInsideFactory;
                ClearStaleSpectateTarget(local);
                haveAliveView = true;
                lastAnimationEnemy = local.inAnimationWithEnemy;
            }

            // Starts only on the alive-to-dead edge and only with a captured living view. A player
            // already dead on joining, or one killed as the ship leaves, gets no death cam.
            if (dead && !wasDead && state == State.Idle && Plugin.Enabled.Value && haveAliveView && !ShipIsLeaving)
            {
                StartDeathCam(local);
            }
            wasDead = dead;
            UpdateFadeIn();

            if (state == State.Idle)
            {
                return;
            }

            try
            {
                // Revived, or the mod was switched off: hand back to the game.
                if (!Plugin.Enabled.Value || player == null || !player.isPlayerDead)
                {
                    Stop("disabled or revived");
                    return;
                }
                // FollowBody gives up 0.75 s after start if no body or head has been found.
                if ((Time.time - startTime) > WaitLimit && mode == DeathViewMode.FollowBody && targetKind == TargetKind.None)
                {
                    Stop("nothing to follow (this death leaves no body)");
                    return;
                }
                // Called every frame after the duration, but EndSmoothly does nothing once an
                // ending is running.
                if ((Time.time - startTime) > Plugin.Duration.Value)
                {
                    EndSmoothly("time is up");
                }

                // Fade out when the time is up.
                if (UpdateEnding())
                {
                    return;
                }

                // The game switched to another camera. Keeping our pose would fight it, so the run
                // stops.
                if (StartOfRound.Instance == null || StartOfRound.Instance.activeCamera != cam)
                {
                    Stop("another camera took over the screen");
                    return;
                }

                if (mode == DeathViewMode.FollowBody && !CheckTarget())
                {
                    return;
                }

                UpdateSettling();
                UpdateMouseLook();
                UpdatePose(Time.deltaTime);
                ApplyPose();
                UpdateLight();
                LogNearbyLights();
                UpdateOwnBody();

                if (Time.time >= nextHudScan)
                {
                    HideHud();
                }
            }
            catch (Exception e)
            {
                Plugin.logger.LogError($"Death cam error, falling back to spectating: {e}");
                Stop("error");
            }
        }

        internal static void OnLocalPlayerKilled(PlayerControllerB p)
        {
            try
            {
                if (state != State.Idle || !Plugin.Enabled.Value || !haveAliveView
                    || p == null || !p.isPlayerDead || ShipIsLeaving)
                {
                    return;
                }
                if (GameNetworkManager.Instance == null
                    || p != GameNetworkManager.Instance.localPlayerController)
                {
                    return;
                }
                StartDeathCam(p);
                // Marks the edge as seen, so Tick doesn't start a second run on the same death.
                wasDead = true;
            }
            catch (Exception e)
            {
                Plugin.logger.LogError($"Death cam error, falling back to spectating: {e}");
                Stop("error");
            }
        }

        private static void StartDeathCam(PlayerControllerB local)
        {
            player = local;
            startTime = Time.time;
            mode = Plugin.ViewMode.Value;
            loggedLookInput = false;
            loggedLookBlock = null;
            // Whatever is in a kill animation with you now, else the one seen on
            // your last living frame.
            killer = local.inAnimationWithEnemy != null ? local.inAnimationWithEnemy : lastAnimationEnemy;
            if (killer != null)
            {
                Plugin.logger.LogInfo($"Killed during an animation with: {EnemyName(killer)}");
            }
            frameEnemy = PickKiller(local);
            // Either source marking a Bracken turns off mouse look for the whole death.
            brackenDeath = frameEnemy is FlowermanAI || killer is FlowermanAI;
            Plugin.logger.LogInfo(mode == DeathViewMode.Keep
                ? "Local player died: keeping the first-person view."
                : "Local player died, looking for something to follow...");
            Begin();
            // Attaches on the same frame as the death, so the first rendered frame is already on
            // the body.
            if (state == State.Active && mode == DeathViewMode.FollowBody)
            {
                CheckTarget();
            }
        }

        // Re-pick the target if it's lost or a better one shows up.

        private static bool CheckTarget()
        {
            bool lost = TargetLost();

            // Nothing changes between retargeting windows.
            if (!lost && targetKind != TargetKind.None && Time.time < nextRetarget)
            {
                return true;
            }
            nextRetarget = Time.time + 0.2f;

            if (TryFindTarget(out TargetKind kind, out Transform t, out DeadBodyInfo body))
            {
                // Switching only when kind or bone changes avoids resetting mouse look, blend and
                // hiding every 0.2 s.
                if (kind != targetKind || t != rotationSource)
                {
                    SwitchTarget(kind, t, body);
                }
            }
            else if (lost)
            {
                // The body (or whatever was followed) is really gone: leave too.
                Stop("the body is gone");
                return false;
            }
            UpdateCarryingBracken();
            return true;
        }

        private static bool TargetLost()
        {
            return (targetKind == TargetKind.Body || targetKind == TargetKind.DetachedHead) &&
                (rotationSource == null || targetBody == null || targetBody.deactivated);
        }

        private static bool TryFindTarget(out TargetKind kind, out Transform t, out DeadBodyInfo body)
        {
            kind = TargetKind.None;
            t = null;

            body = GetBody(player);
            if (body == null)
            {
                return false;
            }
            if (TryFindDetachedHead(body, out t))
            {
                kind = TargetKind.DetachedHead;
                return true;
            }
            // Already on this body: keep the same bone.
            Transform head = targetKind == TargetKind.Body && targetBody == body && rotationSource != null
                ? rotationSource : FindHead(body);
            if (head == null)
            {
                return false;
            }
            kind = TargetKind.Body;
            t = head;
            return true;
        }

        private static void Begin()
        {
            cam = StartOfRound.Instance != null ? StartOfRound.Instance.spectateCamera : null;
            if (cam == null)
            {
                Stop("no spectator camera found");
                return;
            }
            // Take over the screen the way the game does when spectating.
            if (StartOfRound.Instance.activeCamera != cam)
            {
                StartOfRound.Instance.SwitchCamera(cam);
            }
            savedLocalPosition = cam.transform.localPosition;
            savedLocalRotation = cam.transform.localRotation;
            savedFov = cam.fieldOfView;
            savedNearClip = cam.nearClipPlane;
            MatchAliveCamera();
            // CopyFrom also moves the camera to your alive camera's pose: that is our write, not
            // the game's.
            ourParent = cam.transform.parent;
            ourLocalPosition = cam.transform.localPosition;
            ourLocalRotation = cam.transform.localRotation;
            // The configured field of view, or the one of your gameplay camera.
            cam.fieldOfView = Plugin.FieldOfView.Value > 1f ? Plugin.FieldOfView.Value
                : player.gameplayCamera.fieldOfView;
            cam.nearClipPlane = Plugin.NearClip.Value;
            // First pose: exactly where you were looking on your last living frame.
            poseRotation = deathLookRotation;
            posePosition = deathEyePosition;
            if (mode == DeathViewMode.Keep)
            {
                Plugin.logger.LogInfo($"Death cam holding your view for {Plugin.Duration.Value:0.#}s");
            }
            // Subscribed once per run. Stop unsubscribes, so the render callback never stacks.
            if (!subscribed)
            {
                RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
                subscribed = true;
            }
            state = State.Active;
            loggedRender = false;
            nextRetarget = Time.time;
            ApplyPose();
            CreateLight();
            StartGhostAudio();
            HideHud();
        }

        private static void SwitchTarget(TargetKind kind, Transform t, DeadBodyInfo body)
        {
            // Old hiding is undone while targetBody still points at the old body. The blend also
            // starts from the old pose before the new bone changes it.
            RestoreHiddenModels();
            ResetOwnBody();
            StartPositionBlend();
            lookYaw = lookPitch = 0f;
            // Fresh ragdolls are still twitching from the death: no mouse look
            // until the body holds still for a moment.
            settling = kind == TargetKind.Body && !brackenDeath;
            calmSince = -1f;
            targetStartTime = Time.time;
            targetKind = kind;
            targetBody = body;
            rotationSource = t;
            // Clears the Bracken link. If it is still dragging, the next CheckTarget detects it
            // again, with a new jolt and new hiding.
            ResetBracken();
            switch (kind)
            {
                case TargetKind.Body:
                    AttachBody(t);
                    break;
                case TargetKind.DetachedHead:
                    AttachDetachedHead(t);
                    break;
            }
        }

        private static void Stop(string reason = null)
        {
            // Only an active run with a reason is logged.
            if (reason != null && state != State.Idle)
            {
                Plugin.logger.LogInfo($"Death cam ended: {reason}" +
                    ((targetKind == TargetKind.Body && Plugin.MouseLook.Value)
                        ? (loggedLookInput
                            ? $" (view was turned {lookYaw:0}° sideways, {-lookPitch:0}° up)"
                            : " (no mouse input was received)") : ""));
            }
            // Ends any fade-out first, so the black fades back in instead of sticking.
            FinishEnding();
            DestroyLight();
            StopGhostAudio();
            // Stop also runs while idle, when Begin finds no spectator camera. HUD and camera
            // transform are restored only for a run that actually took over.
            if (state == State.Active)
            {
                RestoreHud();
            }
            RestoreHiddenModels();
            ResetOwnBody();
            RestoreSpectateCameraSettings();
            // Put the spectator camera back as it was.
            if (state == State.Active && cam != null)
            {
                cam.transform.localPosition = savedLocalPosition;
                cam.transform.localRotation = savedLocalRotation;
                cam.fieldOfView = savedFov;
                cam.nearClipPlane = savedNearClip;
            }
            if (subscribed)
            {
                RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
                subscribed = false;
            }
            state = State.Idle;
            player = null;
            targetKind = TargetKind.None;
            rotationSource = null;
            positionAnchor = null;
            targetBody = null;
            ResetBracken();
            killer = null;
            frameEnemy = null;
            brackenDeath = false;
            settling = false;
            cam = null;
        }

        // ------------------------------------------------------------------ //
        //  Detached-head handling and endings.
        // ------------------------------------------------------------------ //

        private static readonly FieldInfo f_detachedHead =
            Lookup(typeof(DeadBodyInfo), "detachedHead");
        private static readonly FieldInfo f_detachedHeadObject =
            Lookup(typeof(DeadBodyInfo), "detachedHeadObject");

        // A leg piece, or any piece of a body cut in half, is not a detached head.
        internal static bool IsRealDetachedHead(Transform detached, DeadBodyInfo body)
        {
            // Name checks only: a "leg" piece, or a body named "sliced" or "half", rules the piece
            // out.
            bool leg = detached.name.IndexOf("leg", StringComparison.OrdinalIgnoreCase) >= 0;
            bool cut = body.name.IndexOf("sliced", StringComparison.OrdinalIgnoreCase) >= 0
                    || body.name.IndexOf("half", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!(leg || cut))
            {
                return true;
            }
            if (loggedIgnoredPartFor != body)
            {
                loggedIgnoredPartFor = body;
                Plugin.logger.LogInfo($"Body was cut in half: ignoring the separate piece '{detached.name}', following the top half instead");
            }
            return false;
        }

        private static bool TryFindDetachedHead(DeadBodyInfo body, out Transform head)
        {
            head = null;
            // When the field is missing, GetBool gives false and the detached-head view is
            // skipped.
            if (!Plugin.DetachedHeadView.Value || !GetBool(f_detachedHead, body))
            {
                return false;
            }
            Transform dh = GetField(f_detachedHeadObject, body) as Transform;
            // An inactive head object is not followed, so the body is used instead.
            if (dh == null || !dh.gameObject.activeInHierarchy || !IsRealDetachedHead(dh, body))
            {
                return false;
            }
            head = dh;
            return true;
        }

        private static void AttachDetachedHead(Transform head)
        {
            positionAnchor = head;
            positionOffset = Vector3.zero;
            // Inherit the head's own orientation.
            rotationOffset = Quaternion.Inverse(head.rotation) * poseRotation;
            HideRenderers(head);
            Plugin.logger.LogInfo($"Death cam: following your detached head '{head.name}'");
        }

        // ------------------------------------------------------------------ //

        // Fade to black when the time is over, then stop.
        private static void EndSmoothly(string reason)
        {
            if (endingReason != null)
            {
                return;
            }
            if (Plugin.EndFade.Value <= 0f)
            {
                Stop(reason);
                return;
            }
            endingReason = reason;
            endingStart = Time.time;
        }

        // Runs the fade to black; returns true once it has finished and the
        // death cam has stopped.
        private static bool UpdateEnding()
        {
            if (endingReason == null)
            {
                return false;
            }
            // Progress runs from 0 to 1 over EndFade seconds. A non-positive EndFade counts as
            // already finished.
            float fade = Plugin.EndFade.Value > 0f
                ? (Time.time - endingStart) / Plugin.EndFade.Value : 1f;
            SetFade(Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fade)));
            if (fade < 1f)
            {
                return false;
            }
            Stop(endingReason);
            return true;
        }

        private static void UpdateFadeIn()
        {
            // Nothing is drawn, or an ending fade owns the alpha.
            if (fadeAlpha <= 0f || endingReason != null)
            {
                return;
            }
            // While fadeInStart is still -99, intro is far above 1, so alpha stays 0.
            float intro = (Time.time - fadeInStart) / FadeInTime;
            SetFade(1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(intro)));
        }

        // ------------------------------------------------------------------ //
        //  End of round: stop the death cam and clear any fade.
        // ------------------------------------------------------------------ //

        internal static void OnEndOfRound()
        {
            try
            {
                if (state == State.Idle) { return; }
                // Cleared first so Stop sees no ending in progress. SetFade(0) then removes the
                // black at once instead of letting it fade in.
                endingReason = null;
                Stop("the round is over (Performance Report)");
                SetFade(0f);
            }
            catch (Exception e)
            {
                Plugin.logger.LogError($"Death cam error at the end of the round: {e}");
            }
        }

        // Ends a running fade-out; the black screen then fades back in from
        // its current level.
        private static void FinishEnding()
        {
            endingReason = null;
            if (fadeAlpha > 0f)
            {
                // Back-dates the fade-in so it starts near the current darkness. At alpha 0.6,
                // fadeInStart = now - 0.14 s and the rest takes about 0.21 s. SmoothStep is not
                // linear, so it resumes at about 0.65.
                fadeInStart = Time.time - FadeInTime * (1f - fadeAlpha);
            }
        }

        // Screen overlay: a full-screen black UI image above everything.
        private static void SetFade(float alpha)
        {
            fadeAlpha = alpha;
            if (fadeObject == null)
            {
                // No overlay object is created just to show nothing.
                if (alpha <= 0f) { return; }
                fadeObject = new GameObject("LethalDeathCam Fade");
                UnityEngine.Object.DontDestroyOnLoad(fadeObject);
                Canvas canvas = fadeObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // 32767 is the highest canvas sorting order, so the black covers every other
                // overlay canvas.
                canvas.sortingOrder = short.MaxValue;
                GameObject image = new GameObject("Black");
                image.transform.SetParent(fadeObject.transform, false);
                fadeImage = image.AddComponent<Image>();
                // Not a raycast target, so clicks pass through to menus under the black.
                fadeImage.raycastTarget = false;
                RectTransform rt = fadeImage.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            fadeImage.color = new Color(0f, 0f, 0f, alpha);
            fadeObject.SetActive(alpha > 0f);
        }

        // ------------------------------------------------------------------ //
        //  Reflection helpers.
        // ------------------------------------------------------------------ //

        private static FieldInfo Lookup(Type type, string name)
        {
            FieldInfo f = AccessTools.Field(type, name);
            if (f == null)
            {
                Plugin.logger.LogWarning($"Field {type.Name}.{name} not found; that death view is disabled.");
            }
            return f;
        }

        private static object GetField(FieldInfo f, object owner)
        {
            return f != null && owner != null ? f.GetValue(owner) : null;
        }

        private static bool GetBool(FieldInfo f, object owner)
        {
            return GetField(f, owner) is bool b && b;
        }

        // ------------------------------------------------------------------ //
        //  Ghost audio: the game's muffled mixer snapshot while the death cam runs.
        // ------------------------------------------------------------------ //

        private const int NormalSnapshot = 0;
        private const int GhostSnapshot = 1;
        private static bool ghostAudioOn;

        private static void StartGhostAudio()
        {
            ghostAudioOn = false;
            if (!Plugin.GhostAudio.Value || SoundManager.Instance == null)
            {
                return;
            }
            SoundManager.Instance.SetDiageticMixerSnapshot(GhostSnapshot, Plugin.GhostAudioFade.Value);
            ghostAudioOn = true;
        }

        // While ghost audio is on, the game may not switch back to the normal snapshot.
        internal static bool AllowMixerSnapshot(int snapshotID)
        {
            // Blocks only snapshot 0 while ghost audio runs. Every other snapshot passes.
            return !ghostAudioOn || snapshotID != NormalSnapshot;
        }

        private static void StopGhostAudio()
        {
            if (!ghostAudioOn)
            {
                return;
            }
            ghostAudioOn = false;
            if (SoundManager.Instance != null
                && SoundManager.Instance.currentMixerSnapshotID == GhostSnapshot)
            {
                SoundManager.Instance.SetDiageticMixerSnapshot(
                    NormalSnapshot, Plugin.GhostAudioFade.Value);
            }
        }

        private static readonly List<Renderer> hiddenRenderers = new List<Renderer>();

        private static void HideRenderers(Transform root, bool includeSkinned = true)
        {
            if (!Plugin.HideOwnHead.Value)
            {
                return;
            }
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.forceRenderingOff)
                {
                    continue;
                }
                if (!includeSkinned && r is SkinnedMeshRenderer)
                {
                    continue;
                }
                r.forceRenderingOff = true;
                hiddenRenderers.Add(r);
            }
        }

        private static void RestoreHiddenModels()
        {
            foreach (Renderer r in hiddenRenderers)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            hiddenRenderers.Clear();
        }

        // ------------------------------------------------------------------ //
        //  HUD hiding, re-checked a few times per second.
        // ------------------------------------------------------------------ //

        private static float nextHudScan;
        private static readonly Dictionary<CanvasRenderer, float> hiddenHud
            = new Dictionary<CanvasRenderer, float>();

        private static void HideHud()
        {
            // The next scan is scheduled even when hiding is off, so Tick doesn't call this every
            // frame.
            nextHudScan = Time.time + 0.25f;
            if (!Plugin.HideHud.Value || HUDManager.Instance == null)
            {
                return;
            }
            var hudObject = Traverse.Create(HUDManager.Instance).Field("HUDContainer").GetValue() as GameObject;

            // Hide the root canvases of the HUD and the spectate UI, except the
            // escape menu panels and the spectate screen image.
            var roots = new HashSet<Transform>();
            AddRootCanvas(roots, hudObject);
            AddRootCanvas(roots, HudObject("spectatingPlayerText"));
            AddRootCanvas(roots, HudObject("SpectateBoxesContainer"));
            AddRootCanvas(roots, HudObject("spectatorTipText"));
            var exceptions = EscapeMenuPanels(hudObject != null ? hudObject.transform : null);
            foreach (Transform root in roots)
            {
                foreach (CanvasRenderer cr in root.GetComponentsInChildren<CanvasRenderer>(true))
                {
                    // The alpha from the first hide is kept. Later rescans every 0.25 s skip known
                    // renderers, so the 0 never overwrites the real value. New HUD elements are
                    // caught on the next scan.
                    if (cr == null || hiddenHud.ContainsKey(cr) || IsScreenImage(cr)
                        || IsInAny(cr.transform, exceptions))
                    {
                        continue; // already hidden, or kept on screen
                    }
                    hiddenHud[cr] = cr.GetAlpha();
                    cr.SetAlpha(0f);
                }
            }
        }

        private static void RestoreHud()
        {
            foreach (KeyValuePair<CanvasRenderer, float> kv in hiddenHud)
            {
                if (kv.Key != null) { kv.Key.SetAlpha(kv.Value); }
            }
            hiddenHud.Clear();
        }

        // The quick menu's panels (escape menu and the like) stay visible; any
        // panel that contains the HUD itself is skipped.
        private static List<Transform> EscapeMenuPanels(Transform hud)
        {
            var panels = new List<Transform>();
            QuickMenuManager q = player != null && player.quickMenuManager != null
                ? player.quickMenuManager : UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            if (q == null)
            {
                return panels;
            }
            foreach (FieldInfo f in typeof(QuickMenuManager).GetFields(
                         BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value = f.GetValue(q);
                Transform t = value is GameObject go ? (go != null ? go.transform : null)
                    : value is Component c ? (c != null ? c.transform : null) : null;
                // A field whose object contains the HUD container would exempt the whole HUD, so
                // it is skipped. So is anything not under a canvas.
                if (t == null || t.GetComponentInParent<Canvas>(true) == null
                    || (hud != null && hud.IsChildOf(t)))
                {
                    continue; // missing, or holds your HUD itself
                }
                panels.Add(t);
            }
            return panels;
        }

        private static bool IsInAny(Transform t, List<Transform> parents)
        {
            foreach (Transform p in parents)
            {
                if (t.IsChildOf(p))
                {
                    return true;
                }
            }
            return false;
        }

        // The HUD fields are Components or GameObjects depending on the field.
        private static GameObject HudObject(string field)
        {
            object value = Traverse.Create(HUDManager.Instance).Field(field).GetValue();
            return value is GameObject go ? go
                : value is Component c && c != null ? c.gameObject : null;
        }

        // The game's spectate UI update shows the HUD again: hide it right after.
        internal static void AfterSpectateUIUpdate()
        {
            if (state == State.Active)
            {
                HideHud();
            }
        }

        private static void AddRootCanvas(HashSet<Transform> roots, GameObject go)
        {
            if (go == null)
            {
                return;
            }
            var c = go.GetComponentInParent<Canvas>();
            if (c != null)
            {
                roots.Add(c.rootCanvas.transform);
            }
        }

        // A RawImage showing a render texture (a camera screen) stays visible.
        private static bool IsScreenImage(CanvasRenderer cr)
        {
            // RawImage is looked up by type name and its texture read by reflection. Only an image
            // currently showing a RenderTexture stays visible.
            Component raw = cr.GetComponent("RawImage");
            return raw != null
                && raw.GetType().GetProperty("texture")?.GetValue(raw) is RenderTexture;
        }

        // Called when you are about to be killed: remembers your view and finds
        // the enemy type on the call stack, then the nearest enemy of that type.
        internal static void OnKillPlayer(PlayerControllerB p)
        {
            try
            {
                if (GameNetworkManager.Instance == null
                    || p != GameNetworkManager.Instance.localPlayerController || p.isPlayerDead)
                {
                    return; // someone else, or already dead
                }
                if (p.gameplayCamera != null)
                {
                    deathEyePosition = p.gameplayCamera.transform.position;
                    deathLookRotation = p.gameplayCamera.transform.rotation;
                    haveAliveView = true;
                }
                // The innermost EnemyAI subclass on the call stack.
                Type enemyType = null;
                // StackTrace(1) skips this method's own frame. For each frame, the declaring type
                // and then each enclosing type is tested, so code in a type nested inside an enemy
                // class counts as that enemy. The frame nearest this call that matches wins.
                foreach (System.Diagnostics.StackFrame frame in new System.Diagnostics.StackTrace(1, false).GetFrames()
                    ?? Array.Empty<System.Diagnostics.StackFrame>())
                {
                    for (Type t = frame.GetMethod()?.DeclaringType; t != null; t = t.DeclaringType)
                    {
                        if (typeof(EnemyAI).IsAssignableFrom(t))
                        {
                            enemyType = t;
                            break;
                        }
                    }
                    if (enemyType != null)
                    {
                        break;
                    }
                }
                killCallEnemy = null;
                killCallTime = Time.time;
                if (enemyType == null)
                {
                    return;
                }
                // Only enemies of the found type within 30 m count, and the nearest one wins.
                float best = 30f;
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(enemyType))
                {
                    if (!(o is EnemyAI enemy) || enemy == null)
                    {
                        continue;
                    }
                    float d = Vector3.Distance(enemy.transform.position, p.transform.position);
                    if (d < best)
                    {
                        best = d;
                        killCallEnemy = enemy;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.logger.LogWarning($"Couldn't tell which enemy killed you: {e.Message}");
            }
        }

        private static EnemyAI PickKiller(PlayerControllerB p)
        {
            // The enemy found at the KillPlayer call is trusted only for 1 s. An older one falls
            // back to the kill-animation enemy.
            if (killCallEnemy != null && (Time.time - killCallTime) < 1f)
            {
                Plugin.logger.LogInfo($"Killed by: {EnemyName(killCallEnemy)}");
                return killCallEnemy;
            }
            // Otherwise the enemy you were in a kill animation with.
            if (killer != null)
            {
                Plugin.logger.LogInfo($"Killed by: {EnemyName(killer)} (kill animation)");
                return killer;
            }
            Plugin.logger.LogInfo("No enemy killed you (or it couldn't be identified)");
            return null;
        }

        private static string EnemyName(EnemyAI e)
        {
            return e.enemyType != null && !string.IsNullOrEmpty(e.enemyType.enemyName)
                ? e.enemyType.enemyName : e.name;
        }

        // ------------------------------------------------------------------ //
        //  Death light.
        // ------------------------------------------------------------------ //

        private static void CreateLight()
        {
            DestroyLight();
            loggedNearbyLights = false;
            // Inside is judged by your last living frame, or by the game's current flag if that
            // says inside.
            diedInside = player != null && (aliveInside || player.isInsideFactory);
            if (player == null || player.nightVision == null || cam == null)
            {
                return;
            }
            // The Light must be on the copied root object. Without one, the copy is destroyed and
            // no death light is used.
            deathLight = UnityEngine.Object.Instantiate(player.nightVision.gameObject);
            deathLight.name = "LethalDeathCam Light";
            lightPosition = LightTargetPosition();
            deathLight.transform.position = lightPosition;
            deathLightComp = deathLight.GetComponent<Light>();
            if (deathLightComp == null)
            {
                DestroyLight();
                return;
            }
            sourceLight = player.nightVision;
            baseIntensity = deathLightComp.intensity;
            baseRange = deathLightComp.range;
            baseColor = deathLightComp.color;
            Plugin.logger.LogInfo($"Death cam light: copied the game's light (intensity {baseIntensity:0.###}, range {baseRange:0.##}, " +
                $"colour {baseColor}, was on: {sourceLight.enabled && sourceLight.gameObject.activeInHierarchy}, died inside: {diedInside})");
            UpdateLight();
        }

        // ------------------------------------------------------------------ //

        private static void UpdateLight()
        {
            if (deathLightComp == null)
            {
                return;
            }
            // Inside/outside is judged by your last living moment.
            bool show = Plugin.DeathLight.Value switch
            {
                DeathLightMode.Inside => diedInside,
                DeathLightMode.Always => true,
                _ => false,
            };
            if (deathLight.activeSelf != show)
            {
                deathLight.SetActive(show);
            }
            if (!show)
            {
                return;
            }
            // Follow the game's own light while it's on.
            if (sourceLight != null && sourceLight.isActiveAndEnabled && sourceLight.intensity > 0f)
            {
                baseIntensity = sourceLight.intensity;
                baseRange = sourceLight.range;
                baseColor = sourceLight.color;
            }
            // Glide toward the spot above the floor under the camera.
            lightPosition = Vector3.Lerp(lightPosition, LightTargetPosition(), 1f - Mathf.Exp(-8f * Time.deltaTime));
            deathLight.transform.position = lightPosition;
            deathLightComp.enabled = true;
            deathLightComp.intensity = baseIntensity * Plugin.LightBrightness.Value;
            deathLightComp.range = baseRange * Plugin.LightRange.Value;
            deathLightComp.color = Plugin.LightNeutralColor.Value ? Color.white : baseColor;
        }

        // Where the copied light should sit: at a fixed height above the floor
        // under the camera (never below the camera), kept under any ceiling.
        private static Vector3 LightTargetPosition()
        {
            Vector3 anchor = cam.transform.position;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                                                     : Physics.DefaultRaycastLayers;
            float floorY = Physics.Raycast(anchor, Vector3.down, out RaycastHit floor, 3f, mask, QueryTriggerInteraction.Ignore)
                ? floor.point.y : anchor.y - LimbBlockDistance;
            var target = new Vector3(anchor.x, Mathf.Max(floorY + LightHeight, anchor.y), anchor.z);
            // Don't rise into a ceiling.
            float lift = target.y - anchor.y;
            if (lift > 0.01f && Physics.Raycast(anchor, Vector3.up, out RaycastHit roof, lift + 0.15f, mask, QueryTriggerInteraction.Ignore))
            {
                target.y = Mathf.Max(anchor.y, roof.point.y - 0.15f);
            }
            return target;
        }

        // Runs after the game updates a player's night vision: other players'
        // night vision lights are switched off while the death cam is active
        // or while you are alive.
        internal static void AfterNightVisionUpdate(PlayerControllerB p)
        {
            if (p == null || p.nightVision == null || !p.nightVision.enabled)
            {
                return;
            }
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || p == local)
            {
                return;
            }
            // Other players' night vision is switched off while the death cam runs or while you
            // are alive. It stays on only while you spectate normally.
            if (state == State.Active || !local.isPlayerDead)
            {
                p.nightVision.enabled = false;
            }
        }

        // ------------------------------------------------------------------ //

        // You can be alive while the game still thinks you're spectating another
        // player (e.g. after a revive): clear that pointer.
        private static void ClearStaleSpectateTarget(PlayerControllerB local)
        {
            if (local.spectatedPlayerScript != null)
            {
                Plugin.logger.LogInfo($"You're alive but still marked as spectating {local.spectatedPlayerScript.playerUsername} (e.g. after a revive): cleared");
                local.spectatedPlayerScript = null;
            }
            // Old-body radar lights are searched only once per revival, on the first living frame
            // after a death.
            if (deadSinceAlive)
            {
                SwitchOffOldBodyRadarLights(local);
            }
            deadSinceAlive = false;
        }

        // The body you rose from may still glow with the game's radar light.
        private static void SwitchOffOldBodyRadarLights(PlayerControllerB local)
        {
            foreach (DeadBodyInfo body in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>())
            {
                if (body == null || body.playerScript != local || body.nightVisionRadar == null
                    || !body.nightVisionRadar.enabled)
                {
                    continue;
                }
                body.nightVisionRadar.enabled = false;
                Plugin.logger.LogInfo("You're alive again: switched off the radar light left on your old body");
            }
        }

        // Logs the lights around the death view once, a moment after it starts.
        private static void LogNearbyLights()
        {
            if (loggedNearbyLights || cam == null || (Time.time - startTime) < 1.5f)
            {
                return;
            }
            loggedNearbyLights = true;
            LogLightsAround(cam, "Death cam");
        }

        // Logs every light near whichever camera is active right now.
        internal static void LogLightsNow()
        {
            Camera view = StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null
                ? StartOfRound.Instance.activeCamera : Camera.main;
            if (view == null)
            {
                Plugin.logger.LogInfo("Log nearby lights: no camera found");
                return;
            }
            LogLightsAround(view, $"Lights around your view ('{view.name}')");
        }

        private static void LogLightsAround(Camera view, string title)
        {
            Vector3 origin = view.transform.position;
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            var sb = new System.Text.StringBuilder(title + ": lights near the camera:");
            int count = 0;
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (l == null || !l.isActiveAndEnabled || l.intensity <= 0f)
                {
                    continue;
                }
                if (l.type == LightType.Directional)
                {
                    // Sun and moon: everywhere, and always far away.
                    sb.Append($"\n  [sun/moon] {Path(l.transform)} colour {l.color} intensity {l.intensity:0.##}");
                    count++;
                    continue;
                }
                float d = Vector3.Distance(l.transform.position, origin);
                // Lights count up to their range plus 1 m, with range taken as at least 1 m. A
                // light of range 3 is listed up to 4 m away.
                if (d > Mathf.Max(l.range, 1f) + 1f)
                {
                    continue;
                }
                sb.Append($"\n  {Path(l.transform)} ({l.type}) {d:0.0}m away, range {l.range:0.#}, colour {l.color}, intensity {l.intensity:0.##}"
                    + (l == deathLightComp ? "  <- death cam light" : "")
                    + Owner(l, local));
                count++;
            }
            if (deathLight != null && deathLight.transform.childCount > 0)
            {
                sb.Append($"\n  (the death cam light copy has {deathLight.transform.childCount} child object(s))");
            }
            Plugin.logger.LogInfo(count == 0 ? title + ": no lights near the camera" : sb.ToString());
        }

        // What a light belongs to, if anything recognisable.
        private static string Owner(Light l, PlayerControllerB local)
        {
            PlayerControllerB p = l.GetComponentInParent<PlayerControllerB>();
            if (p != null && l == p.nightVision)
            {
                return $"  <- night vision of {p.playerUsername}" + (p == local ? " (you)" : "") + (p.isPlayerDead ? ", dead" : "");
            }
            GrabbableObject g = l.GetComponentInParent<GrabbableObject>();
            if (g != null)
            {
                return $"  <- item '{(g.itemProperties != null ? g.itemProperties.itemName : g.name)}'"
                    + (g.playerHeldBy != null ? ", held by " + g.playerHeldBy.playerUsername : "");
            }
            DeadBodyInfo body = l.GetComponentInParent<DeadBodyInfo>();
            if (body != null)
            {
                return l == body.nightVisionRadar
                    ? $"  <- ship radar light on {(body.playerScript != null ? body.playerScript.playerUsername : "a")}'s dead body (the game's green body glow)"
                    : "  <- on a dead body";
            }
            return p != null ? $"  <- on player {p.playerUsername}" : "";
        }

        private static string Path(Transform t)
        {
            string s = t.name;
            // At most three parents, so logged paths stay short.
            for (int i = 0; i < 3 && t.parent != null; i++)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }

        private static void DestroyLight()
        {
            if (deathLight != null)
            {
                UnityEngine.Object.Destroy(deathLight);
            }
            deathLight = null;
            deathLightComp = null;
            sourceLight = null;
        }

        // ------------------------------------------------------------------ //
        //  Mouse look.
        // ------------------------------------------------------------------ //

        private static bool MouseLookAllowed =>
            Plugin.MouseLook.Value && !brackenDeath && !settling && targetKind == TargetKind.Body;

        // The game's own Look action, read directly from the input system.
        private static Vector2 ReadLook()
        {
            if (lookAction == null && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
            {
                lookAction = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Look", false);
            }
            Vector2 vec = lookAction != null ? lookAction.ReadValue<Vector2>() : Vector2.zero;
            // Fall back on the raw mouse if the action gives nothing.
            if (vec == Vector2.zero && UnityEngine.InputSystem.Mouse.current != null)
            {
                vec = UnityEngine.InputSystem.Mouse.current.delta.ReadValue();
            }
            return vec;
        }

        private static void LogLookBlock(string reason)
        {
            if (loggedLookBlock == reason)
            {
                return;
            }
            loggedLookBlock = reason;
            Plugin.logger.LogInfo($"Mouse look paused: {reason}");
        }

        private static void UpdateMouseLook()
        {
            if (!MouseLookAllowed)
            {
                return;
            }
            if (player != null && player.isTypingChat)
            {
                LogLookBlock("typing in chat");
                return;
            }
            if (player != null && player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
            {
                LogLookBlock("menu open");
                return;
            }
            loggedLookBlock = null;
            Vector2 vec = ReadLook();
            if (!loggedLookInput && vec != Vector2.zero)
            {
                loggedLookInput = true;
                Plugin.logger.LogInfo($"Mouse look: receiving input ({(lookAction != null ? "game Look action" : "mouse")}), first movement {vec}");
            }
            // 0.08° per input unit at sensitivity 1, so a 50-unit movement turns 4°.
            Vector2 delta = vec * (0.08f * Plugin.MouseSensitivity.Value);
            float limit = Plugin.MaxLookAngle.Value;
            lookYaw = Mathf.Clamp(lookYaw + delta.x, -limit, limit);
            float pitch = Plugin.InvertMouseY.Value ? delta.y : -delta.y; // mouse up looks up
            // Pitch is capped at 85° even when MaxLookAngle is larger.
            lookPitch = Mathf.Clamp(lookPitch + pitch, -Mathf.Min(limit, 85f), Mathf.Min(limit, 85f));
        }

        // Mouse look starts once the ragdoll is calm (average part speed below
        // 0.35 m/s for 0.4 s, at least 0.6 s in) or after 4 s at the latest.
        private static void UpdateSettling()
        {
            if (!settling || targetBody == null)
            {
                return;
            }
            // A drag holds the calm clock at zero, so settling can only end by the 4 s timeout.
            if (carryingBracken != null)
            {
                calmSince = -1f;
                return;
            }
            Rigidbody[] parts = targetBody.bodyParts == null ? Array.Empty<Rigidbody>()
                : targetBody.bodyParts.Where(r => r != null && !r.isKinematic).ToArray();
            // A body with no non-kinematic parts has speed 0 and counts as calm.
            float speed = parts.Length == 0 ? 0f
                : parts.Average(r => r.velocity.magnitude);
            if (speed < 0.35f)
            {
                if (calmSince < 0f)
                {
                    calmSince = Time.time;
                }
            }
            else
            {
                calmSince = -1f;
            }
            float elapsed = Time.time - targetStartTime;
            // Calm from the start unlocks at 0.6 s. Calm beginning at 1.0 s unlocks at 1.4 s. Any
            // movement resets the calm clock, and 4 s unlocks regardless.
            if ((calmSince >= 0f && (Time.time - calmSince) > 0.4f && elapsed > 0.6f)
                || elapsed > 4f)
            {
                settling = false;
                lookYaw = 0f;
                lookPitch = 0f;
                // World-space mouse look turns around the pose at the moment of unlocking.
                lookBase = poseRotation;
                if (Plugin.MouseLook.Value && !brackenDeath)
                {
                    Plugin.logger.LogInfo("Body came to rest: mouse look enabled");
                }
            }
        }

        // ------------------------------------------------------------------ //
        //  Own body visibility.
        // ------------------------------------------------------------------ //

        // Pulls the camera back toward the followed bone so the line from the
        // bone to the camera doesn't pass through your own body's colliders.
        private static Vector3 KeepOutOfOwnBody(Vector3 camera)
        {
            if (targetKind != TargetKind.Body || targetBody == null
                || targetBody.bodyParts == null || positionAnchor == null)
            {
                return camera;
            }
            Vector3 from = positionAnchor.position;
            Vector3 line = camera - from;
            float length = line.magnitude;
            if (length < CollapsedScale)
            {
                return camera;
            }
            var ray = new Ray(from, line / length);
            float limit = length;
            foreach (Rigidbody part in targetBody.bodyParts)
            {
                if (part == null || part.transform == rotationSource)
                {
                    continue;
                }
                foreach (Collider c in part.GetComponents<Collider>())
                {
                    // Colliders that enclose the followed bone would block every ray at distance
                    // 0, so they are skipped.
                    if (c == null || !c.enabled || ContainsHead(c))
                    {
                        continue;
                    }
                    // The ray reaches BodyMargin past the camera, so a collider just beyond the
                    // lens still pulls it in.
                    if (c.Raycast(ray, out RaycastHit hit, length + BodyMargin))
                    {
                        // Stops 0.08 m short of the first hit. A hit at 0.2 m gives 0.12 m, and a
                        // hit nearer than 0.08 m puts the camera on the bone.
                        limit = Mathf.Min(limit, Mathf.Max(0f, hit.distance - BodyMargin));
                    }
                }
            }
            return from + ray.direction * limit;
        }

        // Colliders that contain the followed bone are ignored.
        private static bool ContainsHead(Collider col)
        {
            // ClosestPoint returns the point unchanged when it lies inside the collider. A squared
            // distance under 0.0001 (1 cm) therefore means the followed bone is inside this
            // collider.
            return rotationSource != null
                && (col.ClosestPoint(rotationSource.position) - rotationSource.position).sqrMagnitude < 0.0001f;
        }

        // ------------------------------------------------------------------ //
        //  Limb hiding: limbs in front of the lens are hidden until they've
        //  been clear for a moment.
        // ------------------------------------------------------------------ //

        private static void UpdateOwnBody()
        {
            OwnBodyMode hideMode = Plugin.HideOwnBody.Value;
            // Any case without a followed body shows everything again.
            if (targetKind != TargetKind.Body || targetBody == null || cam == null || hideMode == OwnBodyMode.Off)
            {
                ShowOwnBody();
                return;
            }
            // The drag hiding already handles the body.
            if (carryingBracken != null && Plugin.BrackenHideBody.Value)
            {
                // While drag hiding owns the body's renderers, limb and whole-body hiding are left
                // as they are.
                return;
            }
            if (hideMode == OwnBodyMode.Always)
            {
                // Always mode hides by renderer, so swapped limb bones are put back first.
                ClearHiddenLimbs();
                HideWholeBody();
                return;
            }
            // Limb mode undoes any whole-body hiding left from Always mode.
            ShowWholeBody();
            HashSet<Transform> blocking = LimbsOverLens();
            bool changed = false;
            foreach (Transform t in blocking)
            {
                if (!hiddenLimbs.ContainsKey(t))
                {
                    changed = true;
                    if (loggedLimbs.Add(t))
                    {
                        Plugin.logger.LogInfo($"Your {t.name} was over the camera: hiding it until it moves away");
                    }
                }
                // -1 marks a limb as blocking right now. It also resets a running clear timer.
                hiddenLimbs[t] = -1f;
            }
            // Keys are copied because entries are changed or removed inside the loop.
            foreach (Transform t in hiddenLimbs.Keys.ToList())
            {
                if (blocking.Contains(t))
                {
                    continue;
                }
                float clear = hiddenLimbs[t];
                if (clear < 0f)
                {
                    // The first clear frame starts the 0.5 s timer. The limb returns only once it
                    // stays clear that long.
                    hiddenLimbs[t] = Time.time;
                }
                else if ((Time.time - clear) > ShowAgainAfter)
                {
                    hiddenLimbs.Remove(t);
                    changed = true;
                }
            }
            if (changed)
            {
                ApplyLimbs();
            }
        }

        // Limbs blocking the camera this frame.
        private static HashSet<Transform> LimbsOverLens()
        {
            var blocking = new HashSet<Transform>();
            Transform v = cam.transform;
            Vector3 eye = v.position;
            float halfFov = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);

            foreach (Rigidbody part in targetBody.bodyParts)
            {
                if (part == null || !IsLimb(part.transform))
                {
                    continue;
                }
                // Blocking if the camera is inside the limb, the centre probe
                // hits it, or at least two probes do.
                bool inside = false, centre = false;
                int frustumHits = 0;
                foreach (Collider c in part.GetComponents<Collider>())
                {
                    if (c == null || !c.enabled || ContainsHead(c))
                    {
                        continue;
                    }
                    // Same inside test for the camera: a limb that encloses the lens blocks at
                    // once, and its other colliders are not probed.
                    if ((c.ClosestPoint(eye) - eye).sqrMagnitude < 0.0001f)
                    {
                        inside = true;
                        break;
                    }
                    foreach (Vector2 off in blockProbes)
                    {
                        // Probe directions sit 0.35 of the way to the frustum edge. At 60° FOV and
                        // 16:9 that is about 0.36 sideways and 0.2 vertically per unit forward,
                        // tested out to 0.3 m.
                        Vector3 dir = (v.forward + v.right * (off.x * halfFov * cam.aspect) + v.up * (off.y * halfFov))
                            .normalized;
                        if (!c.Raycast(new Ray(eye, dir), out _, LimbBlockDistance))
                        {
                            continue;
                        }
                        frustumHits++;
                        if (off == Vector2.zero)
                        {
                            centre = true;
                        }
                    }
                }
                // A single side probe hit is not enough. The camera inside the limb, the centre
                // probe, or two probes are needed.
                if (inside || centre || frustumHits >= 2)
                {
                    // The whole limb chain is hidden, not just the part that blocked.
                    blocking.Add(LimbRoot(part.transform));
                }
            }
            return blocking;
        }

        // Physics parts other than the followed bone, the body root, spine and
        // 'ragdoll' transforms.
        private static bool IsLimb(Transform t)
        {
            // Relies on targetBody being set. UpdateOwnBody checks that before anything here runs.
            if (t == null || t == rotationSource || t == targetBody.transform)
            {
                return false;
            }
            if (t.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (t.name.IndexOf("ragdoll", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            return t.GetComponent<Rigidbody>() != null;
        }

        // Topmost limb in the chain, so the whole limb is hidden together.
        private static Transform LimbRoot(Transform t)
        {
            // Climbs while the parent is still a limb, stopping at the spine or body root.
            while (t.parent != null && IsLimb(t.parent))
            {
                t = t.parent;
            }
            return t;
        }

        // ------------------------------------------------------------------ //
        //  Bones of hidden limbs (and the hidden head) are swapped for
        //  collapsed stand-ins in every SkinnedMeshRenderer's bone list.
        // ------------------------------------------------------------------ //

        private static void ApplyLimbs()
        {
            if (targetBody == null)
            {
                return;
            }
            if (originalBones.Count == 0)
            {
                foreach (SkinnedMeshRenderer smr in targetBody.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr != null && smr.bones != null)
                    {
                        originalBones[smr] = smr.bones;
                    }
                }
            }
            foreach (KeyValuePair<SkinnedMeshRenderer, Transform[]> kv in originalBones)
            {
                if (kv.Key == null)
                {
                    continue;
                }
                // Each pass starts from a copy of the original list, so a limb dropped from
                // hiddenLimbs gets its real bone back with no separate undo step.
                Transform[] bones = (Transform[])kv.Value.Clone();
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] != null && IsHiddenBone(bones[i]))
                    {
                        bones[i] = StandIn(bones[i]);
                    }
                }
                kv.Key.bones = bones;
            }
        }

        // A bone is hidden if it sits under the hidden head or a hidden limb.
        private static bool IsHiddenBone(Transform bone)
        {
            // IsChildOf is also true for the transform itself, so the head or limb root bone
            // counts as hidden too.
            return (hiddenHead != null && bone.IsChildOf(hiddenHead))
                || hiddenLimbs.Keys.Any(limb => limb != null && bone.IsChildOf(limb));
        }

        private static Transform hiddenHead;

        private static void HideHeadOnScreen(Transform head)
        {
            hiddenHead = head;
            ApplyLimbs();
            // Also hide non-skinned renderers attached under the head.
            HideRenderers(head, false);
        }

        private static Transform StandIn(Transform bone)
        {
            if (standInBones.TryGetValue(bone, out Transform stand) && stand != null)
            {
                return stand;
            }
            stand = new GameObject("LethalDeathCam hidden bone").transform;
            stand.SetParent(bone, false);
            stand.localPosition = Vector3.zero;
            stand.localRotation = Quaternion.identity;
            stand.localScale = Vector3.one * CollapsedScale;
            standInBones[bone] = stand;
            return stand;
        }

        private static void ClearHiddenLimbs()
        {
            if (hiddenLimbs.Count == 0)
            {
                return;
            }
            hiddenLimbs.Clear();
            ApplyLimbs();
        }

        private static void RestoreAllBones()
        {
            foreach (KeyValuePair<SkinnedMeshRenderer, Transform[]> kv in originalBones)
            {
                if (kv.Key != null)
                {
                    kv.Key.bones = kv.Value;
                }
            }
            originalBones.Clear();
            hiddenLimbs.Clear();
            hiddenHead = null;
            foreach (Transform stand in standInBones.Values)
            {
                if (stand != null)
                {
                    UnityEngine.Object.Destroy(stand.gameObject);
                }
            }
            standInBones.Clear();
        }

        // ------------------------------------------------------------------ //
        //  Whole-body hiding ('Always' mode).
        // ------------------------------------------------------------------ //

        private static void HideWholeBody()
        {
            // Runs once per hide. Renderers added to the body afterwards are not caught until
            // ShowWholeBody resets the flag.
            if (wholeBodyIsHidden)
            {
                return;
            }
            wholeBodyIsHidden = true;
            foreach (Renderer r in targetBody.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.forceRenderingOff)
                {
                    continue;
                }
                r.forceRenderingOff = true;
                wholeBodyHidden.Add(r);
            }
            Plugin.logger.LogInfo("Hiding your body from your view");
        }

        private static void ShowWholeBody()
        {
            foreach (Renderer r in wholeBodyHidden)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            wholeBodyHidden.Clear();
            wholeBodyIsHidden = false;
        }

        private static void ShowOwnBody()
        {
            ClearHiddenLimbs();
            ShowWholeBody();
        }

        // Used when a new target is attached (SwitchTarget) or the view goes away (Stop).
        private static void ResetOwnBody()
        {
            RestoreAllBones();
            ShowWholeBody();
            loggedLimbs.Clear();
        }

        // ------------------------------------------------------------------ //

        private static void StartPositionBlend()
        {
            blendFrom = posePosition;
            blendStart = Time.time;
        }

        // The followed bone's rotation, or the drag direction while a Bracken
        // drags you, optionally levelled.
        private static Quaternion TargetRotation()
        {
            // The bone's rotation times the offset fixed at attach time. A drag direction replaces
            // it completely.
            Quaternion r = rotationSource.rotation * rotationOffset;
            if (TryDragRotation(out Quaternion drag))
            {
                r = drag;
            }
            return Plugin.LockRoll.Value ? Level(r) : r;
        }

        // Heading and pitch of a rotation, ignoring roll (signed degrees).
        private static void HeadingAndPitch(Quaternion q, out float yaw, out float pitch)
        {
            Vector3 fwd = q * Vector3.forward;
            Vector3 up = q * Vector3.up;
            // Heading taken from the flattened forward, which roll leaves alone. Looking straight
            // up or down it is zero, so the up-vector's horizontal part, negated and scaled by
            // forward.y, takes its place. For example, straight up with yaw 0 gives h = (0,0,1) and so yaw 0.
            // Positive pitch means looking down, matching Quaternion.Euler.
            Vector3 h = Flat(fwd);
            if (h.sqrMagnitude < 1e-6f)
            {
                h = -Flat(up) * fwd.y;
            }
            yaw = h.sqrMagnitude > 1e-8f
                ? Mathf.Atan2(h.x, h.z) * Mathf.Rad2Deg : 0f;
            pitch = -Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        // ------------------------------------------------------------------ //
        //  Roll lock
        // ------------------------------------------------------------------ //

        // q rebuilt from its heading and pitch with zero roll.
        private static Quaternion Level(Quaternion q)
        {
            HeadingAndPitch(q, out float yaw, out float pitch);
            // Clamped to ±89° so the rebuilt rotation never points straight up or down.
            return Quaternion.Euler(Mathf.Clamp(pitch, -MaxPitch, MaxPitch), yaw, 0f);
        }

        // ------------------------------------------------------------------ //
        //  Shared position math
        // ------------------------------------------------------------------ //

        private static Vector3 TargetPosition(Quaternion rotation)
        {
            // Follow point plus the configured up/forward offsets, kept out of
            // your own body and, during a drag, out of walls.
            return AdjustForDrag(KeepOutOfOwnBody(positionAnchor.position
                + positionAnchor.rotation * positionOffset
                + rotation * new Vector3(0f, Plugin.UpOffset.Value, Plugin.ForwardOffset.Value)));
        }

        // ------------------------------------------------------------------ //
        //  Drive the pose each frame.
        // ------------------------------------------------------------------ //

        private static void UpdatePose(float dt)
        {
            if (rotationSource == null || positionAnchor == null)
            {
                return;
            }
            UpdateBracken(dt);

            Quaternion targetRot = TargetRotation();
            float smoothing = Plugin.Smoothing.Value;
            // Exponential smoothing: Smoothing 10 at 60 fps moves about 15% of the way per frame.
            // 0 or less snaps.
            poseRotation = smoothing > 0f
                ? Quaternion.Slerp(poseRotation, targetRot, 1f - Mathf.Exp(-smoothing * dt))
                : targetRot;

            Vector3 newPos = TargetPosition(poseRotation);
            // After a target switch the position eases in over 0.35 s with SmoothStep. Afterwards
            // it follows directly.
            float t = Mathf.Clamp01((Time.time - blendStart) / PositionBlendTime);
            posePosition = t < 1f ? Vector3.Lerp(blendFrom, newPos, Mathf.SmoothStep(0f, 1f, t)) : newPos;
        }

        // ------------------------------------------------------------------ //
        //  Applying the pose.
        // ------------------------------------------------------------------ //

        private static void ApplyPose()
        {
            if (cam == null)
            {
                return;
            }
            Quaternion rot = poseRotation;
            bool onlyWobble = false;

            if (wobble != Quaternion.identity)
            {
                // Multiplied on the right, so the wobble turns around the view's own axes.
                rot = rot * wobble;
                onlyWobble = true;
            }

            // Mouse look turns the view from the world-space base or the current pose.
            if (MouseLookAllowed)
            {
                // World mode turns from the pose saved when settling ended. Otherwise it turns
                // from the current pose, wobble included.
                Quaternion mouseBase = Plugin.LookSpace.Value == MouseLookSpace.World ? lookBase : rot;
                if (Plugin.LockRoll.Value)
                {
                    HeadingAndPitch(mouseBase, out float yaw, out float pitch);
                    float shownPitch = Mathf.Clamp(pitch + lookPitch, -MaxPitch, MaxPitch);
                    // The shown clamp is written back, so pulling past the limit doesn't store
                    // extra pitch that would have to be undone.
                    lookPitch = shownPitch - pitch;
                    rot = Quaternion.Euler(shownPitch, yaw + lookYaw, 0f);
                }
                else
                {
                    rot = mouseBase * Quaternion.Euler(lookPitch, lookYaw, 0f);
                }
                // Mouse look already levels when LockRoll is on, so the wobble-only levelling
                // below is skipped.
                onlyWobble = false;
            }

            // Only wobble was added on top of the pose, and it can bring roll back in, so it is
            // levelled again.
            if (onlyWobble && Plugin.LockRoll.Value)
            {
                rot = Level(rot);
            }
            // Must compare before our write. Otherwise every frame would look unchanged.
            RememberGamePose();
            cam.transform.SetPositionAndRotation(posePosition, rot);
            ourParent = cam.transform.parent;
            ourLocalPosition = cam.transform.localPosition;
            ourLocalRotation = cam.transform.localRotation;
        }

        // If the game moved the camera since our last write, take that as the
        // pose to restore when the death cam stops.
        private static void RememberGamePose()
        {
            Transform t = cam.transform;
            // Tolerances are about 0.1 mm and 0.01°, so only a real move by the game counts.
            if (t.parent != ourParent || (t.localPosition - ourLocalPosition).sqrMagnitude > 1e-8f
                || Quaternion.Angle(t.localRotation, ourLocalRotation) > 0.01f)
            {
                savedLocalPosition = t.localPosition;
                savedLocalRotation = t.localRotation;
            }
        }

        // ------------------------------------------------------------------ //
        //  Render callback: write our pose once more right before the
        //  spectator camera renders, over anything written during the frame.
        // ------------------------------------------------------------------ //

        private static void OnBeginCameraRendering(ScriptableRenderContext context, Camera rendering)
        {
            if (state != State.Active || rendering != cam)
            {
                return;
            }
            // Written again right before this camera renders, over any change made earlier in the
            // frame.
            ApplyPose();
            if (!loggedRender)
            {
                Plugin.logger.LogInfo("Death cam is rendering.");
                loggedRender = true;
            }
        }

        // Called after the game updates its cameras: write our pose again.
        internal static void AfterGameCameraUpdate()
        {
            if (state == State.Active)
            {
                ApplyPose();
            }
        }
    }
}
