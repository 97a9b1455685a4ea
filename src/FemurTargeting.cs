/*
 * Chooses and keeps a combat target for one beast, and caches a nearby drop-off point for throwing
 * downed actors. The owning brain calls TickUpdate with its frame delta. That call revalidates the
 * current target, refreshes the throw point every 2 s, and re-scores candidates every 0.25 s in
 * FindActorsAndTargets. Candidates are the player, rival beasts and game NPCs, and the lowest
 * score wins. The Notify methods open time windows that change eligibility and zero the scan
 * timer, so the next tick rescans. The NPC list and its refresh time are static, shared by every
 * instance, and emptied by ClearSceneCaches.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow;
using HarmonyLib;
using System.Reflection;
using static BoneLib.Player;

namespace GangBeastsAI
{
    /// <summary>
    /// Player / Beast / BONELAB NPC / prop target state and cheap throw-lane cache.
    /// </summary>
    public sealed partial class FemurTargeting
    {
        /// <summary>
        /// Seconds between full target scans once the randomized first delay has run out.
        /// </summary>
        public const float TargetUpdateFreq = 0.25f;
        /// <summary>
        /// The full cone angle; scoring compares against the cosine of half of it.
        /// </summary>
        public const float DefaultFovDegrees = 125f;

        private readonly GangBeastBrain _owner;
        private float _targetUpdateTimer;
        private float _throwPointUpdateTimer;

        private GangBeastBrain _lastAttackerBeast;
        /// <summary>
        /// Deadlines are compared with Time.time, which starts at 0, so -10 means the window has
        /// already expired.
        /// </summary>
        private float _provokedByPlayerUntil = -10f;
        private float _provokedByBeastUntil = -10f;

        /// <summary>Won't chase the player while this is later than now.</summary>
        private float _leavePlayerAloneUntil = -10f;

        public FemurTargetKind CurrentKind { get; private set; }
        public GangBeastBrain TargetBeast { get; private set; }
        public AIBrain TargetNpc { get; private set; }
        public Rigidbody TargetPropRb { get; private set; }
        public bool IsTargetUnconscious { get; private set; }
        public Vector3 LastKnownTargetPos { get; private set; }

        public bool HasThrowPoint { get; private set; }
        public Vector3 NearestThrowPoint { get; private set; }
        public Vector3 ThrowOutwardDir { get; private set; }

        public bool HasTarget => CurrentKind != FemurTargetKind.None;

        public FemurTargeting(GangBeastBrain owner)
        {
            _owner = owner;
            // Random first delays spread scans from many beasts across different frames.
            _targetUpdateTimer = UnityEngine.Random.Range(0.02f, 0.15f);
            _throwPointUpdateTimer = UnityEngine.Random.Range(0.20f, 0.90f);
        }

        public void NotifyProvokedByPlayer(float duration = 7f)
        {
            // Max keeps a longer provocation that is already running. Resetting the leave-alone
            // deadline and the timer makes the player eligible on the very next tick.
            _provokedByPlayerUntil = Mathf.Max(_provokedByPlayerUntil, Time.time + duration);
            _leavePlayerAloneUntil = -10f;
            _targetUpdateTimer = 0f;
        }

        public void NotifyProvokedByBeast(GangBeastBrain attacker, float duration = 7f)
        {
            if (attacker == null || attacker == _owner) return;
            _lastAttackerBeast = attacker;
            // Only one attacking beast is remembered, so a new attacker replaces the previous one
            // and its window.
            _provokedByBeastUntil = Time.time + duration;
            _targetUpdateTimer = 0f;
        }

        public void NotifyPlayerKnockedOutCooldown(float cooldown = 3f)
        {
            // The target is dropped only if it is the player and downed players are set to be
            // ignored; otherwise only the cooldown changes.
            _leavePlayerAloneUntil = Mathf.Max(_leavePlayerAloneUntil, Time.time + cooldown);
            if (CurrentKind == FemurTargetKind.Player && ModPreferences.IgnoreRagdolledPlayer.Value)
                ClearTarget();
        }

        public void ClearTarget()
        {
            CurrentKind = FemurTargetKind.None;
            TargetBeast = null;
            TargetNpc = null;
            TargetPropRb = null;
            IsTargetUnconscious = false;
        }

        /// <summary>
        /// The validation here runs before the scan in the same call. This order lets
        /// FindActorsAndTargets keep a follow-through target without checking whether it died this
        /// frame.
        /// </summary>
        public void TickUpdate(float dt, float followGraceRemaining)
        {
            // Validate current target cheaply.
            if (CurrentKind == FemurTargetKind.Beast)
            {
                // A zero Pointer means the native object behind the wrapper is gone, so the target
                // is dropped and a rescan is forced.
                if (TargetBeast == null || TargetBeast.Pointer == IntPtr.Zero || TargetBeast.IsDead)
                {
                    ClearTarget();
                    _targetUpdateTimer = 0f;
                }
                else
                {
                    IsTargetUnconscious = TargetBeast.IsUnconscious;
                }
            }
            else if (CurrentKind == FemurTargetKind.BonelabNpc)
            {
                if (TargetNpc == null || TargetNpc.Pointer == IntPtr.Zero || TargetNpc.isDead)
                {
                    ClearTarget();
                    _targetUpdateTimer = 0f;
                }
                else
                {
                    IsTargetUnconscious = IsBonelabNpcDowned(TargetNpc);
                }
            }
            else if (CurrentKind == FemurTargetKind.Player)
            {
                // A downed player is dropped only when the preference says so. Otherwise the
                // target stays, and IsTargetUnconscious tells callers it is down.
                bool playerDown = RagdollPlayerBridge.IsPlayerUnconsciousOrRecovering();
                IsTargetUnconscious = playerDown;
                if (playerDown && ModPreferences.IgnoreRagdolledPlayer.Value)
                {
                    // The beast cheers and then ignores the player for 3 s, so the next scan
                    // cannot pick the player straight back.
                    _owner.TriggerVictoryCheer();
                    NotifyPlayerKnockedOutCooldown(3f);
                    ClearTarget();
                    _targetUpdateTimer = 0f;
                }
            }
            else if (CurrentKind == FemurTargetKind.Prop)
            {
                // A lost prop is cleared without forcing a rescan; the normal 0.25 s timer
                // applies.
                if (TargetPropRb == null || TargetPropRb.Pointer == IntPtr.Zero)
                    ClearTarget();
            }

            // Throw-lane raycast cache (cheap, bounded).
            _throwPointUpdateTimer -= dt;
            if (_throwPointUpdateTimer <= 0f)
            {
                // Only the first refresh uses the random offset; after that it runs every 2 s.
                _throwPointUpdateTimer = 2.0f;
                // A throw point is computed only when grabbing is on and a downed actor is within
                // 5.5 m of the hips; otherwise any old point is discarded.
                if (ModPreferences.AllowBeastGrabbing.Value && AnyUnconsciousActorNearby(5.5f))
                    UpdateThrowPoints();
                else
                    HasThrowPoint = false;
            }

            _targetUpdateTimer -= dt;
            if (_targetUpdateTimer <= 0f)
            {
                _targetUpdateTimer = TargetUpdateFreq;
                // A positive follow-grace keeps the current target if it is still readable.
                FindActorsAndTargets(followGraceRemaining > 0f);
            }
        }

        /// <summary>Public aim anchors for moving targets (prediction uses real velocity when available).</summary>
        public bool TryGetTargetAimData(
            out Vector3 chestOrCenterPos,
            out Vector3 headOrUpperPos,
            out Vector3 velocity,
            out float approxRadius)
        {
            // These defaults are what callers get back when the method returns false.
            chestOrCenterPos = LastKnownTargetPos;
            headOrUpperPos = LastKnownTargetPos + Vector3.up * 0.25f;
            velocity = Vector3.zero;
            approxRadius = 0.28f;

            switch (CurrentKind)
            {
                case FemurTargetKind.Player:
                    if (!TryReadPlayerRigPositions(out chestOrCenterPos, out headOrUpperPos, out velocity))
                        return false;
                    approxRadius = 0.28f;
                    LastKnownTargetPos = chestOrCenterPos;
                    return true;
                case FemurTargetKind.Beast:
                    if (TargetBeast == null || TargetBeast.Pointer == IntPtr.Zero || TargetBeast.IsDead) return false;
                    chestOrCenterPos = TargetBeast.ChestPosition;
                    headOrUpperPos = TargetBeast.HeadPosition;
                    velocity = TargetBeast.ChestVelocity;
                    // The radius follows beast size, so a beast at scale 2 gets 0.48.
                    approxRadius = 0.24f * TargetBeast.Scale;
                    LastKnownTargetPos = chestOrCenterPos;
                    return true;
                case FemurTargetKind.BonelabNpc:
                    if (TargetNpc == null || TargetNpc.Pointer == IntPtr.Zero || TargetNpc.isDead) return false;
                    var pm = TargetNpc.puppetMaster;
                    Transform tr = (pm != null && pm.targetRoot != null) ? pm.targetRoot : TargetNpc.transform;
                    Rigidbody rb = null;
                    // When muscle 2 has a body, its rigidbody serves as the chest. Otherwise the
                    // first child rigidbody is used, and failing that a point 0.95 m above the
                    // root.
                    if (pm != null && pm.muscles != null && pm.muscles.Length > 2 && pm.muscles[2] != null && pm.muscles[2].marrowBody != null)
                        rb = pm.muscles[2].marrowBody._rigidbody;
                    if (rb == null)
                        rb = tr.GetComponentInChildren<Rigidbody>();
                    chestOrCenterPos = rb != null ? rb.position : tr.position + Vector3.up * 0.95f;
                    headOrUpperPos = chestOrCenterPos + Vector3.up * 0.28f;
                    if (rb != null) velocity = rb.velocity;
                    approxRadius = 0.28f;
                    LastKnownTargetPos = chestOrCenterPos;
                    return true;
                case FemurTargetKind.Prop:
                    if (TargetPropRb == null || TargetPropRb.Pointer == IntPtr.Zero) return false;
                    chestOrCenterPos = TargetPropRb.worldCenterOfMass;
                    headOrUpperPos = chestOrCenterPos;
                    velocity = TargetPropRb.velocity;
                    approxRadius = 0.25f;
                    LastKnownTargetPos = chestOrCenterPos;
                    return true;
            }
            // Reached for FemurTargetKind.None; LastKnownTargetPos is left unchanged.
            return false;
        }

        private void FindActorsAndTargets(bool keepCurrentWhileFollowing)
        {
            // A punch follow-through keeps a target that TickUpdate has just validated, so the
            // swing is not turned toward a new foe halfway.
            if (keepCurrentWhileFollowing && HasTarget && TryGetTargetAimData(out _, out _, out _, out _))
                return;

            float now = Time.time;
            Vector3 myPos = _owner.HipsPosition;
            Vector3 myEye = _owner.HeadPosition;
            Vector3 myFwd = _owner.ForwardFlat;

            // FOV mode sees 12 m inside a 125° cone but only 3 m behind; full arena sees 30 m all
            // round. cos(62.5°) ≈ 0.46, so a target 60° off the nose is in view.
            bool fullArena = ModPreferences.TargetingStyle.Value == TargetingStyleMode.FullArenaAwareness;
            float maxFwd = fullArena ? 30f : 12f;
            float maxRear = fullArena ? 30f : 3f;
            float cosHalfFov = Mathf.Cos(DefaultFovDegrees * 0.5f * Mathf.Deg2Rad);
            // Targets from 2.5 below to 3 above the hips, in units of scale (EvaluateCandidate).
            const float minRelY = -2.5f;
            const float maxRelY = 3f;
            // Downed actors are only worth a visit to grab them, and rank behind any standing foe.
            // Example: a downed beast 3 m away in FOV mode scores 0.25 + 0.5 = 0.75.
            bool grabDowned = ModPreferences.AllowBeastGrabbing.Value;
            const float downedPenalty = 0.5f;

            FemurTargetKind bestKind = FemurTargetKind.None;
            GangBeastBrain bestBeast = null;
            AIBrain bestNpc = null;
            bool bestDown = false;
            // Lower scores are better, and EvaluateCandidate never yields a negative one.
            float bestScore = float.MaxValue;

            // 1. The player, never for a beast of gang 1 (the player's side).
            if (_owner.GangId != 1 && now >= _leavePlayerAloneUntil &&
                TryReadPlayerRigPositions(out Vector3 pChest, out Vector3 pHead, out _))
            {
                bool playerDown = RagdollPlayerBridge.IsPlayerUnconsciousOrRecovering();
                bool provoked = now < _provokedByPlayerUntil;
                // A provocation also lets the player be seen outside the FOV cone at any allowed
                // distance.
                if (!(playerDown && ModPreferences.IgnoreRagdolledPlayer.Value) &&
                    EvaluateCandidate(myPos, myEye, myFwd, pChest, pHead, maxFwd, maxRear, minRelY, maxRelY, cosHalfFov, fullArena || provoked, out float s))
                {
                    // A player who hit this beast wins over everything else while it is angry.
                    bestScore = provoked ? -1f : s;
                    // The -1 score beats every score EvaluateCandidate can yield, since those are
                    // never negative.
                    bestKind = FemurTargetKind.Player;
                    bestDown = playerDown;
                }
            }

            // 2. Rival beasts; the last attacker counts as a rival while its provocation runs.
            var beasts = GangBeastBrain.ActiveBeasts;
            for (int i = 0; i < beasts.Count; i++)
            {
                GangBeastBrain b = beasts[i];
                if (b == null || b == _owner || b.IsDead) continue;
                bool provokedByThis = b == _lastAttackerBeast && now < _provokedByBeastUntil;
                // The last attacker passes as a rival even when it is in the same gang.
                if (!IsRivalBeast(b, provokedByThis)) continue;
                bool down = b.IsUnconscious;
                // When grabbing is off, downed beasts are never candidates.
                if (down && !grabDowned) continue;
                if (!EvaluateCandidate(myPos, myEye, myFwd, b.ChestPosition, b.HeadPosition, maxFwd, maxRear, minRelY, maxRelY, cosHalfFov, fullArena, out float s))
                    continue;
                if (down) s += downedPenalty;
                // The strict comparison keeps the earlier candidate on a tie, so the player beats
                // beasts and NPCs at an equal score.
                if (s < bestScore)
                {
                    bestScore = s;
                    bestKind = FemurTargetKind.Beast;
                    bestBeast = b;
                    bestDown = down;
                }
            }

            // 3. Game NPCs, re-listed at most every 3 s since FindObjectsOfType walks the scene.
            if (ModPreferences.FightBonelabNPCs.Value)
            {
                if (now >= _nextNpcCacheTime)
                {
                    _nextNpcCacheTime = now + 3f;
                    _cachedNpcs.Clear();
                    // If the scene query throws, the list may stay empty or partly filled until
                    // the next refresh 3 s later.
                    try
                    {
                        foreach (AIBrain found in UnityEngine.Object.FindObjectsOfType<AIBrain>())
                            if (found != null) _cachedNpcs.Add(found);
                    }
                    catch { }
                }

                for (int i = 0; i < _cachedNpcs.Count; i++)
                {
                    AIBrain npc = _cachedNpcs[i];
                    if (npc == null || npc.Pointer == IntPtr.Zero || npc.isDead) continue;
                    bool down = IsBonelabNpcDowned(npc);
                    if (down && !grabDowned) continue;
                    // The chest is taken 0.95 above the NPC's root, as in TryGetTargetAimData.
                    Vector3 npcChest = npc.transform.position + Vector3.up * 0.95f;
                    if (!EvaluateCandidate(myPos, myEye, myFwd, npcChest, npcChest + Vector3.up * 0.28f, maxFwd, maxRear, minRelY, maxRelY, cosHalfFov, fullArena, out float s))
                        continue;
                    if (down) s += downedPenalty;
                    if (s < bestScore)
                    {
                        bestScore = s;
                        bestKind = FemurTargetKind.BonelabNpc;
                        bestBeast = null;
                        bestNpc = npc;
                        bestDown = down;
                    }
                }
            }

            // Clearing first makes a scan that finds nothing leave the beast with no target. Prop
            // targets are never re-picked here.
            ClearTarget();
            if (bestKind == FemurTargetKind.None) return;
            CurrentKind = bestKind;
            TargetBeast = bestBeast;
            TargetNpc = bestNpc;
            IsTargetUnconscious = bestDown;
            // Refreshes LastKnownTargetPos from the chosen target's chest.
            TryGetTargetAimData(out _, out _, out _, out _);
        }

        /// <summary>
        /// Compares squared hip distances, so 5.5 m becomes 30.25 and no square root is needed.
        /// </summary>
        private bool AnyUnconsciousActorNearby(float radius)
        {
            Vector3 hips = _owner.HipsPosition;
            float rSq = radius * radius;
            var beasts = GangBeastBrain.ActiveBeasts;
            for (int i = 0; i < beasts.Count; i++)
            {
                GangBeastBrain b = beasts[i];
                if (b != null && b != _owner && b.IsUnconscious && (b.HipsPosition - hips).sqrMagnitude <= rSq)
                    return true;
            }
            // The NPC list is only filled while NPC fighting is on.
            for (int i = 0; i < _cachedNpcs.Count; i++)
            {
                AIBrain npc = _cachedNpcs[i];
                if (npc == null || npc.Pointer == IntPtr.Zero) continue;
                if (IsBonelabNpcDowned(npc) && (npc.transform.position - hips).sqrMagnitude <= rSq)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false and zero vectors when the rig, the head transform or the pelvis body is
        /// missing.
        /// </summary>
        private bool TryReadPlayerRigPositions(out Vector3 chest, out Vector3 head, out Vector3 velocity)
        {
            chest = Vector3.zero;
            head = Vector3.zero;
            velocity = Vector3.zero;
            PhysicsRig rig = Player.PhysicsRig;
            if (rig == null || rig.Pointer == IntPtr.Zero) return false;
            // Prefers Player.Head and falls back to the rig's own head transform.
            Transform headT = Player.Head != null ? Player.Head : rig.m_head;
            Rigidbody pelvis = rig.torso != null ? rig.torso.rbPelvis : null;
            if (headT == null || pelvis == null) return false;
            head = headT.position;
            // The chest is halfway from pelvis to head. Example: pelvis at 1.0 m and head at
            // 1.6 m give a chest at 1.3 m.
            chest = Vector3.Lerp(pelvis.position, head, 0.5f);
            velocity = pelvis.velocity;
            return true;
        }

        /// <summary>
        /// A negative gang on either side makes the pair rivals. Example: gangs 2 and 2 are allies,
        /// while gangs -1 and 2 are rivals. A provocation overrides both rules.
        /// </summary>
        private bool IsRivalBeast(GangBeastBrain other, bool provokedByThis)
        {
            if (provokedByThis) return true;
            if (_owner.GangId < 0 || other.GangId < 0) return true;
            return _owner.GangId != other.GangId;
        }

        /// <summary>
        /// Rejects a candidate outside the height band, the range, the view rules or line of sight,
        /// and otherwise scores it by normalized distance.
        /// </summary>
        private bool EvaluateCandidate(
            Vector3 myPos,
            Vector3 myEyePos,
            Vector3 myFwd,
            Vector3 targetPos,
            Vector3 targetHeadPos,
            float maxForwardDist,
            float maxRearDist,
            float minRelY,
            float maxRelY,
            float cosHalfFov,
            bool ignoreFovCone,
            out float score)
        {
            score = float.MaxValue;

            Vector3 deltaWorld = targetPos - myPos;
            // Height is measured in owner scale, floored at 0.75. At scale 1, a target 2.8 m up
            // passes. At scale 0.5 the divisor is 0.75, giving 3.73, which is rejected.
            float relYNorm = deltaWorld.y / Mathf.Max(0.75f, _owner.Scale);
            if (relYNorm < minRelY || relYNorm > maxRelY) return false;

            Vector3 deltaFlat = new Vector3(deltaWorld.x, 0f, deltaWorld.z);
            float horizDist = deltaFlat.magnitude;
            // The forward limit is a horizontal radius and applies in every direction, behind as
            // well.
            if (horizDist > maxForwardDist) return false;

            bool isInFov = true;
            // Within 0.4 m the direction is unreliable, so the target counts as in view.
            if (horizDist > 0.4f)
            {
                Vector3 dirFlat = deltaFlat / horizDist;
                isInFov = Vector3.Dot(myFwd, dirFlat) >= cosHalfFov;
                // Outside the cone, a target is kept only within maxRearDist or when the cone is
                // ignored.
                if (!isInFov && !ignoreFovCone && horizDist > maxRearDist) return false;
            }

            // Line of sight is tested only beyond 1.35 m, which also keeps raycasts off the
            // closest targets.
            if (horizDist > 1.35f && IsBlockedByWorldWall(myEyePos, targetHeadPos)) return false;

            // Example in FOV mode: a target 6 m ahead scores 6 / 12 = 0.5, and one 2 m behind
            // scores 2 / 12 + 0.15 ≈ 0.32.
            score = horizDist / Mathf.Max(1f, maxForwardDist) + (isInFov ? 0f : 0.15f);
            return true;
        }

        /// <summary>
        /// Only static or kinematic colliders block, and only if they belong to neither the owner
        /// nor the player rig. Hits with normal.y above 0.65, slopes under about 49°, count as
        /// floor and never block.
        /// </summary>
        private bool IsBlockedByWorldWall(Vector3 fromEye, Vector3 toHead)
        {
            Vector3 dir = toHead - fromEye;
            float d = dir.magnitude;
            // Eye and head under 0.6 m apart are never treated as blocked.
            if (d < 0.6f) return false;
            // The ray stops 0.32 m short of the head point.
            if (Physics.Raycast(fromEye, dir / d, out RaycastHit hit, d - 0.32f, BeastGrips.SolidRayMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.normal.y > 0.65f) return false;
                Rigidbody hrb = hit.rigidbody;
                if (hrb == null || hrb.isKinematic)
                {
                    Transform ht = hit.transform;
                    if (ht != null && !ht.IsChildOf(_owner.transform) &&
                        (Player.RigManager == null || !ht.IsChildOf(Player.RigManager.transform)))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resetting the time to 0 makes the next scan from any beast rebuild the list at once.
        /// </summary>
        public static void ClearSceneCaches()
        {
            _cachedNpcs.Clear();
            _nextNpcCacheTime = 0f;
        }

        /// <summary>
        /// One list and one refresh time serve all beasts, so whichever beast scans first after 3 s
        /// refreshes it for every beast.
        /// </summary>
        private static readonly List<AIBrain> _cachedNpcs = new(32);
        private static float _nextNpcCacheTime;

        private static bool IsBonelabNpcDowned(AIBrain npc)
        {
            // A missing or destroyed NPC counts as downed, so callers skip it or treat it as
            // grabbable, never as a live foe.
            if (npc == null || npc.Pointer == IntPtr.Zero) return true;
            if (npc.isDead) return true;
            try
            {
                // Any PuppetMaster state other than Alive counts as downed. An exception while
                // reading the state is ignored, and the NPC is then reported as up.
                if (npc.puppetMaster != null && npc.puppetMaster.state != PuppetMaster.State.Alive)
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Probes six directions 60° apart at 2.4 m and 4.8 m and keeps the closest drop-off. A
        /// non-self wall hit before a probe ends that direction. The ground ray reaches 2.3 m below
        /// the hips, so only a miss, or ground more than 2.2 m down, marks an edge.
        /// </summary>
        private void UpdateThrowPoints()
        {
            HasThrowPoint = false;
            // An airborne beast gets no throw point until a later refresh finds it grounded.
            if (!_owner.IsGrounded) return;
            Vector3 hips = _owner.HipsPosition;
            float bestDist = float.MaxValue;
            for (int i = 0; i < 6; i++)
            {
                float angle = i * (Mathf.PI / 3f);
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                for (int d = 1; d <= 2; d++)
                {
                    float checkDist = d * 2.40f;
                    Vector3 rayStart = hips + dir * checkDist + Vector3.up * 0.8f;
                    if (Physics.Raycast(hips + Vector3.up * 0.4f, dir, out RaycastHit wallHit, checkDist, BeastGrips.SolidRayMask, QueryTriggerInteraction.Ignore))
                    {
                        if (wallHit.transform != null && !wallHit.transform.IsChildOf(_owner.transform))
                            break;
                    }

                    if (!Physics.Raycast(rayStart, Vector3.down, out RaycastHit groundHit, 3.10f, BeastGrips.SolidRayMask, QueryTriggerInteraction.Ignore) ||
                        hips.y - groundHit.point.y > 2.2f)
                    {
                        // The point is set 0.9 m back from the probe and never closer than 0.6 m:
                        // 1.5 m for the 2.4 m probe and 3.9 m for the 4.8 m probe.
                        Vector3 validThrowPoint = hips + dir * Mathf.Max(0.6f, checkDist - 0.9f);
                        // On equal probe distances, the first direction tried (angle 0) keeps the
                        // point.
                        if (checkDist < bestDist)
                        {
                            bestDist = checkDist;
                            HasThrowPoint = true;
                            NearestThrowPoint = validThrowPoint;
                            ThrowOutwardDir = dir;
                        }
                        // Once an edge is found in this direction, the farther probe is skipped.
                        break;
                    }
                }
            }
        }
    }
}
