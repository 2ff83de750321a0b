// Stand-in for the game's player, ragdoll and enemy classes: the fields the plug-in reads and
// the methods its patches hook, doing plainly what the game does there. Not the game.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameNetcodeStuff
{
    public enum CauseOfDeath
    {
        Unknown,
        Bludgeoning,
        Strangulation,
    }

    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public Camera gameplayCamera;
        public Light nightVision;
        public QuickMenuManager quickMenuManager;
        public Transform spectateCameraPivot;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isTypingChat;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public EnemyAI inAnimationWithEnemy;

        // Marks the player dead and, with spawnBody, leaves the ragdoll chosen by deathAnimation
        // where the player stands.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead)
            {
                return;
            }
            isPlayerDead = true;
            if (!spawnBody)
            {
                return;
            }
            GameObject ragdoll = Object.Instantiate(StartOfRound.Instance.playerRagdolls[deathAnimation]);
            ragdoll.transform.SetPositionAndRotation(transform.position, transform.rotation);
            ragdoll.SetActive(true);
            deadBody = ragdoll.GetComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
            foreach (Rigidbody part in deadBody.bodyParts)
            {
                part.velocity = bodyVelocity;
            }
        }

        private void Update()
        {
            SetNightVisionEnabled();
        }

        // The night-vision light shines while the player is inside the facility.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNightVisionEnabled()
        {
            nightVision.enabled = isInsideFactory;
        }

        private void LateUpdate()
        {
            if (isPlayerDead && GameNetworkManager.Instance.localPlayerController == this)
            {
                RaycastSpectateCameraAroundPivot();
            }
        }

        // The game's spectating: the screen goes to the spectator camera, which looks at the
        // spectated player (or your body) from behind, kept in front of walls.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaycastSpectateCameraAroundPivot()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round.activeCamera != round.spectateCamera)
            {
                round.SwitchCamera(round.spectateCamera);
            }
            Transform target = spectatedPlayerScript != null ? spectatedPlayerScript.transform
                : deadBody != null ? deadBody.transform : transform;
            spectateCameraPivot.position = target.position + Vector3.up * 1.4f;
            float distance = Physics.Raycast(spectateCameraPivot.position, -spectateCameraPivot.forward,
                out RaycastHit hit, 1.5f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                ? hit.distance - 0.25f : 1.5f;
            round.spectateCamera.transform.localPosition = new Vector3(0f, 0f, -distance);
            round.spectateCamera.transform.localRotation = Quaternion.identity;
        }
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public Rigidbody[] bodyParts;
    public bool deactivated;
    public bool detachedHead;
    public Transform detachedHeadObject;
    public Light nightVisionRadar;

    // The body is taken away (collected, or gone with the round).
    public void DeactivateBody()
    {
        deactivated = true;
        gameObject.SetActive(false);
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
}

// The Bracken: kills from behind, then carries the body away as it walks to its destination.
public class FlowermanAI : EnemyAI
{
    public bool carryingPlayerBody;
    public DeadBodyInfo bodyBeingCarried;
    public Vector3 destination;
    public float speed = 3f;

    // Stands where it was placed until it is given somewhere to go.
    private void Awake()
    {
        destination = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillAndCarry(GameNetcodeStuff.PlayerControllerB player)
    {
        player.inAnimationWithEnemy = this;
        player.KillPlayer(Vector3.zero, true, GameNetcodeStuff.CauseOfDeath.Strangulation);
        player.inAnimationWithEnemy = null;
        destination = transform.position;
        carryingPlayerBody = true;
        bodyBeingCarried = player.deadBody;
    }

    public void DropBody()
    {
        carryingPlayerBody = false;
        bodyBeingCarried = null;
    }

    // Walks to its destination, dragging the carried body behind it.
    private void Update()
    {
        Vector3 step = Vector3.ClampMagnitude(destination - transform.position, speed * Time.deltaTime);
        if (step.sqrMagnitude > 0f)
        {
            transform.SetPositionAndRotation(transform.position + step, Quaternion.LookRotation(step, Vector3.up));
        }
        if (carryingPlayerBody && bodyBeingCarried != null)
        {
            bodyBeingCarried.transform.position = transform.position - transform.forward * 0.9f;
        }
    }
}

// Another enemy, which strikes the player down where they stand.
public class CrawlerAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Strike(GameNetcodeStuff.PlayerControllerB player)
    {
        player.KillPlayer(transform.forward * 4f, true, GameNetcodeStuff.CauseOfDeath.Bludgeoning);
    }
}
