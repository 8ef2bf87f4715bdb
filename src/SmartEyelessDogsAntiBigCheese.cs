using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace SmartEyelessDogs
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class SmartEyelessDogsPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        public static ConfigEntry<bool> RequireLineOfSightToBite;
        public static ConfigEntry<bool> EnableTightSpaceProtection;
        public static ConfigEntry<float> MinDogClearanceRadius;
        public static ConfigEntry<float> MaxReachableNavMeshDistance;
        public static ConfigEntry<int> MaxDogsInsideShip;
        public static ConfigEntry<bool> MuffleShipInteriorNoises;
        public static ConfigEntry<float> ShipWallMuffleMultiplier;
        public static ConfigEntry<float> ShipDoorHearingConeAngle;
        public static ConfigEntry<bool> DebugLogging;

        public const string PluginGUID = "com.eyelessdoghidingandshipfixes.lethalcompany";
        public const string PluginName = "EyelessDogHidingAndShipFixes";
        public const string PluginVersion = "1.0.2";

        private readonly Harmony _harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            Log = Logger;

            // Bite & Hiding Anti-Cheese Configs
            RequireLineOfSightToBite = Config.Bind("1. Bite & Hiding Protection", "RequireLineOfSightToBite", true, "If true, Eyeless Dogs cannot bite/eat you through solid walls, closed doors, furniture, or props when line-of-sight is blocked.");
            EnableTightSpaceProtection = Config.Bind("1. Bite & Hiding Protection", "EnableTightSpaceProtection", true, "If true, Eyeless Dogs cannot eat a player who is wedged into a tight gap or elevated/cramped spot where the dog's body or NavMesh cannot fit.");
            MinDogClearanceRadius = Config.Bind("1. Bite & Hiding Protection", "MinDogClearanceRadius", 0.75f, "Minimum horizontal clearance radius (in meters) required around the player for an Eyeless Dog's head/body to fit and bite them. If opposing walls/obstacles squeeze a gap narrower than 2x this radius, the player is protected.");
            MaxReachableNavMeshDistance = Config.Bind("1. Bite & Hiding Protection", "MaxReachableNavMeshDistance", 1.65f, "Maximum horizontal distance (in meters) between a player and the nearest walkable dog NavMesh point. If a player is wedged deeper off the dog's walkable NavMesh than this distance, the dog cannot reach in to eat them.");

            // Ship Anti-Cheese Configs
            MaxDogsInsideShip = Config.Bind("2. Ship Entrance Cap", "MaxDogsInsideShip", 1, "Maximum number of Eyeless Dogs allowed inside the ship cabin at the same time. Additional dogs will crowd outside the ship entrance instead of entering.");
            MuffleShipInteriorNoises = Config.Bind("3. Ship Soundproofing", "MuffleShipInteriorNoises", true, "If true, noises made inside the ship are blocked or muffled by the ship hull so dogs outside the ship walls don't constantly hear you through the metal walls.");
            ShipWallMuffleMultiplier = Config.Bind("3. Ship Soundproofing", "ShipWallMuffleMultiplier", 0.0f, "Loudness multiplier for noises made inside the ship when a dog is outside the ship hull walls (or when the ship door is closed). Set to 0.0 to completely block hearing through solid ship walls, or e.g. 0.25 for heavy muffling.");
            ShipDoorHearingConeAngle = Config.Bind("3. Ship Soundproofing", "ShipDoorHearingConeAngle", 65.0f, "Half-angle (in degrees) out from the open ship doorway within which a dog standing near the entrance has a direct acoustic path into the cabin.");

            DebugLogging = Config.Bind("4. Debug", "DebugLogging", false, "Enable verbose debug logs in the BepInEx console when a bite is blocked, a noise is muffled, or a dog is held at the ship door.");

            // The config entries above must be bound before patching, because the patches read
            // their values.
            _harmony.PatchAll(typeof(MouthDogPatches));
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded successfully!");
        }
    }

    [HarmonyPatch(typeof(MouthDogAI))]
    public static class MouthDogPatches
    {
        private static readonly HashSet<int> DogsInsideShipIds = new HashSet<int>();
        private static float _lastShipCountUpdateTime = 0f;

        // Game's default private fields, accessed via reflection. Each field is looked up once. A
        // null result disables only the lunge reset that uses it.
        private static readonly FieldInfo InLungeField = AccessTools.Field(typeof(MouthDogAI), "inLunge");
        private static readonly FieldInfo EndingLungeField = AccessTools.Field(typeof(MouthDogAI), "endingLunge");
        private static readonly FieldInfo LungeCooldownField = AccessTools.Field(typeof(MouthDogAI), "lungeCooldown");

        // ==========================================
        // PATCH 1: Restrict Biting
        // ==========================================
        [HarmonyPatch("OnCollideWithPlayer")]
        [HarmonyPrefix]
        public static bool OnCollideWithPlayer_Prefix(MouthDogAI __instance, Collider other)
        {
            if (__instance == null || other == null || __instance.isEnemyDead)
                return true;

            // The collider may belong to a child of the player, so the search goes up the
            // hierarchy.
            PlayerControllerB targetPlayer = other.gameObject.GetComponentInParent<PlayerControllerB>();
            if (targetPlayer == null || targetPlayer.isPlayerDead || !targetPlayer.isPlayerControlled)
                return true;

            // 1. Do not allow dogs beyond the ship cap to "eat" a player already inside the ship
            if (IsPositionInsideShip(targetPlayer.transform.position))
            {
                // This check runs before the line-of-sight and tight-space checks, and it blocks a
                // dog outside the roster wherever that dog stands.
                if (!IsDogAllowedInsideShip(__instance))
                {
                    if (SmartEyelessDogsPlugin.DebugLogging.Value)
                    {
                        SmartEyelessDogsPlugin.Log.LogInfo($"[SmartEyelessDogs] Blocked Dog #{__instance.GetInstanceID()} from biting {targetPlayer.playerUsername} inside ship (ship dog limit reached).");
                    }
                    // Returning false skips the original OnCollideWithPlayer, so no damage or kill
                    // happens.
                    return false;
                }
            }

            // 2. Anti-Cheese: Line-of-Sight / Ray-tracing through solid ship walls, closed doors, furniture, and props
            if (SmartEyelessDogsPlugin.RequireLineOfSightToBite.Value)
            {
                if (IsBiteBlockedByObstacle(__instance, targetPlayer))
                {
                    if (SmartEyelessDogsPlugin.DebugLogging.Value)
                    {
                        SmartEyelessDogsPlugin.Log.LogInfo($"[SmartEyelessDogs] Blocked Dog #{__instance.GetInstanceID()} bite on {targetPlayer.playerUsername}: obstacle blocking line-of-sight.");
                    }
                    return false;
                }
            }

            // 3. Anti-Cheese: Tight Space / Elevated Surface Wedge Protection (Dog NavMesh Body Clearance & Reachability)
            if (SmartEyelessDogsPlugin.EnableTightSpaceProtection.Value)
            {
                if (IsPlayerInTooTightSpotForDog(__instance, targetPlayer))
                {
                    if (SmartEyelessDogsPlugin.DebugLogging.Value)
                    {
                        SmartEyelessDogsPlugin.Log.LogInfo($"[SmartEyelessDogs] Blocked Dog #{__instance.GetInstanceID()} bite on {targetPlayer.playerUsername}: player is wedged in a tight spot where the dog cannot fit.");
                    }
                    return false;
                }
            }

            return true;
        }

        private static bool IsBiteBlockedByObstacle(MouthDogAI dog, PlayerControllerB player)
        {
            StartOfRound sor = StartOfRound.Instance;
            int mask = sor != null ? sor.collidersAndRoomMaskAndDefault : 257;

            Vector3 dogMouth = dog.mouthGrip != null ? dog.mouthGrip.position : (dog.eye != null ? dog.eye.position : dog.transform.position + Vector3.up * 1.1f);
            Vector3 targetCenter = player.transform.position + Vector3.up * 0.85f;
            Vector3 targetTop = player.playerEye != null ? player.playerEye.position : player.transform.position + Vector3.up * 1.45f;

            // The bite goes through if either the body center or the head can be reached from the
            // mouth.
            bool blockedAtCenter = IsSegmentBlockedBySolidGeometry(dogMouth, targetCenter, mask, dog, player);
            bool blockedAtTop = IsSegmentBlockedBySolidGeometry(dogMouth, targetTop, mask, dog, player);

            // The bite is blocked only when both the body center and the head are hidden from the dog's mouth.
            if (blockedAtCenter && blockedAtTop)
            {
                return true; 
            }

            return false;
        }

        private static bool IsSegmentBlockedBySolidGeometry(Vector3 from, Vector3 to, int layerMask, MouthDogAI dog, PlayerControllerB player)
        {
            Vector3 dir = to - from;
            float dist = dir.magnitude;
            // Segments under 5 cm count as clear, which also avoids normalizing a near-zero
            // vector.
            if (dist < 0.05f) return false;

            RaycastHit[] hits = Physics.RaycastAll(from, dir.normalized, dist, layerMask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
                return false;

            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || c.isTrigger) continue;

                // Ignore dog's own rigidbody/colliders and player's own colliders (hair, items, etc.)
                if (c.transform.IsChildOf(dog.transform) || c.transform.IsChildOf(player.transform))
                    continue;

                // Also ignore other AI bodies and players
                if (c.GetComponentInParent<EnemyAI>() != null || c.GetComponentInParent<PlayerControllerB>() != null)
                    continue;

                // Ray hit a rigid physical wall, floor, ceiling, door, or unyielding obstacle that stops line-of-sight!
                return true;
            }

            return false;
        }

        private static bool IsPlayerInTooTightSpotForDog(MouthDogAI dog, PlayerControllerB player)
        {
            StartOfRound sor = StartOfRound.Instance;
            int mask = sor != null ? sor.collidersAndRoomMaskAndDefault : 257;
            Vector3 playerPos = player.transform.position;
            Vector3 playerCenterPos = playerPos + Vector3.up * 0.8f;

            // The snap radius is at least 0.5 m. The default 1.65 searches up to 3.3 m for the
            // nearest NavMesh point.
            float snapRadius = Mathf.Max(0.5f, SmartEyelessDogsPlugin.MaxReachableNavMeshDistance.Value);

            // CHECK 1: NAVMESH REACH DISTANCE (Solves "Oh, You Thought You Were Safe" Elevated Surfaces & "Genius, What Floor" Under Floor/Raised Geometry)
            // If a player is on a ladder, inside a closet hole, crawling under furniture/props, or under an elevated counter/bed platform,
            // the nearest walkable dog NavMesh point is far below/outside their feet/core or horizontally disconnected.
            if (NavMesh.SamplePosition(playerPos, out NavMeshHit navHit, snapRadius * 2f, dog.agent != null ? dog.agent.areaMask : NavMesh.AllAreas))
            {
                float horizDist = Vector2.Distance(new Vector2(playerPos.x, playerPos.z), new Vector2(navHit.position.x, navHit.position.z));
                float verticalDist = Mathf.Abs(playerPos.y - navHit.position.y);

                // If the dog's NavMesh is separated from the player's position by more than the reach radius horizontally,
                // OR if the player is floating/stuck inside a ceiling separation layer (vertical gap > 1.75m project height),
                // the dog cannot physically walk up to them or into their position to bite them.
                if (horizDist > snapRadius || verticalDist > 1.75f)
                {
                    return true; // Block the bite: Player is wedged in an unreachable NavMesh region
                }
            }
            else
            {
                // No NavMesh available within 2x snap radius: player is atop a massive prop/obstacle or deep off-NavMesh.
                return true;
            }

            // CHECK 2: VOLUMETRIC PERPENDICULAR DOG-BODY WIDTH CLEARANCE (Solves "Big Cheese" Armored Narrow Columns)
            // Instead of a spherical radius check (which allows the dog's body to clip next to you as long as its head is visible),
            // we cast orthogonal perpendicular rays (left/right/forward/back) from the player's center of mass and from a point on the dog's approach path.
            // If opposing walls are narrower than the dog's body diameter (2x clearance), the dog's body physically cannot touch the player!
            float dogRadius = Mathf.Max(0.25f, SmartEyelessDogsPlugin.MinDogClearanceRadius.Value);
            float minGapRequired = dogRadius * 2f; // e.g., 0.75f * 2 = 1.5m wide tunnel required!

            // From dog's mouth/body center horizontally towards player's center-of-mass (0.8f)
            Vector3 dogCenter = dog.transform.position + Vector3.up * 0.8f;
            // Under 10 cm of horizontal separation there is no usable approach direction, so the
            // lateral checks are skipped.
            Vector3 horizToPlayerDir = playerCenterPos - dogCenter;
            horizToPlayerDir.y = 0f;

            if (horizToPlayerDir.sqrMagnitude > 0.01f)
            {
                Vector3 playerHorizontalAxis = horizToPlayerDir.normalized;
                // This rotates the approach direction 90 degrees in the X/Z plane, (x, z) to (z,
                // -x).
                Vector3 playerLateralAxis = new Vector3(playerHorizontalAxis.z, 0f, -playerHorizontalAxis.x); // 90 degree orthogonal axis

                // Cast lateral axis through player's center-of-mass (torso). Measures total left-to-right clear span.
                float gapWidthAtCenter = MeasureClearGapWidth(playerCenterPos, playerLateralAxis, minGapRequired, mask, dog, player);
                // Cast lateral axis through a point on the approach path, 70% of the way from the dog toward the player.
                Vector3 approachPathPos = Vector3.Lerp(dogCenter, playerCenterPos, 0.7f);
                float gapWidthOnApproach = MeasureClearGapWidth(approachPathPos, playerLateralAxis, minGapRequired, mask, dog, player);

                if (gapWidthAtCenter < minGapRequired || gapWidthOnApproach < minGapRequired)
                {
                    return true; // Player body core is squeezed inside a column or opposing walls narrower than dog body width!
                }
            }

            // Casting horizontal axes around the player
            Vector3[] castDirs = new Vector3[]
            {
                Vector3.forward,                     // X/Z plane
                Vector3.right,                       // X/Z plane
                new Vector3(0.7071f, 0f, 0.7071f),    // Diagonal X/Z plane
                new Vector3(0.7071f, 0f, -0.7071f),   // Diagonal X/Z plane
            };

            // Each axis is measured both ways, so four axes cover eight directions around the
            // player's center.
            int blockedDirections = 0;

            foreach (Vector3 dir in castDirs)
            {
                float horizGap = MeasureClearGapWidth(playerCenterPos, dir, minGapRequired, mask, dog, player);
                // Walls must be found on both opposite sides for this to count. The threshold is
                // 0.75 of the required gap, which is 1.125 m at the default radius, and is looser
                // than the lateral check above.
                if (horizGap < minGapRequired * 0.75f)
                {
                    blockedDirections++;
                }
            }

            // If a player is squeezed in a gap where at least one horizontal plane is severely constricted
            // (and they are disconnected from the dog), the dog cannot fit its body to eat them.
            if (blockedDirections >= 1)
            {
                float distH = Vector2.Distance(new Vector2(dog.transform.position.x, dog.transform.position.z), new Vector2(playerPos.x, playerPos.z));
                // A constricted player can still be bitten by a dog already standing close. At the
                // default radius, only dogs more than 1.05 m away horizontally are stopped.
                if (distH > dogRadius * 1.4f)
                {
                    return true; // Blocked by narrow horizontal geometry!
                }
            }

            return false; // Safe! Player is in open space or reachable by NavMesh.
        }

        private static float MeasureClearGapWidth(Vector3 origin, Vector3 axis, float maxCheckDistance, int layerMask, MouthDogAI dog, PlayerControllerB player)
        {
            // Measure distance to first solid ship wall/floor/ceiling in both orthogonal directions
            float leftDist = CastNearestSolidDistance(origin, axis, maxCheckDistance, layerMask, dog, player);
            float rightDist = CastNearestSolidDistance(origin, -axis, maxCheckDistance, layerMask, dog, player);
            return leftDist + rightDist;
        }

        private static float CastNearestSolidDistance(Vector3 origin, Vector3 dir, float maxDist, int layerMask, MouthDogAI dog, PlayerControllerB player)
        {
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, maxDist, layerMask, QueryTriggerInteraction.Ignore);
            // With no qualifying hit, the full check distance is returned.
            float nearest = maxDist;

            // RaycastAll results are unordered, so the minimum is tracked explicitly.
            if (hits == null) return nearest;

            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || c.isTrigger) continue;

                // Ignore dog/player colliders
                if (c.transform.IsChildOf(dog.transform) || c.transform.IsChildOf(player.transform))
                    continue;

                // Also ignore other AI bodies (so dog crowds don't artificially tighten gaps)
                if (c.GetComponentInParent<EnemyAI>() != null || c.GetComponentInParent<PlayerControllerB>() != null)
                    continue;

                if (hits[i].distance < nearest)
                {
                    nearest = hits[i].distance;
                }
            }

            return nearest;
        }

        // ==========================================
        // PATCH 2: Ship Entrance Cap & Outside Crowding
        // ==========================================
        private static bool IsPositionInsideShip(Vector3 position)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return false;

            if (sor.shipInnerRoomBounds != null)
            {
                Bounds b = sor.shipInnerRoomBounds.bounds;
                // Collider.bounds is a world-space axis-aligned box, and a hit in either box
                // counts as inside.
                if (b.Contains(position)) return true;
            }

            if (sor.shipStrictInnerRoomBounds != null)
            {
                if (sor.shipStrictInnerRoomBounds.bounds.Contains(position))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The first pass lets dogs already in the roster keep their slot while they are still
        /// inside. The second pass fills any free slots in the order FindObjectsOfType returns.
        /// Dogs that left, died or were destroyed drop out because the set is rebuilt on every
        /// call.
        /// </summary>
        private static void RefreshDogsInsideShipRoster()
        {
            _lastShipCountUpdateTime = Time.time;
            // A negative config value is treated as 0.
            int cap = Mathf.Max(0, SmartEyelessDogsPlugin.MaxDogsInsideShip.Value);

            MouthDogAI[] allDogs = UnityEngine.Object.FindObjectsOfType<MouthDogAI>();
            if (allDogs == null || allDogs.Length == 0)
            {
                DogsInsideShipIds.Clear();
                return;
            }

            HashSet<int> retained = new HashSet<int>();
            for (int i = 0; i < allDogs.Length; i++)
            {
                MouthDogAI dog = allDogs[i];
                if (dog == null || dog.isEnemyDead) continue;

                int id = dog.GetInstanceID();
                if (DogsInsideShipIds.Contains(id))
                {
                    if (dog.isInsidePlayerShip || IsPositionInsideShip(dog.transform.position))
                    {
                        // The guard keeps the roster no larger than the cap, even if the cap was
                        // lowered while dogs were inside.
                        if (retained.Count < cap) retained.Add(id);
                    }
                }
            }

            if (retained.Count < cap)
            {
                for (int i = 0; i < allDogs.Length; i++)
                {
                    MouthDogAI dog = allDogs[i];
                    if (dog == null || dog.isEnemyDead) continue;
                    int id = dog.GetInstanceID();
                    if (retained.Contains(id)) continue;

                    if (dog.isInsidePlayerShip || IsPositionInsideShip(dog.transform.position))
                    {
                        retained.Add(id);
                        if (retained.Count >= cap) break;
                    }
                }
            }

            DogsInsideShipIds.Clear();
            foreach (int id in retained) DogsInsideShipIds.Add(id);
        }

        private static bool IsDogAllowedInsideShip(MouthDogAI dog)
        {
            int cap = Mathf.Max(0, SmartEyelessDogsPlugin.MaxDogsInsideShip.Value);
            // A cap of 0 or below admits no dog, so every dog is held outside and none can bite a
            // player who is inside the ship.
            if (cap <= 0) return false;

            int id = dog.GetInstanceID();
            if (DogsInsideShipIds.Contains(id)) return true;

            // A dog outside the roster is allowed only while the roster, as of the last refresh,
            // still has a free slot.
            return DogsInsideShipIds.Count < cap;
        }

        [HarmonyPatch("DoAIInterval")]
        [HarmonyPostfix]
        public static void DoAIInterval_Postfix(MouthDogAI __instance)
        {
            if (__instance == null || __instance.isEnemyDead) return;
            // DoAIInterval always refreshes, without the throttle, so the roster is current before
            // the cap is enforced.
            RefreshDogsInsideShipRoster();
            EnforceShipEntryCap(__instance);
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        public static void Update_Postfix(MouthDogAI __instance)
        {
            if (__instance == null || __instance.isEnemyDead) return;

            // Update runs for every dog on every frame, so the scene-wide search is throttled.
            // With 4 dogs at 60 fps, this cuts about 240 searches a second to about 10, plus one
            // per AI interval.
            if (Time.time - _lastShipCountUpdateTime > 0.1f)
            {
                RefreshDogsInsideShipRoster();
            }
            EnforceShipEntryCap(__instance);
        }

        private static void EnforceShipEntryCap(MouthDogAI dog)
        {
            if (IsDogAllowedInsideShip(dog)) return;

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;

            Vector3 exteriorCrowdPos = GetExteriorDoorwayCrowdPosition(dog, sor);
            // dog.destination and the agent's own destination are checked separately, because
            // either may still point into the ship.
            if (IsPositionInsideShip(dog.destination))
            {
                dog.destination = exteriorCrowdPos;
                // SetDestination requires an agent placed on a NavMesh. Only the owner drives the
                // agent under Netcode.
                if (dog.agent != null && dog.agent.isOnNavMesh && dog.IsOwner)
                {
                    dog.agent.SetDestination(exteriorCrowdPos);
                }
            }

            if (dog.agent != null && dog.agent.isOnNavMesh && IsPositionInsideShip(dog.agent.destination))
            {
                if (dog.IsOwner)
                {
                    dog.agent.SetDestination(exteriorCrowdPos);
                }
            }

            // isInsidePlayerShip is cleared on every peer, but only the owner moves the agent.
            if (dog.isInsidePlayerShip || IsPositionInsideShip(dog.transform.position))
            {
                dog.isInsidePlayerShip = false;
                // An active lunge is ended through the private fields: inLunge is set false,
                // endingLunge true and lungeCooldown 0.5 s. Each field is checked for null before
                // use.
                if (InLungeField != null && (bool)InLungeField.GetValue(dog))
                {
                    InLungeField.SetValue(dog, false);
                    if (EndingLungeField != null) EndingLungeField.SetValue(dog, true);
                    if (LungeCooldownField != null) LungeCooldownField.SetValue(dog, 0.5f);
                }

                if (dog.agent != null && dog.agent.isOnNavMesh && dog.IsOwner)
                {
                    // The path and velocity are cleared before Warp. The destination is set after
                    // Warp so the new path starts from the outside position.
                    dog.agent.ResetPath();
                    dog.agent.velocity = Vector3.zero;
                    // The dog is warped only when a NavMesh point lies within 4 m of the crowd
                    // spot. Otherwise it keeps its position and is only sent a destination.
                    if (NavMesh.SamplePosition(exteriorCrowdPos, out NavMeshHit navHit, 4.0f, NavMesh.AllAreas))
                    {
                        dog.agent.Warp(navHit.position);
                    }
                    dog.agent.SetDestination(exteriorCrowdPos);
                }

                if (SmartEyelessDogsPlugin.DebugLogging.Value)
                {
                    SmartEyelessDogsPlugin.Log.LogInfo($"[SmartEyelessDogs] Held Dog #{dog.GetInstanceID()} outside the ship doorway (ship already at max capacity: {SmartEyelessDogsPlugin.MaxDogsInsideShip.Value}).");
                }
            }
        }

        private static Vector3 GetExteriorDoorwayCrowdPosition(MouthDogAI dog, StartOfRound sor)
        {
            Vector3 outsideDoorPos = sor.outsideDoorPosition != null ? sor.outsideDoorPosition.position : (sor.shipDoorNode != null ? sor.shipDoorNode.position : sor.transform.position);
            Vector3 shipCenterIn = sor.middleOfShipNode != null ? sor.middleOfShipNode.position : (sor.shipInnerRoomBounds != null ? sor.shipInnerRoomBounds.bounds.center : sor.transform.position);

            Vector3 awayFromShip = outsideDoorPos - shipCenterIn;
            awayFromShip.y = 0f;
            // If the door and the ship center coincide horizontally, -right of the ship transform
            // is used as the outward direction.
            if (awayFromShip.sqrMagnitude < 0.01f) awayFromShip = -sor.transform.right;
            else awayFromShip.Normalize();

            Vector3 lateralSpread = new Vector3(awayFromShip.z, 0f, -awayFromShip.x);
            // Each dog gets a fixed slot from its instance ID, which can be negative. For example,
            // ID 12345 gives 12345 % 5 = 0, so the lateral offset is -1.7 m, and 12345 % 3 = 0, so
            // the distance is 1.6 m. Lateral slots run from -1.7 to +1.7 m and distances are 1.6,
            // 2.15 or 2.7 m, so dogs whose IDs match mod 15 share a spot.
            int absoluteInstanceId = Mathf.Abs(dog.GetInstanceID());
            float offsetLateral = (absoluteInstanceId % 5 - 2) * 0.85f; 
            float offsetDistance = 1.6f + (absoluteInstanceId % 3) * 0.55f;

            Vector3 crowdTarget = outsideDoorPos + awayFromShip * offsetDistance + lateralSpread * offsetLateral;

            if (sor.shipInnerRoomBounds != null)
            {
                // A slot that lands inside the room bounds is pushed 2.5 m further out along the
                // same lateral offset.
                if (sor.shipInnerRoomBounds.bounds.Contains(crowdTarget))
                {
                    crowdTarget = outsideDoorPos + awayFromShip * (offsetDistance + 2.5f) + lateralSpread * offsetLateral;
                }
            }

            // The point is snapped to the NavMesh within 5 m. If nothing is found, the raw point
            // is returned and may lie off the mesh.
            if (NavMesh.SamplePosition(crowdTarget, out NavMeshHit navHit, 5.0f, NavMesh.AllAreas))
            {
                return navHit.position;
            }

            return crowdTarget;
        }

        // ==========================================
        // PATCH 3: Ship Soundproofing & Acoustic Muffling
        // ==========================================
        [HarmonyPatch("DetectNoise")]
        [HarmonyPrefix]
        public static bool DetectNoise_Prefix(MouthDogAI __instance, Vector3 noisePosition, ref float noiseLoudness, int timesNoisePlayedInOneSpot, int noiseID)
        {
            // noiseLoudness is by ref, so a scaled value reaches the original DetectNoise when
            // this returns true.
            if (__instance == null || __instance.isEnemyDead || !SmartEyelessDogsPlugin.MuffleShipInteriorNoises.Value)
                return true;

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return true;

            if (!IsPositionInsideShip(noisePosition))
            {
                return true;
            }

            // Only position decides this, not the isInsidePlayerShip flag.
            if (IsPositionInsideShip(__instance.transform.position))
            {
                return true;
            }

            if (!sor.hangarDoorsClosed && HasOpenDoorwayAcousticPath(__instance.transform.position, noisePosition))
            {
                return true; 
            }

            // The multiplier is clamped to 0..1, and anything at or below 0.001 drops the noise
            // outright.
            float mult = Mathf.Clamp01(SmartEyelessDogsPlugin.ShipWallMuffleMultiplier.Value);
            if (mult <= 0.001f)
            {
                if (SmartEyelessDogsPlugin.DebugLogging.Value)
                {
                    SmartEyelessDogsPlugin.Log.LogInfo($"[SmartEyelessDogs] Blocked ship interior noise from reaching Dog #{__instance.GetInstanceID()} outside ship hull.");
                }
                return false;
            }

            noiseLoudness *= mult;
            // Muffled noises below 0.1 are dropped rather than passed on. At 0.25, a loudness of
            // 0.6 becomes 0.15 and is heard, while 0.3 becomes 0.075 and is dropped.
            if (noiseLoudness < 0.1f)
            {
                return false;
            }

            return true;
        }

        private static bool HasOpenDoorwayAcousticPath(Vector3 dogPos, Vector3 noisePos)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.hangarDoorsClosed) return false;

            int layerMask = sor.collidersAndRoomMaskAndDefault;
            Vector3 dogEyePos = dogPos + Vector3.up * 1.2f;
            Vector3 noisePosCenter = noisePos + Vector3.up * 0.5f;

            // DIRECT LINE-OF-HEARING CHECK
            if (!Physics.Linecast(dogEyePos, noisePosCenter, layerMask, QueryTriggerInteraction.Ignore))
            {
                // Any collider in the mask breaks this line. Dog and player colliders are not
                // skipped here as they are for bites.
                return true;
            }

            // This prefers shipDoorNode, while the crowd position prefers outsideDoorPosition.
            Transform doorNode = sor.shipDoorNode != null ? sor.shipDoorNode : sor.outsideDoorPosition;
            if (doorNode == null) return false;

            Vector3 doorPos = doorNode.position;
            Vector3 shipCenterIn = sor.middleOfShipNode != null ? sor.middleOfShipNode.position : (sor.shipInnerRoomBounds != null ? sor.shipInnerRoomBounds.bounds.center : sor.transform.position);
            // The vector points from the ship center to the door, so the hearing cone opens
            // outward from the doorway.
            Vector3 outwardDoorDir = doorPos - shipCenterIn;
            outwardDoorDir.y = 0f;
            if (outwardDoorDir.sqrMagnitude < 0.01f) return false;
            outwardDoorDir.Normalize();

            Vector3 dogToDoor = dogPos - doorPos;
            float distToDoor = dogToDoor.magnitude;

            // The 8.5 m limit is measured in 3D before the vector is flattened.
            if (distToDoor > 8.5f) return false;

            dogToDoor.y = 0f;
            // A dog within 10 cm of the door horizontally always hears.
            if (dogToDoor.sqrMagnitude < 0.01f) return true;

            float angleFromDoor = Vector3.Angle(outwardDoorDir, dogToDoor.normalized);
            // The default 65 gives a 130 degree cone. Values of 180 or more admit every dog within
            // 8.5 m.
            return angleFromDoor <= SmartEyelessDogsPlugin.ShipDoorHearingConeAngle.Value;
        }
    }
}
