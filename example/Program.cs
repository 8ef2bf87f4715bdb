// The host's part: builds one ship scene on the stand-ins, loads the plugin as the loader does and
// makes the game's calls, printing what each did. Settings come from BepInEx/config/<GUID>.cfg.
using System;
using GameNetcodeStuff;
using SmartEyelessDogs;
using UnityEngine;
using UnityEngine.AI;

// The ship's cabin spans x -5..5 and z -3..3, its door faces +x, and its wall stands at z = 3.
StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
// The box's center and size put its floor at y 0 and its top at y 3; as a trigger, it is skipped
// by ray queries that pass QueryTriggerInteraction.Ignore.
BoxCollider room = new GameObject("ShipInnerRoom").AddComponent<BoxCollider>();
room.isTrigger = true;
room.center = new Vector3(0f, 1.5f, 0f);
room.size = new Vector3(10f, 3f, 6f);
round.shipInnerRoomBounds = room;
// The middle node sits at the cabin's center, the door node on its +x face at x 5, and the outside
// node one unit past it.
round.middleOfShipNode = Node("MiddleOfShip", new Vector3(0f, 0f, 0f));
round.shipDoorNode = Node("ShipDoor", new Vector3(5f, 0f, 0f));
round.outsideDoorPosition = Node("OutsideDoor", new Vector3(6f, 0f, 0f));
// This solid box spans z 3.0 to 3.2 on layer 0 and stands between the cabin and the dog placed
// behind the wall below.
BoxCollider wall = new GameObject("ShipWall").AddComponent<BoxCollider>();
wall.transform.position = new Vector3(0f, 1.5f, 3.1f);
wall.size = new Vector3(10f, 3f, 0.2f);
// The walkable slab runs from -20 to 20 in x and z with its top at y 0, so every dog and node here
// stands on it.
NavMesh.AddWalkableArea(new Bounds(new Vector3(0f, -0.05f, 0f), new Vector3(40f, 0.1f, 40f)));

// AddComponent builds the plugin, whose base constructor opens the config file, and then runs its
// Awake, as the loader would.
new GameObject("BepInEx plugin").AddComponent<SmartEyelessDogsPlugin>();
Console.WriteLine($"Settings: MaxDogsInsideShip = {SmartEyelessDogsPlugin.MaxDogsInsideShip.Value}, ShipWallMuffleMultiplier = {SmartEyelessDogsPlugin.ShipWallMuffleMultiplier.Value}");

Console.WriteLine("\nTwo dogs walk into the ship; the game runs DoAIInterval and Update on each:");
// Both dogs start within the cabin's bounds; with MaxDogsInsideShip at 1, the one handled first in
// the loop below is the one let in.
MouthDogAI first = Dog("first dog", new Vector3(-2f, 0f, 0f));
MouthDogAI second = Dog("second dog", new Vector3(2f, 0f, 1f));
foreach (MouthDogAI dog in new[] { first, second })
{
    dog.destination = round.middleOfShipNode.position;
    dog.DoAIInterval();
    dog.Update();
}
foreach (MouthDogAI dog in new[] { first, second })
    Console.WriteLine($"  {dog.gameObject.name} #{dog.GetInstanceID()} stands at {dog.transform.position}, heading to {dog.agent.destination}, inside ship: {dog.isInsidePlayerShip || room.bounds.Contains(dog.transform.position)}");

Console.WriteLine("\nA player hides in the cabin; both dogs touch her:");
PlayerControllerB player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.playerUsername = "Alice";
player.isPlayerControlled = true;
player.transform.position = new Vector3(0f, 0f, 2f);
GameObject body = new GameObject("PlayerBody") { layer = 3 };
body.transform.SetParent(player.transform);
BoxCollider bodyCollider = body.AddComponent<BoxCollider>();
// The second dog tries first, so the dog that was not let in meets the player before the admitted
// one.
foreach (MouthDogAI dog in new[] { second, first })
{
    dog.OnCollideWithPlayer(bodyCollider);
    Console.WriteLine($"  {dog.gameObject.name} tries to bite: {player.playerUsername} is {(player.isPlayerDead ? "dead" : "alive")}");
}

Console.WriteLine("\nA noise of loudness 0.8 in the cabin:");
// One dog waits on the +x line beyond the door, the other outside the cabin's z = 3 wall.
MouthDogAI atDoor = Dog("dog before the door", new Vector3(12f, 0f, 0f));
MouthDogAI behindWall = Dog("dog behind the wall", new Vector3(0f, 0f, 6f));
foreach (bool closed in new[] { true, false })
{
    round.hangarDoorsClosed = closed;
    foreach (MouthDogAI dog in new[] { atDoor, behindWall })
    {
        // Cleared before each call, so the printed line reflects only this noise.
        dog.lastHeardLoudness = 0f;
        dog.DetectNoise(new Vector3(0f, 0f, 0f), 0.8f);
        Console.WriteLine($"  doors {(closed ? "closed" : "open")}: {dog.gameObject.name} {(dog.lastHeardLoudness > 0f ? $"heard it at {dog.lastHeardLoudness}" : "did not hear it")}");
    }
}

Transform Node(string name, Vector3 position)
{
    Transform node = new GameObject(name).transform;
    node.position = position;
    return node;
}

MouthDogAI Dog(string name, Vector3 position)
{
    GameObject go = new GameObject(name);
    go.transform.position = position;
    MouthDogAI dog = go.AddComponent<MouthDogAI>();
    dog.agent = go.AddComponent<NavMeshAgent>();
    return dog;
}
