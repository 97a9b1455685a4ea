/*
 * Registers a MelonPreferences category and creates typed, persisted entries for spawning, teams,
 * combat, difficulty and performance, exposing each as a static property that other code reads and
 * writes. Initialize must run before any entry property is touched, since every property is null
 * until it does. It first checks whether the game runs on Android and uses that result to choose
 * Quest or PC defaults for the performance entries. A one-time flag entry forces two gameplay
 * values on first startup. The reset and preset methods overwrite groups of entries and then
 * persist them through Save.
 */
using System;
using MelonLoader;
using BoneLib;

namespace GangBeastsAI
{
    /// <summary>
    /// Registers and stores persistent mod settings inside UserData/MelonPreferences.cfg.
    /// </summary>
    public static class ModPreferences
    {
        // ===================== DETECTED DEVICE TYPE =====================
        public static bool IsQuestDevice { get; private set; } = false;

        // ===================== CATEGORY =====================
        public static MelonPreferences_Category Category { get; private set; }

        // ===================== SPAWN SIZE =====================
        public static MelonPreferences_Entry<BeastArchetype> SpawnArchetype { get; private set; }
        // ===================== SPAWN COLOR / COSTUME =====================
        public static MelonPreferences_Entry<BeastColorChoice> SpawnColor { get; private set; }
        public static MelonPreferences_Entry<BeastCostumeChoice> SpawnCostume { get; private set; }

        // ===================== TEAM / TARGETING =====================
        public static MelonPreferences_Entry<BeastTeamMode> TeamMode { get; private set; }
        public static MelonPreferences_Entry<TargetingStyleMode> TargetingStyle { get; private set; }
        public static MelonPreferences_Entry<bool> IgnoreRagdolledPlayer { get; private set; }
        public static MelonPreferences_Entry<bool> AllowBeastGrabbing { get; private set; }

        // ===================== NPC ENEMIES =====================
        public static MelonPreferences_Entry<bool> FightBonelabNPCs { get; private set; }
        public static MelonPreferences_Entry<bool> WavesKOCountsAsKill { get; private set; }

        // ===================== COMBAT KNOCKBACK/RAGDOLL =====================
        public static MelonPreferences_Entry<bool> RagdollPlayerOnPunch { get; private set; }
        /// <summary>
        /// Consulted only while RagdollPlayerOnPunch is true; any value other than KnockoutBuildup
        /// takes the single-hit path, where one strike of 8 damage or more knocks the player down.
        /// </summary>
        public static MelonPreferences_Entry<RagdollTriggerMode> RagdollTrigger { get; private set; }
        /// <summary>
        /// With UseRagdollPlayerPref but no external RagdollPlayer API found, the built-in path
        /// runs with a full rig shutdown, the same as every style other than ArmControlOnly.
        /// </summary>
        public static MelonPreferences_Entry<FallbackRagdollStyle> FallbackStyle { get; private set; }
        /// <summary>
        /// OnUpdate only counts this down when it is above 0.05, so 0 turns automatic stand-up off
        /// and leaves the thumbstick click as the only built-in way to stand.
        /// </summary>
        public static MelonPreferences_Entry<float> AutoStandUpSeconds { get; private set; }
        /// <summary>
        /// Scales the beast's knockbackSpeed on the player's pelvis before the 9 m/s cap, so large
        /// multipliers stop adding force once the cap is reached.
        /// </summary>
        public static MelonPreferences_Entry<float> PunchKnockbackMult { get; private set; }
        /// <summary>
        /// When true, strike damage also goes to the rig's Health component; this runs before the
        /// ragdoll check and does not depend on it.
        /// </summary>
        public static MelonPreferences_Entry<bool> DealPlayerHealthDamage { get; private set; }

