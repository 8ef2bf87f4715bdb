/*
 * Checks that loading the plugin writes all nine settings with their defaults under four sections,
 * reads the cone angle of 60, puts one Harmony patch on each of four dog methods and logs its load
 * message.
 */
using System.IO;
using HarmonyLib;
using SmartEyelessDogs;
using Xunit;

public class LoadTests : SceneTest
{
    [Fact]
    public void Load_WritesNineSettings_TakesEditedValue_PatchesDogAndLogs()
    {
        string config = File.ReadAllText(ConfigPath);
        foreach (string section in new[] { "[1. Bite & Hiding Protection]", "[2. Ship Entrance Cap]", "[3. Ship Soundproofing]", "[4. Debug]" })
            Assert.Contains(section, config);
        foreach (string line in new[] { "RequireLineOfSightToBite = True", "EnableTightSpaceProtection = True", "MinDogClearanceRadius = 0.75",
                     "MaxReachableNavMeshDistance = 1.65", "MaxDogsInsideShip = 1", "MuffleShipInteriorNoises = True", "ShipWallMuffleMultiplier = 0",
                     "ShipDoorHearingConeAngle = 60", "DebugLogging = False" })
            Assert.Contains(line, config);
        Assert.Contains("# Maximum number of Eyeless Dogs allowed inside the ship cabin", config);
        Assert.Equal(60f, SmartEyelessDogsPlugin.ShipDoorHearingConeAngle.Value);

        // Prefixes run before OnCollideWithPlayer and DetectNoise and postfixes after DoAIInterval
        // and Update; exactly one patch of each is expected.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MouthDogAI), "OnCollideWithPlayer")).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MouthDogAI), "DetectNoise")).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MouthDogAI), "DoAIInterval")).Postfixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MouthDogAI), "Update")).Postfixes);
        Assert.Contains("EyelessDogHidingAndShipFixes v1.0.2 loaded successfully!", LoadOutput);
    }
}
