/*
 * Checks the waves minigame. In each wave of 5, wave w announces w + 1 beasts and advances when
 * they are knocked out, and victory stands a downed player back up. Other tests cover clearing
 * only on death when knockouts don't count as kills, endless mode going past wave 5 until stopped,
 * a full roster delaying wave 1, and a level unload ending the waves. KnockOutWave knocks every
 * beast out and waits past the break, and returns the log of that stretch.
 */
using System.Linq;
using BoneLib;
using Xunit;

namespace GangBeastsAI.Tests
{
    public class WavesTests
    {
        // 380 frames: past the 4 s break (360 frames) between waves.
        private static string KnockOutWave(Session s) => s.Run("menu Knock Out All Beasts", "frames 380");

        [Fact]
        public void FiveWavesAdvanceOnKnockoutsAndVictoryStandsThePlayerUp()
        {
            using var s = new Session();
            s.Run("set Player Ragdoll Settings/Ragdoll Player On Punch true", "set Player Ragdoll Settings/Auto Stand-Up (0=Manual) 0");
            // The wave's first beast is given ground and fist contact on the player's head until
            // the player ragdolls. Auto stand-up is 0, so only the victory can stand the player
            // up.
            string o = s.Run("menu Start Waves Mode (5 Waves!)", "player 0 1.6 2.4", "contact 1 ball floor 1 stay 120", "contact 1 rightHand player-head 4 stay 300");
            Assert.True(Player.PhysicsRig.torso.shutdown);
            for (int w = 1; w <= 5; w++)
            {
                Assert.Contains($"[Toast] Wave {w} of 5: {w + 1} Gang Beasts incoming!", o);
                o = KnockOutWave(s);
            }
            Assert.Contains("[Toast] VICTORY!", o);
            Assert.DoesNotContain("Waves Stopped", o);
            Assert.False(WavesMinigame.IsActive);
            // After victory, the waves are no longer active and the player's torso runs again.
            Assert.False(Player.PhysicsRig.torso.shutdown);
        }

        [Fact]
        public void WithoutKoAsKillAKnockedOutEnemyClearsTheWaveOnlyWhenDead()
        {
            using var s = new Session();
            s.Run("set Beast & Waves Rules/Waves: KO Counts As Kill false", "menu Start Waves Mode (5 Waves!)");
            Assert.DoesNotContain("Cleared", KnockOutWave(s));
            // Knocked-out enemies do not clear wave 1 and are not counted as defeated.
            Assert.False(s.Beast(1).IsDefeatedInWaves);
            // Ten explosive head hits alternate between beasts 1 and 2 (i % 2 + 1), five each,
            // followed by two frames.
            string o = s.Run(Enumerable.Range(0, 10).Select(i => $"attack {i % 2 + 1} head 100 explosive").Append("frames 2").ToArray());
            Assert.Equal(FemurActorState.Dead, s.Beast(2).State);
            Assert.Contains("[Toast] Wave 1 Cleared!", o);
        }

        [Fact]
        public void EndlessGoesPastFiveUntilStoppedAndLeavesTheBeasts()
        {
            using var s = new Session();
            s.Run("menu Start Endless Survival Waves!");
            string o = string.Concat(Enumerable.Range(0, 5).Select(_ => KnockOutWave(s)));
            Assert.Contains("[Toast] Wave 6: 7 Gang Beasts incoming!", o);
            Assert.DoesNotContain("VICTORY", o);
            Assert.Contains("[Toast] Waves Stopped", s.Run("menu Stop Active Waves"));
            Assert.False(WavesMinigame.IsActive);
            // Stopping keeps wave 6's seven beasts alive.
            Assert.Equal(7, GangBeastBrain.ActiveBeasts.Count);
        }

        // A dead beast's 1 s cleanup is raised to 1.2 s (108 frames); wave 1 is tried again every 4 s.
        [Fact]
        public void FullRosterHoldsWaveOneBackUntilABeastIsGone()
        {
            using var s = new Session();
            string o = s.Run("set Performance & Physics/Max Active Beasts 1", "set AI & Combat Tuning/Mortal Beasts (Can Die) true",
                "set Performance & Physics/Defeated Cleanup Secs 1", "menu Spawn Gang Beast", "menu Start Waves Mode (5 Waves!)", "frames 800");
            Assert.DoesNotContain("Wave 1", o);
            Assert.DoesNotContain("VICTORY", o);
            // Killing the beast frees the slot after 108 frames, and the next 4 s retry falls
            // within the 480 frames. The wave then announces 1 beast, which matches the limit of
            // 1.
            Assert.Contains("[Toast] Wave 1 of 5: 1 Gang Beasts incoming!", s.Run("attack 1 chest 100 Explosive", "frames 480"));
        }

        [Fact]
        public void LevelUnloadStopsTheWaves()
        {
            using var s = new Session();
            s.Run("menu Start Waves Mode (5 Waves!)", "unload", "load");
            Assert.False(WavesMinigame.IsActive);
            // Loading again does not bring the waves back, so knocking beasts out never leads to
            // wave 2.
            Assert.DoesNotContain("Wave 2", KnockOutWave(s));
        }
    }
}
