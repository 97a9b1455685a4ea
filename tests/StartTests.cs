/*
 * Checks that the mod starts as the mod loader would start it. The start must register the IL2CPP
 * behaviour types, build a BoneMenu tree with 16 entries on the main page and four sub-pages, load
 * the asset pack, and respond to level load and unload. Other tests cover sliders that appear on
 * two pages and mirror each other with two-decimal rounding, a preset that rewrites only
 * performance values and rebuilds the menu once, and preferences that persist across sessions with
 * a first-start override applied once. The last test runs the example program as a separate dotnet
 * process and reads its console output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.Injection;
using Xunit;

namespace GangBeastsAI.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The root page must hold exactly one link, and the mod's main page is the page behind it.
        /// </summary>
        private static Page Main => ((PageLinkElement)Page.Root.Elements.Single()).LinkedPage;

        /// <summary>
        /// With a null page name the element is looked up on the main page, and otherwise on the
        /// linked sub-page with that name. Single throws if the element is missing or appears
        /// twice.
        /// </summary>
        private static T El<T>(string page, string name) where T : Element =>
            (page == null ? Main : Main.Elements.OfType<PageLinkElement>().Single(l => l.ElementName == page).LinkedPage)
                .Elements.OfType<T>().Single(e => e.ElementName == name);

        /// <summary>
        /// Lists each sub-page as "name:count", for example "Beast &amp; Waves Rules:10".
        /// </summary>
        private static string[] Pages() => Main.Elements.OfType<PageLinkElement>().Select(l => l.ElementName + ":" + l.LinkedPage.Elements.Count).ToArray();

        [Fact]
        public void ModStartsAsTheLoaderStartsIt()
        {
            using var s = new Session();
            Assert.True(ClassInjector.IsTypeRegisteredInIl2Cpp<GangBeastBrain>());
            Assert.True(ClassInjector.IsTypeRegisteredInIl2Cpp<GangBeastLimbSensor>());
            Assert.Equal("Gang Beasts AI", Main.Name);
            Assert.Equal(16, Main.Elements.Count);
            Assert.Equal(new[] { "Performance & Physics:12", "Beast & Waves Rules:10", "Player Ragdoll Settings:7", "AI & Combat Tuning:7" }, Pages());
            Assert.True(GangBeastsAssets.IsLoaded);
            // Level-loaded reaches the mod: it ends the grace that standing up began.
            s.Run("menu Player Ragdoll Settings/Force Stand Up Now");
            Assert.True(RagdollPlayerBridge.IsInPostWakeGrace);
            s.Run("load");
            Assert.False(RagdollPlayerBridge.IsInPostWakeGrace);
            // Unloading the level removes the beast that was spawned before.
            s.Run("menu Spawn Gang Beast", "unload");
            Assert.Empty(GangBeastBrain.ActiveBeasts);
        }

        [Fact]
        public void TwinSlidersMirrorAndRound()
        {
            using var s = new Session();
            s.Run("set Hard Punches To KO 7");
            // A setting with the same name on the main page and on the AI & Combat Tuning page
            // stays in step, so setting either one updates the other and the preference.
            Assert.Equal(7, El<IntElement>("AI & Combat Tuning", "Hard Punches To KO").Value);
            s.Run("set AI & Combat Tuning/Hard Punches To KO 9");
            Assert.Equal(9, El<IntElement>(null, "Hard Punches To KO").Value);
            Assert.Equal(9, ModPreferences.PunchesToKnockOut.Value);
            s.Run("set Move Speed Mult 1.234");
            // Float sliders round to two decimals: 1.234 becomes 1.23 and 0.456 becomes 0.46.
            Assert.Equal(1.23f, ModPreferences.MoveSpeedMult.Value, 5);
            Assert.Equal(ModPreferences.MoveSpeedMult.Value, El<FloatElement>("AI & Combat Tuning", "Move Speed Mult").Value);
            s.Run("set AI & Combat Tuning/Move Speed Mult 0.456");
            Assert.Equal(0.46f, El<FloatElement>(null, "Move Speed Mult").Value, 5);
        }

        [Fact]
        public void PresetRewritesPerformanceAndRebuildsMenuOnce()
        {
            using var s = new Session();
            s.Run("set Hard Punches To KO 7", "menu Performance & Physics/Preset: Quest 3S Max FPS!");
            Assert.Equal(PhysicsQualityPreset.PotatoMaxFPS, ModPreferences.PhysicsQuality.Value);
            Assert.Equal(BeastGripCoverage.Essential4Limbs, ModPreferences.GripCoverage.Value);
            Assert.Equal(8, ModPreferences.MaxActiveBeasts.Value);
            // The preset rewrites only performance values, so the combat setting made just before
            // it, 7, survives.
            Assert.Equal(7, ModPreferences.PunchesToKnockOut.Value);
            Assert.Equal(16, Main.Elements.Count);
            // The counts match those of a fresh start, so the rebuild did not add pages or entries
            // twice.
            Assert.Equal(4, Pages().Length);
            Assert.Equal(PhysicsQualityPreset.PotatoMaxFPS, El<EnumElement>("Performance & Physics", "Physics Quality").Value);
            s.Run("set Hard Punches To KO 5");
            // After the rebuild, the twin slider still reaches the element on the sub-page.
            Assert.Equal(5, El<IntElement>("AI & Combat Tuning", "Hard Punches To KO").Value);
        }

        [Fact]
        public void PreferencesSurviveAFreshLoadAndFirstStartOverrideRunsOnce()
        {
            // A Session given this directory reads UserData/MelonPreferences.cfg beneath it, so
            // the file is written before the first session.
            string dir = Directory.CreateTempSubdirectory("gb-").FullName, cfg = Path.Combine(dir, "UserData", "MelonPreferences.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllText(cfg, "[GangBeastsAI_v2]\nMoveSpeedMult = 0.8\nRagdollPlayerOnPunch = true\nPunchesToKnockOut = 9\n");
            using (var s = new Session(dir))
            {
                // On the first start, MoveSpeedMult is replaced with 0.4 and RagdollPlayerOnPunch
                // with false. PunchesToKnockOut keeps its stored value of 9, and the flag written
                // to the file marks the override as done.
                Assert.Equal(0.4f, ModPreferences.MoveSpeedMult.Value);
                Assert.False(ModPreferences.RagdollPlayerOnPunch.Value);
                Assert.Equal(9, ModPreferences.PunchesToKnockOut.Value);
                Assert.Contains("FirstStartupApplied_v25 = true", File.ReadAllText(cfg));
                s.Run("set Move Speed Mult 0.8", "set Player Ragdoll Settings/Ragdoll Player On Punch true", "set Performance & Physics/Physics Quality UltraAuthentic");
            }
            using (new Session(dir))
            {
                // The flag is already set, so the second start keeps the values changed during the
                // first session instead of overriding them again.
                Assert.Equal(0.8f, ModPreferences.MoveSpeedMult.Value, 5);
                Assert.Equal(0.8f, El<FloatElement>(null, "Move Speed Mult").Value, 5);
                Assert.True(ModPreferences.RagdollPlayerOnPunch.Value);
                Assert.Equal(PhysicsQualityPreset.UltraAuthentic, ModPreferences.PhysicsQuality.Value);
            }
        }

        [Fact]
        public void ExampleUsesRagdollPlayerWhenABeastKnocksThePlayerDown()
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "GangBeastsAI.Example.dll");
            // The runtimeconfig file next to the example DLL is needed to launch it with dotnet.
            Assert.True(File.Exists(Path.ChangeExtension(dll, ".runtimeconfig.json")));
            var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --ragdollplayer")
            { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Directory.CreateTempSubdirectory("gb-").FullName });
            p.StandardInput.Write("set Player Ragdoll Settings/Ragdoll Player On Punch true\nmenu Spawn Gang Beast\nplayer 0 1.6 1.6\n" +
                "contact 1 ball floor 1 stay 120\ncontact 1 rightHand player-head 4 stay 300\nmenu Player Ragdoll Settings/Force Stand Up Now\n" +
                // Another style than UseRagdollPlayerPref takes the built-in ragdoll, so the stick stands the player up.
                "set Player Ragdoll Settings/Ragdoll Mode Override ArmControlOnly\nset Player Ragdoll Settings/Auto Stand-Up (0=Manual) 0\n" +
                "contact 1 rightHand player-head 4 stay 300\nstatus\npress stick\nstatus\n");
            // Closing stdin ends the command script, so ReadToEnd returns once the example exits.
            p.StandardInput.Close();
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Contains("RagdollPlayer mod API", o);
            int down = o.IndexOf("[RagdollPlayer] RagdollRig"), up = o.IndexOf("[RagdollPlayer] UnragdollRig");
            // The ragdoll call must appear in the output, and the unragdoll call after it.
            Assert.True(down > 0 && up > down, o);
            Assert.Contains("A beast knocked the player down", o);
            Assert.Contains("player ragdolled", o);
            // The last status line, printed after the stick press, must report the player
            // standing.
            Assert.EndsWith("player standing", o.TrimEnd());
        }
    }
}
