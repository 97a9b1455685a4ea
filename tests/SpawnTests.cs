/*
 * Checks how a beast is spawned and how many can exist at once. One spawn must produce 20 uniquely
 * named rigidbodies, 19 internal joints, and a limb sensor and ImpactProperties on every part, all
 * registered in GangBeastBrain's lookups. Other tests cover grip objects per coverage setting, the
 * Max Active Beasts limit and clearing, gang and colour assignment, double-tap quick spawn, the
 * loaded asset pack, mass knockout, and physics quality applied to beasts already spawned.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace GangBeastsAI.Tests
{
    public class SpawnTests
    {
        /// <summary>
        /// Takes the first official colour whose name contains the given text. First throws if no
        /// colour matches.
        /// </summary>
        private static Color Palette(string name) => GangBeastsAssets.OfficialColors.First(c => c.Name.Contains(name)).Color;

        /// <summary>
        /// Reads the shared material colour of the first skinned mesh under the beast, inactive
        /// children included.
        /// </summary>
        private static Color Jelly(GangBeastBrain b) => b.RootTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMaterial.color;

        [Fact]
        public void SpawnJoinsPartsJointsSensorsAndLookups()
        {
            using var s = new Session();
            Assert.Contains("Spawned beast", s.Run("menu Spawn Gang Beast"));
            var b = s.Beast(1);
            var root = b.RootTransform;
            var rbs = root.GetComponentsInChildren<Rigidbody>(true);
            Assert.Equal(20, rbs.Length);
            Assert.Equal(20, rbs.Select(r => r.name).Distinct().Count());
            // Every part's rigidbody must resolve back to this same beast through the lookup.
            Assert.All(rbs, r => Assert.True(GangBeastBrain.TryGetBeastByRigidbody(r, out var o) && o == b));
            var joints = root.GetComponentsInChildren<ConfigurableJoint>(true);
            Assert.Equal(19, joints.Length);
            // There is one joint fewer than bodies, and each joint's connected body is one of this
            // beast's own rigidbodies.
            Assert.All(joints, j => Assert.Contains(j.connectedBody, rbs));
            Assert.Equal(20, root.GetComponentsInChildren<GangBeastLimbSensor>(true).Length);
            var impacts = root.GetComponentsInChildren<ImpactProperties>(true);
            Assert.Equal(20, impacts.Length);
            Assert.All(impacts, i => Assert.True(GangBeastBrain.TryGetBeastByImpact(i, out var o) && o == b));
            Assert.NotNull(b.BallRb);
            // The spawn turns off collision between the chest and the head.
            Assert.True(Physics.GetIgnoreCollision(b.ChestRb.GetComponent<Collider>(), b.HeadRb.GetComponent<Collider>()));
            Assert.Same(b, GangBeastBrain.ActiveBeasts.Single());
        }

        [Theory]
        [InlineData("Essential4Limbs", 4)]
        [InlineData("SmartCore8Limbs", 8)]
        [InlineData("FullBody16Limbs", 16)]
        public void GripsFollowCoverage(string coverage, int grips)
        {
            using var s = new Session();
            s.Run($"set Performance & Physics/VR Grip Coverage {coverage}", "menu Spawn Gang Beast");
            // The number of objects named GripObjectName must equal the count in the coverage
            // name: 4, 8 or 16.
            Assert.Equal(grips, s.Beast(1).RootTransform.GetComponentsInChildren<Transform>(true).Count(t => t.name == BeastGrips.GripObjectName));
        }

        [Fact]
        public void FullRosterRefusesUntilCleared()
        {
            using var s = new Session();
            string log = s.Run("set Performance & Physics/Max Active Beasts 2", "menu Spawn Brawl Squad (4x)");
            Assert.Equal(2, GangBeastBrain.ActiveBeasts.Count);
            // Splitting on the phrase gives one more piece than there are matches. Two refused
            // spawns out of four therefore yield three pieces, and minus one gives 2.
            Assert.Equal(2, log.Split("Spawn refused").Length - 1);
            // The rigidbody is kept before clearing so that the removal of its lookup entry can be
            // checked afterwards.
            var rb = s.Beast(1).HipsRb;
            s.Run("menu Clear All Gang Beasts");
            Assert.Empty(GangBeastBrain.ActiveBeasts);
            // These compare with Unity's overloaded ==, which is true for destroyed beasts.
            Assert.True(s.Beast(1) == null && s.Beast(2) == null);
            Assert.False(GangBeastBrain.TryGetBeastByRigidbody(rb, out _));
            s.Run("menu Spawn Gang Beast");
            // Clearing frees the roster, so a new spawn is accepted under the same limit of 2.
            Assert.Single(GangBeastBrain.ActiveBeasts);
        }

        [Fact]
        public void TeamModeAndExplicitGang()
        {
            using var s = new Session();
            s.Run("set Beast & Waves Rules/Team Mode GangBeastsBrawl", "menu Spawn Gang Beast",
                "set Beast & Waves Rules/Team Mode FreeForAll", "menu Spawn Gang Beast", "menu Spawn Friendly Bodyguard");
            // Brawl mode gives gang 0 and free-for-all gives -1. The bodyguard gets gang 1 and, as
            // the next assertion shows, the blue palette colour.
            Assert.Equal(new[] { 0, -1, 1 }, new[] { s.Beast(1).GangId, s.Beast(2).GangId, s.Beast(3).GangId });
            Assert.Equal(Palette("BLUE"), Jelly(s.Beast(3)));
            s.Run("menu Start Waves Mode (5 Waves!)");
            Assert.Equal(0, s.Beast(4).GangId);
            // A waves enemy spawned while beasts already exist takes gang 0 and is flagged as a
            // wave enemy.
            Assert.True(s.Beast(4).IsWaveEnemy);
            // An explicit gang forces its colour over the chosen one: 1 blue, 0 red.
            var blue = GangBeastBuilder.SpawnBeast(Vector3.zero, Quaternion.identity, null, BeastColorChoice.Red, null, null, 1, false);
            var red = GangBeastBuilder.SpawnBeast(Vector3.zero, Quaternion.identity, null, BeastColorChoice.Blue, null, null, 0, false);
            Assert.Equal((1, Palette("BLUE")), (blue.GangId, Jelly(blue)));
            Assert.Equal((0, Palette("RED")), (red.GangId, Jelly(red)));
        }

        [Fact]
        public void DoubleTapLeftASpawnsOncePerPair()
        {
            using var s = new Session();
            s.Run("press a a");
            Assert.Empty(GangBeastBrain.ActiveBeasts);
            s.Run("set Beast & Waves Rules/Double-Tap Left A QuickSpawn true", "press a a");
            // With the option off, the same pair of presses spawned nothing. With it on, the pair
            // spawns exactly one beast.
            Assert.Single(GangBeastBrain.ActiveBeasts);
            s.Run("press a");
            // A third press right after a pair does not spawn again, because that pair has already
            // been used.
            Assert.Single(GangBeastBrain.ActiveBeasts);
            // 0.46 s after the last press is past the 0.32 s window.
            s.Run("frames 40", "press a");
            Assert.Single(GangBeastBrain.ActiveBeasts);
            // The press at 172 is outside the window of the earlier press, so it starts a new
            // pair, and this press completes it.
            s.Run("press a");
            Assert.Equal(2, GangBeastBrain.ActiveBeasts.Count);
        }

        [Fact]
        public void PackYieldsSkeletonBlendShapesAndClips()
        {
            using var s = new Session();
            Assert.True(GangBeastsAssets.IsLoaded);
            var nodes = GangBeastsAssets.SkeletonNodes;
            Assert.Contains(nodes, n => n.Name == "actor_ball_collider");
            // Each body bone index and the head bone index must point inside the skeleton node
            // list.
            Assert.All(GangBeastsAssets.BodyBoneNodeIndices.Append(GangBeastsAssets.HeadBoneNodeIndex), i => Assert.InRange(i, 0, nodes.Count - 1));
            int[] blends = { GangBeastsAssets.BlendAngry, GangBeastsAssets.BlendHappy, GangBeastsAssets.BlendShock,
                GangBeastsAssets.BlendBlink, GangBeastsAssets.BlendSquint, GangBeastsAssets.BlendNervous };
            Assert.All(blends, i => Assert.True(i >= 0));
            // All six expression blend shapes must be found, shown by indices at 0 or above, and
            // they must be distinct.
            Assert.Equal(6, blends.Distinct().Count());
            Assert.All(new[] { GangBeastsAssets.GetRandomPunchClip(true), GangBeastsAssets.GetRandomPunchClip(false),
                GangBeastsAssets.GetRandomSwingClip(), GangBeastsAssets.GetRandomKOClip(), GangBeastsAssets.GetRandomAttackVoice(),
                GangBeastsAssets.GetRandomLaughVoice(), GangBeastsAssets.GetRandomHurtVoice() }, Assert.NotNull);
            Assert.NotNull(GangBeastsAssets.BodyMesh);
            Assert.NotNull(GangBeastsAssets.HeadMesh);
        }

        [Fact]
        public void KnockOutAllBeasts()
        {
            using var s = new Session();
            // The two frames let both beasts run before the menu knocks them out.
            s.Run("menu Spawn Gang Beast", "menu Spawn Gang Beast", "frames 2", "menu Knock Out All Beasts");
            Assert.All(GangBeastBrain.ActiveBeasts, b => Assert.Equal(FemurActorState.Unconscious, b.State));
            // Knocking out leaves the beasts in place, so the count stays at 2.
            Assert.Equal(2, GangBeastBrain.ActiveBeasts.Count);
        }

        [Fact]
        public void PhysicsQualityReachesSpawnedBeast()
        {
            using var s = new Session();
            s.Run("menu Spawn Gang Beast");
            // Beasts spawn with 8 solver iterations under the default quality.
            Assert.All(s.Beast(1).RootTransform.GetComponentsInChildren<Rigidbody>(true), r => Assert.Equal(8, r.solverIterations));
            s.Run("set Performance & Physics/Physics Quality PotatoMaxFPS");
            // Changing the preset changes the solver and velocity iterations of a beast that
            // already exists to 4 each, with no respawn.
            Assert.All(s.Beast(1).RootTransform.GetComponentsInChildren<Rigidbody>(true), r => Assert.Equal((4, 4), (r.solverIterations, r.solverVelocityIterations)));
        }
    }
}