        // ===================== AI DIFFICULTY =====================
        public static MelonPreferences_Entry<AIDifficultyMode> Difficulty { get; private set; }
        public static MelonPreferences_Entry<int> PunchesToKnockOut { get; private set; }
        public static MelonPreferences_Entry<float> KnockoutResistance { get; private set; }
        public static MelonPreferences_Entry<float> MoveSpeedMult { get; private set; }
        public static MelonPreferences_Entry<bool> MortalBeasts { get; private set; }
        public static MelonPreferences_Entry<float> SoundVolume { get; private set; }
        public static MelonPreferences_Entry<bool> QuickSpawnDoubleTapA { get; private set; }

        // ===================== QUEST / VR PERFORMANCE PRESETS =====================
        public static MelonPreferences_Entry<PhysicsQualityPreset> PhysicsQuality { get; private set; }
        public static MelonPreferences_Entry<AITickRateMode> AITickRate { get; private set; }
        public static MelonPreferences_Entry<BeastVisualQuality> VisualQuality { get; private set; }
        public static MelonPreferences_Entry<BeastGripCoverage> GripCoverage { get; private set; }
        public static MelonPreferences_Entry<bool> EnableShadows { get; private set; }
        public static MelonPreferences_Entry<bool> EnableFacialBlendShapes { get; private set; }
        public static MelonPreferences_Entry<bool> DynamicDistanceLOD { get; private set; }
        public static MelonPreferences_Entry<float> DeadDespawnSeconds { get; private set; }
        public static MelonPreferences_Entry<int> MaxActiveBeasts { get; private set; }
        public static MelonPreferences_Entry<bool> QuestPerfMode { get; private set; }
        /// <summary>
        /// The stored key differs from the property name; changing that key string makes the
        /// first-startup block run again for every existing config, because the new key starts out
        /// false.
        /// </summary>
        public static MelonPreferences_Entry<bool> FirstStartupDefaultsApplied { get; private set; }

