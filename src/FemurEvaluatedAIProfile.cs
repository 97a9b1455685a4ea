/*
 * Builds one beast's melee, knockout and damage tuning from its archetype and the chosen
 * difficulty. Evaluate first turns the difficulty mode into a single multiplier, dMul. It then
 * fills a fresh struct from a fixed table for the archetype, where some fields scale with dMul and
 * the rest stay constant. The struct keeps no other state, so each call returns an independent
 * value.
 */
using UnityEngine;

namespace GangBeastsAI
{
    /// <summary>
    /// Combines archetype tuning with adaptive difficulty for movement + melee FSM.
    /// </summary>
    public struct FemurEvaluatedAIProfile
    {
        public float MaxUnconsciousStartTime;
        public float ReceivedDamageModifier;
        public float PunchDamageModifier;
        public float PunchForceModifier;
        public float PunchFollowDistance;
        public float PunchFollowTime;
        public float PunchReachDistance;
        public float LiftTimerModifier;
        public float PunchDelayModifier;
        public float WindupTime;
        public float PunchTime;
        public float ResetPunchTime;
        public float CycleModifier;

        public static FemurEvaluatedAIProfile Evaluate(BeastArchetype archetype, AIDifficultyMode diffMode)
        {
            // Any mode not listed falls back to 1, the same as NormalWaves. No arm yields zero, so
            // the divisions by dMul below are always defined.
            float dMul = diffMode switch
            {
                AIDifficultyMode.SillyGoober => 0.65f,
                AIDifficultyMode.NormalWaves => 1.00f,
                AIDifficultyMode.RowdyBrawler => 1.35f,
                AIDifficultyMode.Nightmare => 1.85f,
                _ => 1.00f,
            };

            // The discard arm covers every archetype not named here with the baseline table.
            return archetype switch
            {
                BeastArchetype.BigBrute => new FemurEvaluatedAIProfile
                {
                    MaxUnconsciousStartTime = 7f / Mathf.Lerp(1f, 1.35f, Mathf.Clamp01(dMul - 0.8f)),
                    ReceivedDamageModifier = 0.85f,
                    PunchDamageModifier = 0.55f * dMul,
                    PunchForceModifier = 6.5f * Mathf.Lerp(0.8f, 1.25f, Mathf.Clamp01(dMul * 0.5f)),
                    PunchFollowDistance = 2.20f,
                    PunchFollowTime = 1.2f,
                    PunchReachDistance = 0.35f,
                    LiftTimerModifier = 1.0f,
                    PunchDelayModifier = 2.0f / dMul,
                    WindupTime = 0.72f,
                    PunchTime = 0.16f,
                    ResetPunchTime = 0.24f,
                    CycleModifier = 0.58f * Mathf.Lerp(0.9f, 1.15f, Mathf.Clamp01(dMul * 0.5f))
                },
                BeastArchetype.Tiny => new FemurEvaluatedAIProfile
                {
                    MaxUnconsciousStartTime = 3f,
                    ReceivedDamageModifier = 1.25f,
                    PunchDamageModifier = 0.35f * dMul,
                    PunchForceModifier = 0.40f,
                    PunchFollowDistance = 2.00f,
                    PunchFollowTime = 1.0f,
                    PunchReachDistance = 0.38f,
                    LiftTimerModifier = 1.0f,
                    PunchDelayModifier = 0.75f / dMul,
                    WindupTime = 0.11f,
                    PunchTime = 0.11f,
                    ResetPunchTime = 0.18f,
                    CycleModifier = 2.8f
                },
                BeastArchetype.BossTitan => new FemurEvaluatedAIProfile
                {
                    MaxUnconsciousStartTime = 6.5f,
                    ReceivedDamageModifier = 0.55f,
                    PunchDamageModifier = 1.15f * dMul,
                    PunchForceModifier = 9.00f,
                    PunchFollowDistance = 2.80f,
                    PunchFollowTime = 1.5f,
                    PunchReachDistance = 0.55f,
                    LiftTimerModifier = 1.2f,
                    PunchDelayModifier = 1.85f / dMul,
                    WindupTime = 0.80f,
                    PunchTime = 0.18f,
                    ResetPunchTime = 0.26f,
                    CycleModifier = 0.62f
                },
                _ => new FemurEvaluatedAIProfile
                {
                    MaxUnconsciousStartTime = 5f,
                    ReceivedDamageModifier = 1f,
                    PunchDamageModifier = 1f * dMul,
                    PunchForceModifier = 1.00f * Mathf.Lerp(0.85f, 1.25f, Mathf.Clamp01(dMul * 0.5f)),
                    PunchFollowDistance = 2.00f,
                    PunchFollowTime = 1.0f,
                    PunchReachDistance = 0.42f,
                    LiftTimerModifier = 1.0f,
                    PunchDelayModifier = 1.50f / dMul,
                    WindupTime = 0.20f,
                    PunchTime = 0.13f,
                    ResetPunchTime = 0.20f,
                    CycleModifier = 1.0f * Mathf.Lerp(0.92f, 1.15f, Mathf.Clamp01(dMul * 0.5f))
                }
            };
        }
    }
}
