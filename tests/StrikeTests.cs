/*
 * Checks punches between beasts, the player and NPCs. For beast punches on the player it covers
 * the Player Ragdoll Settings: whether a punch ragdolls the player, knockout buildup, knockback
 * and health damage, the grace after waking, the ways to stand up, and arm-only ragdoll. It also
 * covers hard player punches, weapon and explosive attacks on beasts, the mortal setting, beast
 * punches reaching an NPC, gang-filtered damage between beasts, and a beast grabbing and throwing
 * a downed one. Most tests start from Punched, which applies the given settings first and then
 * stages the punch.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace GangBeastsAI.Tests
{
    public class StrikeTests
    {
        private const string Rag = "set Player Ragdoll Settings/";

        /// <summary>
        /// The player counts as down when the bridge reports the physics rig as ragdolled.
        /// </summary>
        private static bool Down => RagdollPlayerBridge.IsPlayerRagdolled(Player.PhysicsRig);

        // A beast 1 m from the player, grounded, with its right fist held on the player's head: its first punch lands ~80 frames in.
        private static Session Punched(params string[] setup)
        {
            var s = new Session();
            s.Run(setup);
            // The setup commands run before the spawn, so the settings are already in place when
            // the beast and the punch happen. The caller owns and disposes the returned Session.
            s.Run("menu Spawn Gang Beast", "player 0 1.6 1.2", "contact 1 ball floor 1 stay 30", "contact 1 rightHand player-head 4 stay 85");
            return s;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BeastPunchRagdollsPlayerOnlyWithRagdollOnPunch(bool on)
        {
            using var s = Punched(Rag + "Ragdoll Player On Punch " + on);
            Assert.NotEqual(Vector3.zero, Player.PhysicsRig.torso.rbPelvis.velocity);
            Assert.Equal(on, Down);
            // The pelvis is pushed either way, but the ragdoll and its log line appear only when
            // the setting is on.
            Assert.Equal(on, s.Output.Contains("A beast knocked the player down."));
        }

        [Fact]
        public void KnockoutBuildupWaitsForEnoughHits()
        {
            using var s = Punched(Rag + "Ragdoll Player On Punch true", Rag + "Ragdoll Trigger KnockoutBuildup");
            Assert.NotEqual(Vector3.zero, Player.PhysicsRig.torso.rbPelvis.velocity);
            // Under KnockoutBuildup, the first punch pushes the player without downing them.
            // Another 300 frames of fist contact collect enough hits.
            Assert.False(Down);
            s.Run("contact 1 rightHand player-head 4 stay 300");
            Assert.True(Down);
        }

        // A punching fist moves fast, so the push is the 12 m/s cap times the multiplier (plus 0.5 up).
        [Theory]
        [InlineData(0.25f, false)]
        [InlineData(0.5f, true)]
        public void KnockbackFollowsMultAndHealthDropsOnlyWithDealHealthDamage(float mult, bool damage)
        {
            using var s = Punched(Rag + "Punch Knockback Mult " + mult, Rag + "Deal Health Damage " + damage);
            // At a multiplier of 0.5 the push is 6 m/s across plus 0.5 up, a magnitude of about
            // 6.02. The 0.5 tolerance covers the upward part, and at 0.25 the push is about 3 m/s.
            Assert.Equal(12f * mult, Player.PhysicsRig.torso.rbPelvis.velocity.magnitude, 0.5f);
            // Health starts at 100, so any value below it shows that damage was dealt.
            Assert.Equal(damage, Player.RigManager.GetComponent<Health>().curr_Health < 100f);
        }

        // The beast fights a rival beast, so it keeps punching while the player is down or recovering.
        [Fact]
        public void HitInPostWakeGraceIsIgnored()
        {
            using var s = new Session();
            const string hit = "contact 1 rightHand player-head 4 stay 150";
            // Free-for-all gives the second beast a rival. The player is moved 20 m away, and the
            // fist contact is forced onto the player's head.
            s.Run(Rag + "Ragdoll Player On Punch true", Rag + "Auto Stand-Up (0=Manual) 0", "set Beast & Waves Rules/Team Mode FreeForAll",
                "menu Spawn Gang Beast", "menu Spawn Gang Beast", "player 0 1.6 -20", "contact 1 ball floor 1 stay 30", hit);
            Assert.True(Down);
            s.Run("menu Player Ragdoll Settings/Force Stand Up Now", hit);
            // The standing player is hit at once and stays up, because the grace started by
            // standing up is still running.
            Assert.False(Down);
            s.Run("frames 60", hit);
            // After 60 more frames, the same contact downs the player again.
            Assert.True(Down);
        }

        [Theory]
        [InlineData("1", "frames 40")]
        [InlineData("0", "press stick")]
        [InlineData("0", "menu Player Ragdoll Settings/Force Stand Up Now")]
        public void PlayerStandsUpAfterAutoSecondsOrByStickOrMenu(string autoSecs, string standUp)
        {
            // A value of 1 stands the player up automatically after 1 s, and 0 leaves standing up
            // to the stick or the menu.
            using var s = Punched(Rag + "Ragdoll Player On Punch true", Rag + "Auto Stand-Up (0=Manual) " + autoSecs);
            s.Run("frames 60");
            Assert.True(Down);
            s.Run(standUp);
            Assert.False(Down);
        }

        [Fact]
        public void ArmControlOnlyKeepsTorsoRunning()
        {
            using var s = Punched(Rag + "Ragdoll Player On Punch true", Rag + "Ragdoll Mode Override ArmControlOnly");
            Assert.True(Down);
            Assert.False(Player.PhysicsRig.torso.shutdown);
            // ArmControlOnly keeps the torso running and turns off ball locomotion.
            Assert.False(Player.PhysicsRig.ballLocoEnabled);
        }

        // 25 frames is past the beast's 0.22 s hit cooldown.
        [Fact]
        public void SecondHardPlayerPunchKnocksBeastOutAndBuzzesThatHand()
        {
            using var s = new Session();
            s.Run("set Hard Punches To KO 2", "menu Spawn Gang Beast");
            // With a knockout threshold of 2, the first hit buzzes only the left controller and
            // does not knock the beast out.
            string first = s.Run("contact 1 head player-left 8", "frames 25");
            Assert.Contains("[Haptic] LeftController", first);
            Assert.NotEqual(FemurActorState.Unconscious, s.Beast(1).State);
            s.Run("contact 1 head player-left 8");
            Assert.Equal(FemurActorState.Unconscious, s.Beast(1).State);
        }

        [Fact]
        public void WeaponAttacksKnockBeastOut()
        {
            using var s = new Session();
            s.Run("menu Spawn Gang Beast");
            // Five blunt hits of 20, each followed by 25 frames, are needed. The beast must still
            // be conscious before each one.
            for (int i = 0; i < 5; i++)
            {
                Assert.NotEqual(FemurActorState.Unconscious, s.Beast(1).State);
                s.Run("attack 1 chest 20 Blunt", "frames 25");
            }
            Assert.Equal(FemurActorState.Unconscious, s.Beast(1).State);
        }

        [Theory]
        [InlineData(false, FemurActorState.Unconscious)]
        [InlineData(true, FemurActorState.Dead)]
        public void BigHitKillsOnlyMortalBeast(bool mortal, FemurActorState state)
        {
            using var s = new Session();
            s.Run("set AI & Combat Tuning/Mortal Beasts (Can Die) " + mortal, "menu Spawn Gang Beast", "attack 1 chest 100 Explosive");
            // One explosive hit of 100 kills a mortal beast and only knocks out any other.
            Assert.Equal(state, s.Beast(1).State);
        }

        [Fact]
        public void BeastPunchReachesNpcImpactProperties()
        {
            using var s = new Session();
            string log = s.Run("menu Spawn Gang Beast", "player 0 1.6 1.2", "npc 0 1.5", "contact 1 ball floor 1 stay 30", "contact 1 rightHand npc1 4 stay 150");
            // The beast's punch must reach the NPC's ImpactProperties and arrive as Blunt damage.
            Assert.Contains("[Game] body received Blunt", log);
        }

        [Theory]
        [InlineData("Spawn Gang Beast", false)]
        [InlineData("Spawn Friendly Bodyguard", true)]
        public void BrawlBeastHurtsOnlyAnotherGang(string second, bool hurt)
        {
            using var s = new Session();
            // The knockout threshold is 1, with the fine resistance multiplier at 0.25. Beast 1's
            // right fist is held on beast 2's chest for 200 frames.
            s.Run("set Hard Punches To KO 1", "set AI & Combat Tuning/Fine KO Resistance Mult 0.25", "menu Spawn Gang Beast", "menu " + second,
                "player 0 1.6 1.2", "contact 1 ball floor 1 stay 30", "contact 1 rightHand 2:chest 4 stay 200");
            // A second plain spawn shares beast 1's gang and stays conscious, while the
            // bodyguard's gang differs and is knocked out.
            Assert.Equal(hurt, s.Beast(2).State == FemurActorState.Unconscious);
        }

        [Fact]
        public void BeastGrabsDownedBeastAndThrowsIt()
        {
            using var s = new Session();
            s.Run("set Beast & Waves Rules/Team Mode FreeForAll", "menu Spawn Gang Beast", "menu Spawn Gang Beast", "player 0 1.6 -20", "attack 2 chest 100 Explosive");
            GangBeastBrain b = s.Beast(1), down = s.Beast(2);
            // The downed beast's velocity right after the hit is kept, so a later throw shows up
            // as a change.
            Vector3 v = down.ChestRb.velocity;
            bool grabbed = false;
            // Each round grounds beast 1 for 5 frames and touches its left hand to beast 2's
            // chest. The loop stops once a grab joint has appeared and then gone, or after 90
            // rounds.
            for (int i = 0; i < 90 && !(grabbed && !b.HasLeftGrabJoint); i++)
            {
                s.Run("contact 1 ball floor 1 stay 5", "contact 1 leftHand 2:chest 1");
                grabbed |= b.HasLeftGrabJoint;
            }
            Assert.True(grabbed);
            Assert.False(b.HasLeftGrabJoint);
            // The throw leaves the thrown beast unconscious.
            Assert.Equal(FemurActorState.Unconscious, down.State);
            Assert.NotEqual(v, down.ChestRb.velocity);
        }
    }
}
