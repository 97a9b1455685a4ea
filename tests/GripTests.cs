/*
 * Checks what happens when the player's hands grab a spawned beast. It covers how the holding
 * hands are counted by body part, how a grab provokes the beast, how collisions between the hands
 * and the beast are ignored while holding and for a short time after release, how a held corpse is
 * kept, and how a fast release changes the chest's drag until the beast lands. Each test builds
 * its own Session, drives it with text commands through Run, and disposes it at the end of the
 * test.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace GangBeastsAI.Tests
{
    public class GripTests
    {
        /// <summary>
        /// Only the first of the beast's solid colliders is checked. The check stands for the
        /// hand-to-beast collision suppression as a whole.
        /// </summary>
        private static bool Ignored(Hand hand, GangBeastBrain b) =>
            Physics.GetIgnoreCollision(hand.GetComponent<Collider>(), b.SolidColliders[0]);

        [Fact]
        public void GrabbedBeastIsCountedByPartAndProvokedAgainstPlayer()
        {
            using var s = new Session();
            // 7.8 m behind the beast, past its 3 m rear view.
            s.Run("menu Spawn Gang Beast", "player 0 1.6 10", "frames 30");
            // The beast has not seen the player yet, so any targeting that appears later comes
            // from the grab.
            var b = s.Beast(1);
            Assert.False(b.IsTargetingPlayer);
            s.Run("grab left 1 head", "frames 30");
            // A single hand on the head counts as upper body and not as a leg, and the side it
            // reports is 0 for the left hand.
            Assert.Equal(1, BeastGrips.CountPlayerHandsHolding(b, out bool upper, out bool leg));
            Assert.True(upper);
            Assert.False(leg);
            Assert.Equal(0, BeastGrips.GetPrimaryHoldingHandSide(b));
            Assert.True(b.IsTargetingPlayer);
            s.Run("grab right 1 leftFoot", "frames 1");
            Assert.Equal(2, BeastGrips.CountPlayerHandsHolding(b, out upper, out leg));
            Assert.True(leg);
            // Once a second hand holds the left foot, the leg flag is set and the primary side
            // becomes -1.
            Assert.Equal(-1, BeastGrips.GetPrimaryHoldingHandSide(b));
        }

        // Cleanup of 1 s is raised to 1.2 s for a dead beast; a held one keeps at least 1.1 s left.
        [Fact]
        public void DeadBeastStaysWhileHeld()
        {
            using var s = new Session();
            s.Run("set AI & Combat Tuning/Mortal Beasts (Can Die) true", "set Performance & Physics/Defeated Cleanup Secs 1",
                "menu Spawn Gang Beast", "grab left 1 chest", "frames 1", "attack 1 chest 100 Explosive", "frames 300");
            var b = s.Beast(1);
            Assert.True(b != null && b.IsDead);
            // The 150 frames after release run past the 1.1 s minimum. Unity's == on a destroyed
            // object gives true, so b == null shows that the beast was removed.
            s.Run("release left", "frames 150");
            Assert.True(b == null);
        }

        // The linger is 0.25 s (23 frames); the left hand's pass waits while the right hand still holds.
        [Fact]
        public void ReleasedHandLingersThenRestoresCollisions()
        {
            using var s = new Session();
            s.Run("menu Spawn Gang Beast", "grab left 1 head", "grab right 1 chest", "frames 1");
            var b = s.Beast(1);
            Assert.True(Ignored(Player.LeftHand, b) && Ignored(Player.RightHand, b));
            s.Run("release left", "frames 40");
            Assert.True(Ignored(Player.LeftHand, b));
            s.Run("release right", "frames 15");
            Assert.True(Ignored(Player.RightHand, b));
            // Lingering hands are no longer counted as holding, even while their collisions are
            // still ignored.
            Assert.Equal(0, BeastGrips.CountPlayerHandsHolding(b, out _));
            s.Run("frames 15");
            // Thirty frames after the right release is past the 23-frame linger, so both hands get
            // their collisions back together.
            Assert.False(Ignored(Player.LeftHand, b) || Ignored(Player.RightHand, b));
        }

        // The 0.35 s launch grace is 32 frames.
        [Theory]
        [InlineData("0 2 6", true)]
        [InlineData("0 0 1", false)]
        public void FastReleaseSetsThrownDragUntilLanding(string velocity, bool thrown)
        {
            using var s = new Session();
            // The release velocity of (0, 2, 6) is about 6.3 m/s and counts as a throw, while (0,
            // 0, 1) at 1 m/s does not. The 10 frames of floor contact fall inside the 32-frame
            // grace, so landing does not yet reset the drag.
            s.Run("menu Spawn Gang Beast", "grab right 1 chest", "frames 1", "release right " + velocity, "contact 1 ball floor 1 stay 10");
            var b = s.Beast(1);
            Assert.Equal(thrown, b.ChestRb.drag == 0.25f);
            s.Run("contact 1 ball floor 1 stay 30");
            // After 40 frames of contact in total, which is past the grace, the landing sets the
            // chest drag to 1.6 in both cases.
            Assert.Equal(1.6f, b.ChestRb.drag);
        }
    }
}
