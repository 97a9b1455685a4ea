/*
 * Entry point of a MelonLoader mod for BONELAB that spawns and manages AI-driven jelly brawlers.
 * On startup it registers two injected Il2Cpp component types, loads ModPreferences, builds a
 * BoneMenu tree and subscribes to BoneLib level hooks. Level unload tears down waves, beasts,
 * caches and grips. Every frame it ticks the grip, ragdoll and waves systems and watches for a
 * left A double-tap quick spawn. Menu callbacks write the matching ModPreferences entry and save
 * it; some also push the change to beasts already alive. A Harmony postfix sends Marrow attacks
 * that land on a beast's ImpactProperties to that beast's brain.
 */
using System;
using MelonLoader;
using HarmonyLib;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow.Combat;

[assembly: MelonInfo(typeof(GangBeastsAI.GangBeastsMod), GangBeastsAI.GangBeastsMod.ModName, GangBeastsAI.GangBeastsMod.ModVersion, GangBeastsAI.GangBeastsMod.ModAuthor)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace GangBeastsAI
{
    /// <summary>
    /// Owns the static BoneMenu pages and elements that every menu callback and RebuildMenu share,
    /// plus the per-instance double-tap timer used in OnUpdate.
    /// </summary>
    public class GangBeastsMod : MelonMod
    {
        /// <summary>
        /// These must stay const because the assembly-level MelonInfo attribute reads them, and
        /// attribute arguments have to be compile-time constants.
        /// </summary>
        public const string ModName = "Gang Beasts AI";
        public const string ModVersion = "2.5.0";
        public const string ModAuthor = "Galsalix";

        /// <summary>
        /// Kept static so RebuildMenu can empty the main page and refill it; the four sub-page
        /// fields are reassigned with new pages on every BuildMenuContents pass.
        /// </summary>
        private static Page _mainPage;
        private static Page _perfPage;
        private static Page _customizerPage;
        private static Page _ragdollPage;
        private static Page _tuningPage;

        // General elements for live synchronization
        private static IntElement _mainPunchesElem;
        /// <summary>
        /// Two widgets show the same preference, one on the main page and one on the tuning page.
        /// Each one's callback writes the other's Value so both stay in step; the fields are null
        /// until their page section has been built.
        /// </summary>
        private static IntElement _tuningPunchesElem;
        private static FloatElement _mainMoveSpeedElem;
        private static FloatElement _tuningMoveSpeedElem;

        /// <summary>
        /// Order matters here: types are registered first, then preferences load, then the menu is
        /// built, because BuildMenuContents reads the preference values as its starting widget
        /// values.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                // Injected MonoBehaviour types must be registered with Il2Cpp before anything
                // tries to add them as components. A failure is only logged and initialization
                // continues, so spawning may still fail later.
                ClassInjector.RegisterTypeInIl2Cpp<GangBeastBrain>();
                ClassInjector.RegisterTypeInIl2Cpp<GangBeastLimbSensor>();
            }
            catch (Exception ex) { MelonLogger.Error($"[GangBeastsAI] Failed to register Il2Cpp types: {ex}"); }

            // Must run before SetupBoneMenu, which reads values such as
            // ModPreferences.PunchesToKnockOut.Value when it creates each element.
            ModPreferences.Initialize();
            SetupBoneMenu();

            // Static handlers, so they stay subscribed for the life of the mod.
            Hooking.OnLevelLoaded += OnLevelLoaded;
            Hooking.OnLevelUnloaded += OnLevelUnloaded;

            MelonLogger.Msg($"[GangBeastsAI] v{ModVersion} initialized! Platform={(ModPreferences.IsQuestDevice ? "Quest Android (LemonLoader)" : "PCVR (MelonLoader)")}, MoveSpeed={ModPreferences.MoveSpeedMult.Value:F2}, RagdollOnPunch={ModPreferences.RagdollPlayerOnPunch.Value}, PhysicsQuality={ModPreferences.PhysicsQuality.Value}");
        }

        /// <summary>
        /// Assets are loaded and the ragdoll bridge set up on each level load. Its state is then
        /// reset so nothing left over from the last level carries into the new one.
        /// </summary>
        private static void OnLevelLoaded(LevelInfo info)
        {
            GangBeastsAssets.EnsureLoaded();
            RagdollPlayerBridge.EnsureInitialized();
            RagdollPlayerBridge.ResetState();
        }

        private static void OnLevelUnloaded()
        {
            // Waves are stopped before beasts are cleared, and the player mercy ragdoll is
            // suppressed because the scene is going away.
            WavesMinigame.StopWaves(triggerPlayerRagdollMercy: false);
            GangBeastBrain.ClearAllBeasts();
            FemurTargeting.ClearSceneCaches();
            BeastGrips.OnLevelUnloaded();
            RagdollPlayerBridge.ResetState();
        }

        /// <summary>
        /// Starts at -10 so the first press after load can never count as the second tap of a pair,
        /// since now minus -10 is always far over the 0.32 s window.
        /// </summary>
        private float _lastLeftADownTime = -10f;

        /// <summary>
        /// Runs once per frame. The three subsystem ticks always run; quick spawn runs only when
        /// its preference is on and both the left controller and UI rig exist.
        /// </summary>
        public override void OnUpdate()
        {
            BeastGrips.OnUpdate();
            RagdollPlayerBridge.OnUpdate();
            WavesMinigame.OnUpdate();

            // Quick spawn via double-tap of the left A button
            if (ModPreferences.QuickSpawnDoubleTapA.Value && Player.LeftController != null && Player.UIRig != null)
            {
                try
                {
                    // Presses made while the pop-up menu cursor is shown are ignored, so using A
                    // to click through BoneMenu does not spawn beasts.
                    if (!Player.UIRig.popUpMenu.m_IsCursorShown)
                    {
                        if (Player.LeftController.GetAButtonDown())
                        {
                            // Real time since startup is not scaled by Time.timeScale, so the
                            // double-tap window stays 0.32 s in slow motion too.
                            float now = Time.realtimeSinceStartup;
                            // Example: first tap at 5.00 stores 5.00. A tap at 5.25 gives 0.25 ≤
                            // 0.32, so a beast spawns and the timer goes back to -10. A third tap
                            // at 5.40 then gives 15.4 and only records 5.40, so three fast taps
                            // spawn one beast, not two.
                            if (now - _lastLeftADownTime <= 0.32f)
                            {
                                _lastLeftADownTime = -10f;
                                GangBeastBuilder.SpawnInFrontOfPlayer();
                            }
                            else _lastLeftADownTime = now;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Used after presets and resets change many preferences at once. Widgets are created with
        /// the preference's value at build time, so rebuilding is how they come to show the new
        /// values. Does nothing if the main page was never made.
        /// </summary>
        private static void RebuildMenu()
        {
            try
            {
                if (_mainPage != null)
                {
                    _mainPage.RemoveAll();
                    BuildMenuContents();
                }
            }
            catch { }
        }

        private static void SetupBoneMenu()
        {
            // Same red as the red used for main-page buttons in BuildMenuContents.
            Color mod = new Color(0.95f, 0.26f, 0.21f);

            _mainPage = Page.Root.CreatePage(ModName, mod, 0, true);
            BuildMenuContents();
        }

        /// <summary>
        /// Runs once from SetupBoneMenu and again on every RebuildMenu, so it must not assume its
        /// element fields are empty. Each slider or toggle saves right after its write. Only
        /// callbacks that call ApplyLiveSettingsToActiveBeasts change beasts already alive; the
        /// rest affect later spawns or logic that reads the preference.
        /// </summary>
        private static void BuildMenuContents()
        {
            Color red = new Color(0.95f, 0.26f, 0.21f);
            Color yellow = new Color(1f, 0.82f, 0.16f);
            Color blue = new Color(0.2f, 0.65f, 1f);
            Color green = new Color(0.28f, 0.88f, 0.42f);
            Color orange = new Color(1f, 0.52f, 0.15f);
            Color purple = new Color(0.75f, 0.4f, 0.98f);
            Color pink = new Color(1f, 0.48f, 0.72f);

            // ==============================================================
            // 1. MAIN PAGE BUILDS
            // ==============================================================
            _mainPage.CreateFunction("Spawn Gang Beast", green, () => { GangBeastBuilder.SpawnInFrontOfPlayer(); });
            _mainPage.CreateFunction("Spawn Brawl Squad (4x)", yellow, () =>
            {
                // Angles are (i - 1.5) * 34, giving -51, -17, 17 and 51 degrees: a four-beast fan
                // centred on the player's view, 2.8 units ahead.
                for (int i = 0; i < 4; i++)
                    GangBeastBuilder.SpawnInFrontOfPlayer(
                        colorOverride: BeastColorChoice.Random,
                        distanceAhead: 2.8f,
                        angleOffsetDeg: (i - 1.5f) * 34.0f
                    );
            });
            _mainPage.CreateFunction("Spawn FFA Chaos (6x Royale!)", orange, () =>
            {
                // Angles are i * 60, giving 0, 60, 120, 180, 240 and 300 degrees, so six beasts
                // ring the player instead of standing in a fan.
                for (int i = 0; i < 6; i++)
                    GangBeastBuilder.SpawnInFrontOfPlayer(
                        archetypeOverride: BeastArchetype.RandomMix,
                        colorOverride: BeastColorChoice.Random,
                        costumeOverride: BeastCostumeChoice.Random,
                        teamOverride: BeastTeamMode.FreeForAll,
                        distanceAhead: 3.2f,
                        angleOffsetDeg: i * 60.0f
                    );
                WavesMinigame.SendToast("FREE-FOR-ALL!", "6 Gang Beasts spawned — everyone for themselves!", NotificationType.Warning, 2.5f);
            });
            _mainPage.CreateFunction("Spawn Giant Boss Titan!", red, () =>
            {
                GangBeastBuilder.SpawnInFrontOfPlayer(archetypeOverride: BeastArchetype.BossTitan, colorOverride: BeastColorChoice.Red, costumeOverride: BeastCostumeChoice.FullTrucker, distanceAhead: 3.4f);
            });
            _mainPage.CreateFunction("Spawn Friendly Bodyguard", blue, () =>
            {
                GangBeastBuilder.SpawnInFrontOfPlayer(
                    archetypeOverride: BeastArchetype.BigBrute,
                    colorOverride: BeastColorChoice.Blue,
                    costumeOverride: BeastCostumeChoice.AviatorShades,
                    teamOverride: BeastTeamMode.BodyguardAlly,
                    distanceAhead: 2.1f
                );
                WavesMinigame.SendToast("Bodyguard Spawned!", "This Brute fights enemy Beasts & BONELAB NPCs for you!", NotificationType.Success, 2.5f);
            });
            _mainPage.CreateFunction("Start Waves Mode (5 Waves!)", purple, () => { WavesMinigame.StartWaves(endless: false); });
            _mainPage.CreateFunction("Start Endless Survival Waves!", Color.cyan, () => { WavesMinigame.StartWaves(endless: true); });
            _mainPage.CreateFunction("Stop Active Waves", red, () => { WavesMinigame.StopWaves(triggerPlayerRagdollMercy: false); });

            // Arguments after the colour are the start value, step 1, minimum 1 and maximum 15.
            // While the main page is built, _tuningPunchesElem still holds the previous build's
            // element (or null the first time), so the callback checks for null.
            _mainPunchesElem = _mainPage.CreateInt("Hard Punches To KO", yellow, ModPreferences.PunchesToKnockOut.Value, 1, 1, 15, (val) =>
            {
                ModPreferences.PunchesToKnockOut.Value = val;
                if (_tuningPunchesElem != null) _tuningPunchesElem.Value = val;
                ModPreferences.Save();
                // Beasts already alive take the new KO threshold at once instead of only on their
                // next spawn.
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
            });

            _mainMoveSpeedElem = _mainPage.CreateFloat("Move Speed Mult", green, ModPreferences.MoveSpeedMult.Value, 0.1f, 0.1f, 3.0f, (val) =>
            {
                // Rounds to hundredths so float steps do not drift. For example 0.70000005 becomes
                // 70.000005, rounds to 70 and comes back as 0.7. The 0.1 to 3.0 range is passed to
                // the element itself. No live push follows this write.
                float clamped = Mathf.Round(val * 100f) * 0.01f;
                ModPreferences.MoveSpeedMult.Value = clamped;
                if (_tuningMoveSpeedElem != null) _tuningMoveSpeedElem.Value = clamped;
                ModPreferences.Save();
            });

            _mainPage.CreateFunction("Knock Out All Beasts", pink, () => { GangBeastBrain.KnockOutAllBeasts(); });
            // Waves stop first so a running wave does not keep spawning into the scene being
            // cleared.
            _mainPage.CreateFunction("Clear All Gang Beasts", Color.white, () => { WavesMinigame.StopWaves(false); GangBeastBrain.ClearAllBeasts(); });


            // ==============================================================
            // 2. PERFORMANCE & PHYSICS SUB-PAGE
            // ==============================================================
            _perfPage = _mainPage.CreatePage("Performance & Physics", green, 0, true);
            // Each preset applies its preference bundle, pushes it to living beasts, then rebuilds
            // the menu so every widget shows the bundle's values.
            _perfPage.CreateFunction("Preset: Quest 3S Max FPS!", green, () =>
            {
                ModPreferences.ApplyPresetQuestMaxFPS();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
                // Rebuilds the menu from inside one of its own button callbacks. The button's page
                // is replaced, and the toast after it still runs.
                RebuildMenu();
                WavesMinigame.SendToast("Quest 3S Max FPS!", "4/4 Solver, Eco AI, 1-Bone No-Shadow Skinning & 4 Core Grips applied!", NotificationType.Success, 2.5f);
            });
            _perfPage.CreateFunction("Preset: Quest 3S Balanced", Color.cyan, () =>
            {
                ModPreferences.ApplyPresetQuest3SBalanced();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
                RebuildMenu();
                WavesMinigame.SendToast("Quest 3S Balanced!", "5/5 Solver, Adaptive AI, Punch-Only CCD & 8 Smart Grips applied!", NotificationType.Success, 2.5f);
            });
            _perfPage.CreateFunction("Preset: PCVR Ultra Quality", purple, () =>
            {
                ModPreferences.ApplyPresetPCVRUltra();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
                RebuildMenu();
                WavesMinigame.SendToast("PCVR Ultra Quality!", "8/12 Solver, Full Rate AI, Full Shadows & 16 Limb Grips applied!", NotificationType.Information, 2.5f);
            });

            // BoneMenu hands back a general Enum value, so each callback casts it to the
            // preference's own enum type before storing it.
            _perfPage.CreateEnum("Physics Quality", yellow, ModPreferences.PhysicsQuality.Value, (val) =>
            {
                ModPreferences.PhysicsQuality.Value = (PhysicsQualityPreset)val;
                ModPreferences.Save();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
            });
            _perfPage.CreateEnum("AI Tick Rate", Color.cyan, ModPreferences.AITickRate.Value, (val) =>
            {
                ModPreferences.AITickRate.Value = (AITickRateMode)val;
                ModPreferences.Save();
            });
            // Visual quality, shadows and facial expressions are pushed to living beasts, so the
            // change shows on screen without a respawn.
            _perfPage.CreateEnum("Visual & Skin Quality", orange, ModPreferences.VisualQuality.Value, (val) =>
            {
                ModPreferences.VisualQuality.Value = (BeastVisualQuality)val;
                ModPreferences.Save();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
            });
            _perfPage.CreateEnum("VR Grip Coverage", blue, ModPreferences.GripCoverage.Value, (val) =>
            {
                ModPreferences.GripCoverage.Value = (BeastGripCoverage)val;
                ModPreferences.Save();
            });

            _perfPage.CreateBool("Beast Shadow Casting", yellow, ModPreferences.EnableShadows.Value, (val) =>
            {
                ModPreferences.EnableShadows.Value = val;
                ModPreferences.Save();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
            });
            _perfPage.CreateBool("Facial Expressions", pink, ModPreferences.EnableFacialBlendShapes.Value, (val) =>
            {
                ModPreferences.EnableFacialBlendShapes.Value = val;
                ModPreferences.Save();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
            });
            _perfPage.CreateBool("Dynamic Distance LOD", green, ModPreferences.DynamicDistanceLOD.Value, (val) =>
            {
                ModPreferences.DynamicDistanceLOD.Value = val;
                ModPreferences.Save();
            });

            // Range 0 to 12 seconds in 0.5 steps.
            _perfPage.CreateFloat("Defeated Cleanup Secs", orange, ModPreferences.DeadDespawnSeconds.Value, 0.5f, 0f, 12f, (val) =>
            {
                ModPreferences.DeadDespawnSeconds.Value = val;
                ModPreferences.Save();
            });
            // Range 1 to 24 in steps of 1. Only the preference is stored here; nothing in this
            // file reads it.
            _perfPage.CreateInt("Max Active Beasts", Color.white, ModPreferences.MaxActiveBeasts.Value, 1, 1, 24, (val) =>
            {
                ModPreferences.MaxActiveBeasts.Value = val;
                ModPreferences.Save();
            });


            // ==============================================================
            // 3. SPAWN CUSTOMIZER & WAVES RULES
            // ==============================================================
            _customizerPage = _mainPage.CreatePage("Beast & Waves Rules", yellow, 0, true);
            // These spawn-time choices are saved but not pushed to living beasts. They act as
            // defaults for later spawns; the menu buttons above pass their own overrides in place
            // of them.
            _customizerPage.CreateEnum("Beast Size / Type", yellow, ModPreferences.SpawnArchetype.Value, (val) =>
            {
                ModPreferences.SpawnArchetype.Value = (BeastArchetype)val;
                ModPreferences.Save();
            });
            _customizerPage.CreateEnum("Jelly Color", pink, ModPreferences.SpawnColor.Value, (val) =>
            {
                ModPreferences.SpawnColor.Value = (BeastColorChoice)val;
                ModPreferences.Save();
            });
            _customizerPage.CreateEnum("Costume Accessory", blue, ModPreferences.SpawnCostume.Value, (val) =>
            {
                ModPreferences.SpawnCostume.Value = (BeastCostumeChoice)val;
                ModPreferences.Save();
            });
            _customizerPage.CreateEnum("Team Mode", green, ModPreferences.TeamMode.Value, (val) =>
            {
                ModPreferences.TeamMode.Value = (BeastTeamMode)val;
                ModPreferences.Save();
            });
            _customizerPage.CreateBool("Waves: KO Counts As Kill", green, ModPreferences.WavesKOCountsAsKill.Value, (val) =>
            {
                ModPreferences.WavesKOCountsAsKill.Value = val;
                ModPreferences.Save();
            });
            _customizerPage.CreateEnum("AI Vision / Range", Color.cyan, ModPreferences.TargetingStyle.Value, (val) =>
            {
                ModPreferences.TargetingStyle.Value = (TargetingStyleMode)val;
                ModPreferences.Save();
            });
            _customizerPage.CreateBool("Stop Targeting KO Player", green, ModPreferences.IgnoreRagdolledPlayer.Value, (val) =>
            {
                ModPreferences.IgnoreRagdolledPlayer.Value = val;
                ModPreferences.Save();
            });
            _customizerPage.CreateBool("Beasts Grab & Lift NPCs", orange, ModPreferences.AllowBeastGrabbing.Value, (val) =>
            {
                ModPreferences.AllowBeastGrabbing.Value = val;
                ModPreferences.Save();
            });
            _customizerPage.CreateBool("Fight BONELAB NPCs Too", red, ModPreferences.FightBonelabNPCs.Value, (val) =>
            {
                ModPreferences.FightBonelabNPCs.Value = val;
                ModPreferences.Save();
            });
            // Turning this off makes OnUpdate skip the whole double-tap check, including the
            // controller and pop-up menu lookups.
            _customizerPage.CreateBool("Double-Tap Left A QuickSpawn", Color.white, ModPreferences.QuickSpawnDoubleTapA.Value, (val) =>
            {
                ModPreferences.QuickSpawnDoubleTapA.Value = val;
                ModPreferences.Save();
            });


            // ==============================================================
            // 4. RAGDOLL BRIDGE SETTINGS
            // ==============================================================
            _ragdollPage = _mainPage.CreatePage("Player Ragdoll Settings", blue, 0, true);
            // Ragdoll preferences are only saved here; RagdollPlayerBridge is what reads them
            // during play.
            _ragdollPage.CreateBool("Ragdoll Player On Punch", green, ModPreferences.RagdollPlayerOnPunch.Value, (val) =>
            {
                ModPreferences.RagdollPlayerOnPunch.Value = val;
                ModPreferences.Save();
            });
            _ragdollPage.CreateEnum("Ragdoll Trigger", yellow, ModPreferences.RagdollTrigger.Value, (val) =>
            {
                ModPreferences.RagdollTrigger.Value = (RagdollTriggerMode)val;
                ModPreferences.Save();
            });
            _ragdollPage.CreateEnum("Ragdoll Mode Override", Color.cyan, ModPreferences.FallbackStyle.Value, (val) =>
            {
                ModPreferences.FallbackStyle.Value = (FallbackRagdollStyle)val;
                ModPreferences.Save();
            });
            // Range 0 to 8 seconds in 0.5 steps. Per the label, 0 means the player stands up by
            // hand.
            _ragdollPage.CreateFloat("Auto Stand-Up (0=Manual)", orange, ModPreferences.AutoStandUpSeconds.Value, 0.5f, 0f, 8f, (val) =>
            {
                ModPreferences.AutoStandUpSeconds.Value = val;
                ModPreferences.Save();
            });
            // Range 0.25 to 5 in 0.25 steps.
            _ragdollPage.CreateFloat("Punch Knockback Mult", red, ModPreferences.PunchKnockbackMult.Value, 0.25f, 0.25f, 5f, (val) =>
            {
                ModPreferences.PunchKnockbackMult.Value = val;
                ModPreferences.Save();
            });
            _ragdollPage.CreateBool("Deal Health Damage", pink, ModPreferences.DealPlayerHealthDamage.Value, (val) =>
            {
                ModPreferences.DealPlayerHealthDamage.Value = val;
                ModPreferences.Save();
            });
            _ragdollPage.CreateFunction("Force Stand Up Now", Color.white, () =>
            {
                // Skipped when no rig is loaded, for example between levels.
                if (Player.RigManager != null) RagdollPlayerBridge.UnragdollPlayerRig(Player.RigManager);
            });


            // ==============================================================
            // 5. AI & TUNING
            // ==============================================================
            _tuningPage = _mainPage.CreatePage("AI & Combat Tuning", purple, 0, true);
            // Difficulty is pushed to living beasts right away, as are the KO settings below.
            _tuningPage.CreateEnum("AI Difficulty", red, ModPreferences.Difficulty.Value, (val) =>
            {
                ModPreferences.Difficulty.Value = (AIDifficultyMode)val;
                ModPreferences.Save();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
            });
            // Tuning-page twin of the main page's KO slider. This one is built later in the same
            // pass, so it can update the new _mainPunchesElem at once.
            _tuningPunchesElem = _tuningPage.CreateInt("Hard Punches To KO", yellow, ModPreferences.PunchesToKnockOut.Value, 1, 1, 15, (val) =>
            {
                ModPreferences.PunchesToKnockOut.Value = val;
                if (_mainPunchesElem != null) _mainPunchesElem.Value = val;
                ModPreferences.Save();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
            });
            // Range 0.25 to 4 in 0.25 steps, scaling how hard beasts are to knock out on top of
            // the punch count.
            _tuningPage.CreateFloat("Fine KO Resistance Mult", orange, ModPreferences.KnockoutResistance.Value, 0.25f, 0.25f, 4f, (val) =>
            {
                ModPreferences.KnockoutResistance.Value = val;
                ModPreferences.Save();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
            });
            // Tuning-page twin of the main Move Speed slider, with the same hundredths rounding
            // and two-way sync.
            _tuningMoveSpeedElem = _tuningPage.CreateFloat("Move Speed Mult", green, ModPreferences.MoveSpeedMult.Value, 0.1f, 0.1f, 3.0f, (val) =>
            {
                float clamped = Mathf.Round(val * 100f) * 0.01f;
                ModPreferences.MoveSpeedMult.Value = clamped;
                if (_mainMoveSpeedElem != null) _mainMoveSpeedElem.Value = clamped;
                ModPreferences.Save();
            });
            _tuningPage.CreateBool("Mortal Beasts (Can Die)", red, ModPreferences.MortalBeasts.Value, (val) =>
            {
                ModPreferences.MortalBeasts.Value = val;
                ModPreferences.Save();
            });
            _tuningPage.CreateFloat("Sound & Voice Volume", Color.cyan, ModPreferences.SoundVolume.Value, 0.1f, 0f, 1.5f, (val) =>
            {
                ModPreferences.SoundVolume.Value = val;
                ModPreferences.Save();
            });
            // Restores the gameplay defaults, pushes them to living beasts, then rebuilds the menu
            // so the sliders show the restored values.
            _tuningPage.CreateFunction("Reset Gameplay Defaults", Color.white, () =>
            {
                ModPreferences.ResetGameplayDefaults();
                GangBeastBrain.ApplyLiveSettingsToActiveBeasts();
                RebuildMenu();
                WavesMinigame.SendToast("Defaults Restored", "Move Speed = 0.4, Ragdoll On Punch = OFF, Hard Punches = 4", NotificationType.Information, 2.5f);
            });
        }
    }

    // Forwards attacks received by Marrow ImpactProperties to the owning beast
    [HarmonyPatch(typeof(Il2CppSLZ.Marrow.ImpactProperties), "ReceiveAttack")]
    internal static class ImpactPropertiesReceiveAttackPatch
    {
        /// <summary>
        /// Runs after the game's own ReceiveAttack. Harmony binds __instance by name to the
        /// ImpactProperties that took the hit. Hits on anything not mapped to a beast are ignored,
        /// and exceptions are swallowed so the game's attack handling still finishes.
        /// </summary>
        private static void Postfix(Il2CppSLZ.Marrow.ImpactProperties __instance, Attack attack)
        {
            try
            {
                if (GangBeastBrain.TryGetBeastByImpact(__instance, out GangBeastBrain brain))
                    brain.ReceiveMarrowAttack(attack);
            }
            catch { }
        }
    }
}