        public static void Initialize()
        {
            // Any exception from the platform check leaves this false, so detection failures fall
            // back to the PC defaults below.
            bool isQuest = false;
            try
            {
                isQuest = HelperMethods.IsAndroid();
            }
            catch { }
            IsQuestDevice = isQuest;

            // Saved values are looked up by this category identifier, so changing it leaves
            // previously saved settings behind and every entry starts over from its default.
            Category = MelonPreferences.CreateCategory("GangBeastsAI_v2", "Gang Beasts AI v2");

            // ===================== SPAWN SIZE =====================
            SpawnArchetype = Category.CreateEntry(
                "SpawnArchetype",
                BeastArchetype.Normal);

            // ===================== SPAWN COLOR / COSTUME =====================
            SpawnColor = Category.CreateEntry(
                "SpawnColor",
                BeastColorChoice.Random);

            SpawnCostume = Category.CreateEntry(
                "SpawnCostume",
                BeastCostumeChoice.Random);

            // ===================== TEAM / TARGETING =====================
            TeamMode = Category.CreateEntry(
                "TeamMode",
                BeastTeamMode.GangBeastsBrawl);

            TargetingStyle = Category.CreateEntry(
                "TargetingStyle",
                TargetingStyleMode.AuthenticGangBeastsFOV);
            IgnoreRagdolledPlayer = Category.CreateEntry(
                "IgnoreRagdolledPlayer",
                true);

            AllowBeastGrabbing = Category.CreateEntry(
                "AllowBeastGrabbing",
                true);

            // ===================== NPC ENEMIES =====================
            FightBonelabNPCs = Category.CreateEntry(
                "FightBonelabNPCs",
                true);

            WavesKOCountsAsKill = Category.CreateEntry(
                "WavesKOCountsAsKill",
                true);

            // When false, OnBeastStrikeHitPlayer returns before any knockdown logic, but knockback
            // and optional health damage are still applied.
            RagdollPlayerOnPunch = Category.CreateEntry(
                "RagdollPlayerOnPunch",
                false);

            RagdollTrigger = Category.CreateEntry(
                "RagdollTrigger",
                RagdollTriggerMode.EverySolidPunch);

            FallbackStyle = Category.CreateEntry(
                "FallbackStyle",
                FallbackRagdollStyle.UseRagdollPlayerPref);

            AutoStandUpSeconds = Category.CreateEntry(
                "AutoStandUpSeconds",
                2.5f);

            PunchKnockbackMult = Category.CreateEntry(
                "PunchKnockbackMult",
                1.15f);

            DealPlayerHealthDamage = Category.CreateEntry(
                "DealPlayerHealthDamage",
                false);

            Difficulty = Category.CreateEntry(
                "Difficulty",
                AIDifficultyMode.NormalWaves);

            PunchesToKnockOut = Category.CreateEntry(
                "PunchesToKnockOut",
                4);

            KnockoutResistance = Category.CreateEntry(
                "KnockoutResistance",
                1.0f);

            MoveSpeedMult = Category.CreateEntry(
                "MoveSpeedMult",
                0.4f);

            MortalBeasts = Category.CreateEntry(
                "MortalBeasts",
                false);

            SoundVolume = Category.CreateEntry(
                "SoundVolume",
                1.0f);

            QuickSpawnDoubleTapA = Category.CreateEntry(
                "QuickSpawnDoubleTapA",
                false);

            // The isQuest choices below are only defaults for entries not yet in the config; a
            // value already saved there is kept.
            PhysicsQuality = Category.CreateEntry(
                "PhysicsQuality",
                isQuest ? PhysicsQualityPreset.Quest3SBalanced : PhysicsQualityPreset.HighEcoPC);

            AITickRate = Category.CreateEntry(
                "AITickRate",
                isQuest ? AITickRateMode.SmartAdaptive : AITickRateMode.FullPhysicsRate);

            VisualQuality = Category.CreateEntry(
                "VisualQuality",
                isQuest ? BeastVisualQuality.QuestBalanced : BeastVisualQuality.UltraFull);

            GripCoverage = Category.CreateEntry(
                "GripCoverage",
                isQuest ? BeastGripCoverage.SmartCore8Limbs : BeastGripCoverage.FullBody16Limbs);

            // Shadows default to on for PC and off when the device is detected as Android.
            EnableShadows = Category.CreateEntry(
                "EnableShadows",
                !isQuest);

            EnableFacialBlendShapes = Category.CreateEntry(
                "EnableFacialBlendShapes",
                true);

            DynamicDistanceLOD = Category.CreateEntry(
                "DynamicDistanceLOD",
                true);

            DeadDespawnSeconds = Category.CreateEntry(
                "DeadDespawnSeconds",
                2.5f);

            // The PC default of 14 matches none of the presets further down, which use 8, 10 and
            // 16.
            MaxActiveBeasts = Category.CreateEntry(
                "MaxActiveBeasts",
                isQuest ? 8 : 14);

            // Starts out equal to the detection result, but the presets set it on their own
            // afterwards, so it can later disagree with IsQuestDevice.
            QuestPerfMode = Category.CreateEntry(
                "QuestPerfMode",
                isQuest);

            FirstStartupDefaultsApplied = Category.CreateEntry(
                "FirstStartupApplied_v25",
                false);

            // Runs on a fresh config or one that lacks the flag key; it overwrites MoveSpeedMult
            // and RagdollPlayerOnPunch even if an older config held other values.
            if (!FirstStartupDefaultsApplied.Value)
            {
                MoveSpeedMult.Value = 0.4f;
                RagdollPlayerOnPunch.Value = false;
                // The flag is set before Save so the written file records it and this block does
                // not repeat on the next start.
                FirstStartupDefaultsApplied.Value = true;
                Save();
            }
        }

