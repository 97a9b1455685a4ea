namespace GangBeastsAI
{
    // The enums the mod's files name. Member order matters where the code casts to int or
    // compares order, as noted per enum.

    // RandomMix draws among Normal, Tiny and BigBrute at spawn.
    public enum BeastArchetype { Normal, Tiny, BigBrute, BossTitan, RandomMix }

    // Matched by name, uppercased, against the palette (RED, BLUE).
    public enum BeastColorChoice { Random, Red, Blue }

    public enum BeastCostumeChoice { Random, ClassicJelly, BaseballCap, AviatorShades, Mustache, CapAndShades, CapAndMustache, FullTrucker }

    // Brawl puts every beast in gang 0, free-for-all in gang -1 (everyone's rival), bodyguard in
    // gang 1 (the player's side).
    public enum BeastTeamMode { GangBeastsBrawl, FreeForAll, BodyguardAlly }

    public enum TargetingStyleMode { AuthenticGangBeastsFOV, FullArenaAwareness }

    public enum RagdollTriggerMode { EverySolidPunch, KnockoutBuildup }

    public enum FallbackRagdollStyle { UseRagdollPlayerPref, ArmControlOnly }

    public enum AIDifficultyMode { SillyGoober, NormalWaves, RowdyBrawler, Nightmare }

    // HighEcoPC and the presets after it are the two PC presets, which skip punch CCD.
    public enum PhysicsQualityPreset { PotatoMaxFPS, Quest3SBalanced, HighEcoPC, UltraAuthentic }

    public enum AITickRateMode { FullPhysicsRate, SmartAdaptive, EcoHalfRate }

    public enum BeastVisualQuality { MaxFPSMinimal, QuestBalanced, UltraFull }

    public enum BeastGripCoverage { Essential4Limbs, SmartCore8Limbs, FullBody16Limbs }

    // Stand is first because it is the brain's start state.
    public enum FemurActorState { Stand, Idle, Run, Jump, Fall, Climb, Unconscious, Dead }

    public enum FemurTargetKind { None, Player, Beast, BonelabNpc, Prop }

    // None and Null are one value: FemurMovement tests None, FemurControl Null.
    public enum FemurArmAction { Null, None = Null, Readying, Punching, Resetting, Grabbing, Cheering }

    public enum FemurHeadAction { Null, None = Null, Readying, Headbutting, Resetting }

    public enum FemurLegAction { Null, None = Null, Readying, Kicking, Resetting }

    public enum FemurSide { Left, Right }

    // Bent (the default) and Straight are half a cycle apart.
    public enum FemurPose { Bent, Forward, Straight, Behind }

    public enum FemurPartType { Head, Body, Limb, Foot }

    public enum BeastLimbRole { Body, Head, LeftHand, RightHand, LeftFoot, RightFoot, LocomotionBall }
}
