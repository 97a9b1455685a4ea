/*
 * Drives a Session through text commands to check how Gang Beast brains pick targets, punch,
 * cheer, wander and separate. Each test spawns beasts and moves the player with commands, then
 * steps frames through Count, which keeps the chosen beasts' balls in floor contact. Punching is
 * read from the hands asking for stay-collision checks, and cheering from the head mesh's happy
 * blend shape. Every Session is disposed by its using declaration at the end of its test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using UnityEngine;
using Xunit;

namespace GangBeastsAI.Tests
{
    public class AiTests
    {
        /// <summary>
        /// Prefix of the settings path handed to the "set" command; each test changes a rule before
        /// spawning, so it applies from the beast's first frame.
        /// </summary>
        private const string Rules = "Beast & Waves Rules/";

        // Runs n frames, holding the first beasts' balls on the floor, and counts the frames where the check holds.
        private static int Count(Session s, int frames, Func<bool> check, int grounded = 1)
        {
            int seen = 0;
            for (int i = 0; i < frames; i++)
            {
                // Beasts are numbered from 1, so grounded = 2 keeps both of the first two beasts
                // on the floor for every step.
                for (int n = 1; n <= grounded; n++) s.Run($"contact {n} ball floor 1 stay 1");
                // The check runs after the contacts are sent; with a check that always returns
                // false, Count only advances time.
                if (check()) seen++;
            }
            return seen;
        }

        /// <summary>
        /// A beast counts as punching if either hand asks for a stay-collision check on at least
        /// one frame of the window.
        /// </summary>
        private static bool Punches(Session s, GangBeastBrain b, int frames, int grounded = 1) => Count(s, frames,
            () => b.NeedsStayCollisionCheck(BeastLimbRole.LeftHand) || b.NeedsStayCollisionCheck(BeastLimbRole.RightHand), grounded) > 0;

        /// <summary>
        /// First throws if no renderer in the beast uses the head mesh, so the call needs a fully
        /// built beast.
        /// </summary>
        private static float Happy(GangBeastBrain b) => b.RootTransform.GetComponentsInChildren<SkinnedMeshRenderer>()
            .First(r => r.sharedMesh == GangBeastsAssets.HeadMesh).GetBlendShapeWeight(GangBeastsAssets.BlendHappy);

        [Fact]
        public void BeastTargetsPlayerAndPunchesOnceInReach()
        {
            using var s = new Session();
            s.Run("menu Spawn Gang Beast");
            var b = s.Beast(1);
            // 2.2 m away is beyond the 1.55 m reach.
            Assert.False(Punches(s, b, 60));
            Assert.True(b.IsTargetingPlayer);
            // Moves the player into reach, so the same target must now draw a punch within 200
            // frames.
            s.Run("player 0 1.6 1.4");
            Assert.True(Punches(s, b, 200));
            Assert.True(b.IsTargetingPlayer);
        }

        [Theory]
        [InlineData("FreeForAll", false)]
        [InlineData("GangBeastsBrawl", true)]
        public void NearerBeastWinsOverPlayerOnlyForRivals(string team, bool targetsPlayer)
        {
            using var s = new Session();
            // Beast 2 stands 1.2 m in front of beast 1, the player 6.2 m away.
            s.Run($"set {Rules}Team Mode {team}", "menu Spawn Gang Beast", "player 0 1.6 -1.2", "menu Spawn Gang Beast", "player 0 1.6 -4");
            var b = s.Beast(1);
            bool punched = Punches(s, b, 150, 2);
            Assert.Equal(targetsPlayer, b.IsTargetingPlayer);
            // The punch and the player target exclude each other, because the player is far beyond
            // reach.
            Assert.Equal(!targetsPlayer, punched);
        }

        [Theory]
        [InlineData("menu Spawn Gang Beast")]
        [InlineData("npc 0 1")]
        public void BodyguardLeavesPlayerAloneButFightsRivalAndNpc(string rival)
        {
            using var s = new Session();
            s.Run("menu Spawn Friendly Bodyguard");
            var g = s.Beast(1);
            Assert.False(Punches(s, g, 120));
            Assert.False(g.IsTargetingPlayer);
            // The rival is either a second Gang Beast or an NPC.
            s.Run(rival);
            // The NPC list is refreshed every 3 s.
            Assert.True(Punches(s, g, 300));
            Assert.False(g.IsTargetingPlayer);
        }

        [Theory]
        [InlineData("AuthenticGangBeastsFOV", "6", false)]
        [InlineData("FullArenaAwareness", "6", true)]
        [InlineData("AuthenticGangBeastsFOV", "4.7", true)]
        public void TargetBehindNeedsRearRangeOrFullArena(string style, string playerZ, bool targeted)
        {
            using var s = new Session();
            // The beast at z 2.2 faces the origin: z 6 is 3.8 m behind it (rear range 3 m), z 4.7 is 2.5 m.
            s.Run($"set {Rules}AI Vision / Range {style}", "menu Spawn Gang Beast", $"player 0 1.6 {playerZ}", "frames 45");
            Assert.Equal(targeted, s.Beast(1).IsTargetingPlayer);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RagdolledPlayerIsDroppedWithACheer(bool stopTargeting)
        {
            using var s = new Session();
            s.Run($"set {Rules}Stop Targeting KO Player {stopTargeting}", "menu Spawn Gang Beast");
            var b = s.Beast(1);
            Count(s, 45, () => false);
            Assert.True(b.IsTargetingPlayer);
            RagdollPlayerBridge.RagdollPlayerRig(Player.RigManager);
            Count(s, 30, () => false);
            // Sampled 30 frames after the ragdoll, during the knocked-out grace.
            bool cheers = Happy(b) > 50f;
            // Past the 3 s knocked-out grace the search must still pass over the downed player.
            int targeting = Count(s, 300, () => b.IsTargetingPlayer);
            // Without the stop rule, the player stays the target on all 300 frames.
            Assert.Equal(stopTargeting ? 0 : 300, targeting);
            Assert.Equal(stopTargeting, cheers);
        }

        [Fact]
        public void BeastWithoutTargetWandersThenSits()
        {
            using var s = new Session();
            s.Run("menu Spawn Friendly Bodyguard");
            var g = s.Beast(1);
            var states = new List<FemurActorState> { g.State };
            for (int i = 0; i < 1800; i++)
            {
                s.Run("contact 1 ball floor 1 stay 1");
                // Only changes are appended, so the list holds the sequence of distinct states.
                if (g.State != states[^1]) states.Add(g.State);
            }
            // Take(3) checks only the first three transitions; any later order passes as long as
            // Idle appears.
            Assert.Equal(new[] { FemurActorState.Stand, FemurActorState.Run, FemurActorState.Stand }, states.Take(3));
            Assert.Contains(FemurActorState.Idle, states);
        }

        [Fact]
        public void BeastsStandingTogetherSteerApart()
        {
            using var s = new Session();
            // Two bodyguards (no target) 0.5 m apart on x.
            s.Run("player -0.25 1.6 0", "menu Spawn Friendly Bodyguard", "player 0.25 1.6 0", "menu Spawn Friendly Bodyguard");
            // Twenty grounded frames give the balls and chests time to gain measurable velocity.
            Count(s, 20, () => false, 2);
            // The balls roll apart (RawDirection) and the chests, facing -z, turn to the steered Direction: -x and +x.
            Assert.True(s.Beast(1).BallRb.velocity.x < -0.1f && s.Beast(1).ChestRb.angularVelocity.y > 0.1f);
            Assert.True(s.Beast(2).BallRb.velocity.x > 0.1f && s.Beast(2).ChestRb.angularVelocity.y < -0.1f);
        }
    }
}
