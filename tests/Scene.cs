using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using GameNetcodeStuff;
using SmartEyelessDogs;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// Harmony patches the process and the scene is static, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One ship scene and one plugin load for all tests, as the host makes them: the cabin spans
/// x -5..5, z -3..3, its door faces +x, and the walkable floor spans x -15..25, z -10..10 at y 0.
/// Each test removes what it made and restores the settings it changed.
/// </summary>
public abstract class SceneTest : IDisposable
{
    protected static readonly StartOfRound Round;
    protected static readonly string ConfigPath = Path.Combine("BepInEx", "config", SmartEyelessDogsPlugin.PluginGUID + ".cfg");
    protected static readonly string LoadOutput;
    private readonly List<GameObject> _made = new List<GameObject>();
    private readonly List<Action> _restore = new List<Action>();

    static SceneTest()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[3. Ship Soundproofing]\nShipDoorHearingConeAngle = 60\n");

        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        BoxCollider room = new GameObject("ShipInnerRoom").AddComponent<BoxCollider>();
        room.isTrigger = true;
        room.center = new Vector3(0f, 1.5f, 0f);
        room.size = new Vector3(10f, 3f, 6f);
        Round.shipInnerRoomBounds = room;
        Round.middleOfShipNode = new GameObject("MiddleOfShip").transform;
        Round.shipDoorNode = new GameObject("ShipDoor").transform;
        Round.shipDoorNode.position = new Vector3(5f, 0f, 0f);
        Round.outsideDoorPosition = new GameObject("OutsideDoor").transform;
        Round.outsideDoorPosition.position = new Vector3(6f, 0f, 0f);
        NavMesh.AddWalkableArea(new Bounds(new Vector3(5f, -0.05f, 0f), new Vector3(40f, 0.1f, 20f)));

        LoadOutput = Capture(() => new GameObject("Plugin").AddComponent<SmartEyelessDogsPlugin>());
    }

    protected static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        _restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    protected GameObject Make(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        _made.Add(go);
        return go;
    }

    /// <summary>A dog with its agent and a solid body collider.</summary>
    protected MouthDogAI Dog(float x, float y, float z)
    {
        GameObject go = Make("Dog", new Vector3(x, y, z));
        MouthDogAI dog = go.AddComponent<MouthDogAI>();
        dog.agent = go.AddComponent<NavMeshAgent>();
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.5f, 0f);
        body.size = new Vector3(0.8f, 1f, 0.8f);
        return dog;
    }

    /// <summary>A controlled player whose solid collider sits on a child, as in the game.</summary>
    protected Collider Player(float x, float y, float z)
    {
        PlayerControllerB player = Make("Player", new Vector3(x, y, z)).AddComponent<PlayerControllerB>();
        player.isPlayerControlled = true;
        player.playerUsername = "Player";
        GameObject body = new GameObject("PlayerBody");
        body.transform.SetParent(player.transform);
        BoxCollider collider = body.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.9f, 0f);
        collider.size = new Vector3(0.6f, 1.8f, 0.6f);
        return collider;
    }

    protected BoxCollider Wall(Vector3 center, Vector3 size)
    {
        BoxCollider wall = Make("Wall", center).AddComponent<BoxCollider>();
        wall.size = size;
        return wall;
    }

    /// <summary>The game's call: true when the dog's own OnCollideWithPlayer ran and killed the player.</summary>
    protected static bool Bites(MouthDogAI dog, Collider body)
    {
        PlayerControllerB player = body.GetComponentInParent<PlayerControllerB>();
        player.isPlayerDead = false;
        dog.OnCollideWithPlayer(body);
        return player.isPlayerDead;
    }

    /// <summary>The game's call: the loudness that reached the dog's own DetectNoise, 0 when none did.</summary>
    protected static float Hears(MouthDogAI dog, Vector3 noise, float loudness)
    {
        dog.lastHeardLoudness = 0f;
        dog.DetectNoise(noise, loudness);
        return dog.lastHeardLoudness;
    }

    protected static bool InsideShip(Vector3 position) => Round.shipInnerRoomBounds.bounds.Contains(position);

    public void Dispose()
    {
        _restore.Reverse();
        _restore.ForEach(restore => restore());
        _made.ForEach(UnityEngine.Object.Destroy);
        Round.hangarDoorsClosed = false;
    }
}