        // ==================== CONVENIENCE RESETS =========================
        public static void ResetGameplayDefaults()
        {
            // Restores the same values as the CreateEntry defaults; spawn choices, RagdollTrigger,
            // FallbackStyle, AutoStandUpSeconds, SoundVolume, QuickSpawnDoubleTapA and all
            // performance entries are left as they are.
            MoveSpeedMult.Value = 0.4f;
            RagdollPlayerOnPunch.Value = false;
            PunchesToKnockOut.Value = 4;
            KnockoutResistance.Value = 1.0f;
            Difficulty.Value = AIDifficultyMode.NormalWaves;
            TeamMode.Value = BeastTeamMode.GangBeastsBrawl;
            TargetingStyle.Value = TargetingStyleMode.AuthenticGangBeastsFOV;
            WavesKOCountsAsKill.Value = true;
            IgnoreRagdolledPlayer.Value = true;
            AllowBeastGrabbing.Value = true;
            FightBonelabNPCs.Value = true;
            PunchKnockbackMult.Value = 1.15f;
            DealPlayerHealthDamage.Value = false;
            MortalBeasts.Value = false;
            Save();
        }

        public static void ApplyPresetQuestMaxFPS()
        {
            // Lowest-cost settings: half-rate AI, four gripping limbs, no shadows or facial blend
            // shapes, at most 8 beasts, and dead beasts removed after 1.8 s instead of 2.5.
            PhysicsQuality.Value = PhysicsQualityPreset.PotatoMaxFPS;
            AITickRate.Value = AITickRateMode.EcoHalfRate;
            VisualQuality.Value = BeastVisualQuality.MaxFPSMinimal;
            GripCoverage.Value = BeastGripCoverage.Essential4Limbs;
            EnableShadows.Value = false;
            EnableFacialBlendShapes.Value = false;
            DynamicDistanceLOD.Value = true;
            DeadDespawnSeconds.Value = 1.8f;
            MaxActiveBeasts.Value = 8;
            QuestPerfMode.Value = true;
            Save();
        }

        public static void ApplyPresetQuest3SBalanced()
        {
            // Matches the first-run Quest defaults exactly, except that MaxActiveBeasts is 10
            // instead of 8.
            PhysicsQuality.Value = PhysicsQualityPreset.Quest3SBalanced;
            AITickRate.Value = AITickRateMode.SmartAdaptive;
            VisualQuality.Value = BeastVisualQuality.QuestBalanced;
            GripCoverage.Value = BeastGripCoverage.SmartCore8Limbs;
            EnableShadows.Value = false;
            EnableFacialBlendShapes.Value = true;
            DynamicDistanceLOD.Value = true;
            DeadDespawnSeconds.Value = 2.5f;
            MaxActiveBeasts.Value = 10;
            QuestPerfMode.Value = true;
            Save();
        }

        public static void ApplyPresetPCVRUltra()
        {
            // Differs from the first-run PC defaults in physics quality, distance LOD turned off,
            // a 4 s despawn delay and a cap of 16 beasts.
            PhysicsQuality.Value = PhysicsQualityPreset.UltraAuthentic;
            AITickRate.Value = AITickRateMode.FullPhysicsRate;
            VisualQuality.Value = BeastVisualQuality.UltraFull;
            GripCoverage.Value = BeastGripCoverage.FullBody16Limbs;
            EnableShadows.Value = true;
            EnableFacialBlendShapes.Value = true;
            DynamicDistanceLOD.Value = false;
            DeadDespawnSeconds.Value = 4.0f;
            MaxActiveBeasts.Value = 16;
            QuestPerfMode.Value = false;
            // Each preset writes all of its values first and saves once at the end, so the config
            // file is rewritten only once per preset.
            Save();
        }

        public static void Save()
        {
            try
            {
                // Writes every registered preferences category; if this throws, only this mod's
                // category is written instead.
                MelonPreferences.Save();
            }
            catch
            {
                // Category may still be null if Save is called before Initialize; a failure here
                // is swallowed, so the new values stay in memory without being written to disk.
                try { Category?.SaveToFile(false); } catch { }
            }
        }
    }
}
