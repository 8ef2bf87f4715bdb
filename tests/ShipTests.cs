/*
 * Checks the ship entrance cap and the cabin's soundproofing on dogs placed around the cabin. The
 * cap admits dogs in the order they run DoAIInterval and holds later ones at a spot outside the
 * door. A slot is freed only when its dog dies, leaves or is destroyed, and only the owner moves a
 * dog. Cabin noise is cut off from outside dogs while the doors are closed; while they are open,
 * it reaches them along an unblocked line or through the door, scaled by the wall multiplier.
 */
using System;
using System.Reflection;
using SmartEyelessDogs;
using UnityEngine;
using Xunit;

public class ShipTests : SceneTest
{
    /// <summary>
    /// Reads a private field of the dog by reflection, for the lunge state the held dog must lose.
    /// </summary>
    private static object Field(MouthDogAI dog, string name) =>
        typeof(MouthDogAI).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dog);

    [Fact]
    public void EntranceCap_HoldsDogBeyondCapOutsideTheDoor()
    {
        MouthDogAI first = Dog(-2f, 0f, 0f);
        MouthDogAI second = Dog(2f, 0f, 1f);
        second.isInsidePlayerShip = true;
        // The second dog is flagged inside, moving and mid-lunge, so the test can check that
        // holding it clears all three.
        second.agent.velocity = new Vector3(3f, 0f, 0f);
        typeof(MouthDogAI).GetField("inLunge", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(second, true);
        foreach (MouthDogAI dog in new[] { first, second })
        {
            dog.destination = Vector3.zero;
            dog.agent.SetDestination(Vector3.zero);
            dog.DoAIInterval();
        }

        Assert.Equal(new Vector3(-2f, 0f, 0f), first.transform.position);
        Assert.Equal(Vector3.zero, first.agent.destination);

        Vector3 spot = second.destination;
        Assert.False(InsideShip(spot));
        // The hold spot lies past the door, between x 7.5 and 8.8, within 1.8 of z 0 and on the
        // ground; the dog is placed there at once and its lunge ended with a 0.5 cooldown.
        Assert.InRange(spot.x, 7.5f, 8.8f);
        Assert.InRange(spot.z, -1.8f, 1.8f);
        Assert.Equal(0f, spot.y);
        Assert.Equal(spot, second.agent.destination);
        Assert.Equal(spot, second.transform.position);
        Assert.Equal(Vector3.zero, second.agent.velocity);
        Assert.False(second.isInsidePlayerShip);
        Assert.Equal(false, Field(second, "inLunge"));
        Assert.Equal(true, Field(second, "endingLunge"));
        Assert.Equal(0.5f, Field(second, "lungeCooldown"));
    }

    [Fact]
    public void EntranceCap_AdmittedDogKeepsSlotUntilDeadGoneOrDestroyed()
    {
        foreach (Action<MouthDogAI> free in new Action<MouthDogAI>[] {
                     null, dog => dog.isEnemyDead = true, dog => dog.transform.position = new Vector3(12f, 0f, 0f), UnityEngine.Object.Destroy })
        {
            // The later dog is made first but starts outside at x 12, so it cannot be admitted
            // before it is moved in. Each pass frees the admitted dog one way, except the first,
            // which frees it not at all.
            MouthDogAI later = Dog(12f, 0f, 2f);
            MouthDogAI admitted = Dog(-2f, 0f, 0f);
            admitted.DoAIInterval();
            later.transform.position = new Vector3(2f, 0f, 1f);
            free?.Invoke(admitted);
            later.DoAIInterval();

            Assert.Equal(free != null, InsideShip(later.transform.position));
            UnityEngine.Object.Destroy(later.gameObject);
            UnityEngine.Object.Destroy(admitted.gameObject);
        }
    }

    [Fact]
    public void EntranceCap_RaisedCapOtherOwnerUpdateAndCapOfZero()
    {
        MouthDogAI first = Dog(-2f, 0f, 0f);
        MouthDogAI second = Dog(2f, 0f, 1f);
        Set(SmartEyelessDogsPlugin.MaxDogsInsideShip, 2);
        first.DoAIInterval();
        second.DoAIInterval();
        Assert.True(InsideShip(first.transform.position) && InsideShip(second.transform.position));

        Set(SmartEyelessDogsPlugin.MaxDogsInsideShip, 1);
        // A dog that is not owned here gets its flag cleared but is not moved; once it is owner,
        // its Update moves it out.
        second.IsOwner = false;
        second.isInsidePlayerShip = true;
        second.DoAIInterval();
        Assert.False(second.isInsidePlayerShip);
        Assert.Equal(new Vector3(2f, 0f, 1f), second.transform.position);
        second.IsOwner = true;
        second.Update();
        Assert.False(InsideShip(second.transform.position));

        // A cap of 0 moves out even a dog already admitted.
        Set(SmartEyelessDogsPlugin.MaxDogsInsideShip, 0);
        first.DoAIInterval();
        Assert.False(InsideShip(first.transform.position));
    }

    [Fact]
    public void Soundproofing_NoiseInsideClosedShipDoesNotReachDogOutside()
    {
        Round.hangarDoorsClosed = true;
        MouthDogAI dog = Dog(12f, 0f, 0f);

        Assert.Equal(0f, Hears(dog, Vector3.zero, 0.8f));
        Assert.Equal(Vector3.zero, dog.destination);
    }

    [Fact]
    public void Soundproofing_OpenDoorPassesLineOfHearingOrConeOnly()
    {
        MouthDogAI side = Dog(0f, 0f, 6f);
        Assert.Equal(0.8f, Hears(side, Vector3.zero, 0.8f));
        Wall(new Vector3(0f, 1.5f, 3.1f), new Vector3(10f, 3f, 0.2f));
        Assert.Equal(0f, Hears(side, Vector3.zero, 0.8f));

        // This wall covers x 6.4 to 6.6 and z -0.5 to 1.5, blocking the straight line to the dog
        // at (8, 0, 1), which still hears through the open door; the dogs at (14, 0, 1.5) and (7,
        // 0, 5) do not hear.
        Wall(new Vector3(6.5f, 1.5f, 0.5f), new Vector3(0.2f, 3f, 2f));
        Assert.Equal(0.8f, Hears(Dog(8f, 0f, 1f), Vector3.zero, 0.8f));
        Assert.Equal(0f, Hears(Dog(14f, 0f, 1.5f), Vector3.zero, 0.8f));
        Assert.Equal(0f, Hears(Dog(7f, 0f, 5f), Vector3.zero, 0.8f));

        // With multiplier 0.25 the wall passes a quarter: 0.6 becomes 0.15, while 0.3 would become
        // 0.075 and gives 0.
        Set(SmartEyelessDogsPlugin.ShipWallMuffleMultiplier, 0.25f);
        Assert.Equal(0.15f, Hears(side, Vector3.zero, 0.6f), 4);
        Assert.Equal(0f, Hears(side, Vector3.zero, 0.3f));
    }

    [Fact]
    public void Soundproofing_LeavesDogInsideNoiseOutsideAndSettingOffUnchanged()
    {
        Round.hangarDoorsClosed = true;
        MouthDogAI outside = Dog(12f, 0f, 0f);
        Assert.Equal(0.8f, Hears(Dog(-2f, 0f, 0f), Vector3.zero, 0.8f));
        Assert.Equal(0.8f, Hears(outside, new Vector3(12f, 0f, 5f), 0.8f));

        Set(SmartEyelessDogsPlugin.MuffleShipInteriorNoises, false);
        Assert.Equal(0.8f, Hears(outside, Vector3.zero, 0.8f));
    }
}
