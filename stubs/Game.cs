// Stand-in for the host game's types that the plugin uses: the enemy base class, the eyeless dog
// (whose own methods the plugin patches), the player and the round's ship. Plain: each method does
// only the visible part of its job (a bite kills, a heard noise draws the dog, an AI interval sends
// the agent on).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : MonoBehaviour
{
    public bool isEnemyDead;
    public NavMeshAgent agent;
    public Vector3 destination;
    public bool isInsidePlayerShip;
    public Transform eye;
    public bool IsOwner { get; set; } = true;

    public virtual void Update() { }

    public virtual void DoAIInterval() { }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesNoisePlayedInOneSpot = 0, int noiseID = 0) { }
}

// The overrides are not inlined, so that a caller always reaches the patched method.
public class MouthDogAI : EnemyAI
{
    public Transform mouthGrip;
    public float lastHeardLoudness;
#pragma warning disable CS0169 // the lunge state that the plugin ends through reflection; nothing here lunges
    private bool inLunge;
    private bool endingLunge;
    private float lungeCooldown;
#pragma warning restore CS0169

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        if (agent != null) agent.SetDestination(destination);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
        if (player != null && !player.isPlayerDead) player.isPlayerDead = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesNoisePlayedInOneSpot = 0, int noiseID = 0)
    {
        destination = noisePosition;
        lastHeardLoudness = noiseLoudness;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public int collidersAndRoomMaskAndDefault = 257;
    public Collider shipInnerRoomBounds;
    public Collider shipStrictInnerRoomBounds;
    public Transform outsideDoorPosition;
    public Transform shipDoorNode;
    public Transform middleOfShipNode;
    public bool hangarDoorsClosed;

    private void Awake() => Instance = this;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public string playerUsername;
        public Transform playerEye;
    }
}
