/*
 * Checks which bites the plugin lets through. A dog not admitted under the ship cap cannot bite a
 * player in the cabin, solid geometry covering body and head blocks a bite, and a player too far
 * from walkable ground or behind a gap narrower than the dog is spared. Each rule is also shown
 * turned off by its setting, and the last test checks that debug lines appear only with
 * DebugLogging on.
 */
using SmartEyelessDogs;
using UnityEngine;
using Xunit;

public class BiteTests : SceneTest
{
    [Fact]
    public void ShipCap_DogNotAdmittedCannotBitePlayerInsideShip_AdmittedDogCan()
    {
        // Both dogs and the player stand in the cabin, but only the first dog runs DoAIInterval,
        // so it alone takes the single slot; the player at x 12 is outside, where the cap does not
        // apply.
        MouthDogAI admitted = Dog(-2f, 0f, 0f);
        MouthDogAI other = Dog(2f, 0f, -1f);
        Collider inside = Player(0f, 0f, 1f);
        admitted.DoAIInterval();

        Assert.False(Bites(other, inside));
        Assert.True(Bites(admitted, inside));
        Assert.True(Bites(other, Player(12f, 0f, -1f)));
    }

    [Fact]
    public void LineOfSight_WallHidingBodyAndHeadBlocksBite()
    {
        MouthDogAI dog = Dog(12f, 0f, 0f);
        Collider player = Player(15f, 0f, 0f);
        // The wall spans x 13.4 to 13.6, heights 0 to 3 and z -2 to 2, so it cuts the line between
        // dog and player at every height.
        Wall(new Vector3(13.5f, 1.5f, 0f), new Vector3(0.2f, 3f, 4f));

        Assert.False(Bites(dog, player));
    }

    [Fact]
    public void LineOfSight_OnlySolidGeometryHidingBothBodyAndHeadBlocks()
    {
        MouthDogAI dog = Dog(12f, 0f, 0f);
        Collider player = Player(15f, 0f, 0f);
        BoxCollider lowWall = Wall(new Vector3(13.5f, 0.5f, 0f), new Vector3(0.2f, 1f, 4f));
        Assert.True(Bites(dog, player));

        // At full height but made a trigger, the wall no longer blocks, and neither does the dog
        // placed inside it.
        lowWall.size = new Vector3(0.2f, 3f, 4f);
        lowWall.transform.position = new Vector3(13.5f, 1.5f, 0f);
        lowWall.isTrigger = true;
        Dog(13.5f, 0.5f, 0f);
        Assert.True(Bites(dog, player));

        lowWall.isTrigger = false;
        Set(SmartEyelessDogsPlugin.RequireLineOfSightToBite, false);
        Assert.True(Bites(dog, player));
    }

    [Fact]
    public void TightSpot_PlayerOffWalkableSurfaceIsNotBitten()
    {
        Assert.False(Bites(Dog(15f, 0f, 9f), Player(15f, 0f, 12f)));
    }

    [Fact]
    public void TightSpot_ReachAcrossAboveAndNoWalkablePoint()
    {
        MouthDogAI dog = Dog(15f, 0f, 8f);
        Assert.True(Bites(dog, Player(15f, 0f, 11f)));
        Assert.False(Bites(dog, Player(15f, 0f, 14f)));
        Assert.False(Bites(dog, Player(12f, 2f, 5f)));

        Set(SmartEyelessDogsPlugin.MaxReachableNavMeshDistance, 2.5f);
        // With the default reach of 1.65, of the players on this line only the one at z 11 could
        // be bitten; a reach of 2.5 also takes in z 12.
        Assert.True(Bites(dog, Player(15f, 0f, 12f)));
        Set(SmartEyelessDogsPlugin.EnableTightSpaceProtection, false);
        Assert.True(Bites(dog, Player(15f, 0f, 14f)));
    }

    [Fact]
    public void TightSpot_GapNarrowerThanDogBlocksDogThatIsNotClose()
    {
        Collider player = Player(15f, 0f, 0f);
        // The walls leave a gap from x 14.5 to 15.5, a half-width of 0.5; the default clearance
        // radius of 0.75 exceeds that, but 0.4 does not.
        Wall(new Vector3(14.4f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f));
        Wall(new Vector3(15.6f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f));

        Assert.False(Bites(Dog(15f, 0f, -3f), player));
        Assert.True(Bites(Dog(15f, 0f, -0.05f), player));
        Set(SmartEyelessDogsPlugin.MinDogClearanceRadius, 0.4f);
        Assert.True(Bites(Dog(15f, 0f, -3f), player));
    }

    [Fact]
    public void DebugLogging_LogsBlockedBiteHeldDogAndMuffledNoiseOnlyWhenOn()
    {
        MouthDogAI inside = Dog(-2f, 0f, 0f);
        MouthDogAI held = Dog(2f, 0f, -1f);
        Collider player = Player(0f, 0f, 1f);
        Round.hangarDoorsClosed = true;
        // The calls run twice, with logging off and then on. Resetting the held dog's flag each
        // time gets it blocked and held again, and its DoAIInterval moves it out before the noise,
        // so the closed doors muffle it.
        void Calls()
        {
            inside.DoAIInterval();
            held.isInsidePlayerShip = true;
            Assert.False(Bites(held, player));
            held.DoAIInterval();
            Assert.Equal(0f, Hears(held, Vector3.zero, 0.8f));
        }

        string quiet = Capture(Calls);
        Set(SmartEyelessDogsPlugin.DebugLogging, true);
        string logged = Capture(Calls);

        Assert.DoesNotContain("[SmartEyelessDogs]", quiet);
        Assert.Contains($"[SmartEyelessDogs] Blocked Dog #{held.GetInstanceID()} from biting Player inside ship", logged);
        Assert.Contains($"[SmartEyelessDogs] Held Dog #{held.GetInstanceID()} outside the ship doorway", logged);
        Assert.Contains($"[SmartEyelessDogs] Blocked ship interior noise from reaching Dog #{held.GetInstanceID()}", logged);
    }
}
