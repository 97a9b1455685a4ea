/*
 * Drives the moment-to-moment behaviour of one AI beast. Each ProcessFixedUpdate call reads the
 * actor's body and the targeting component, then runs a fixed chain of checks. Those checks write
 * public bindings (OnGround, Run, Lift, Duck, grab and punch flags, arm, head and leg actions) and
 * the RawDirection and Direction outputs. Most behaviour is a set of small timer-driven state
 * machines counted down by the fixed delta, and their timers persist between calls. Checks later
 * in the chain read flags set earlier in the same step; flags set later (notably Lift) are seen by
 * earlier checks only on the next step. A dead or unconscious actor has its bindings cleared and
 * runs no checks.
 */
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace GangBeastsAI;

public sealed partial class FemurControl
{
    /// <summary>
    /// The body being driven: positions, velocity, contacts, grabs and state changes all go through
    /// it.
    /// </summary>
    private readonly GangBeastBrain _actor;
    /// <summary>
    /// Supplies the current target, its last known position and consciousness, and the nearest
    /// throw point with its outward direction.
    /// </summary>
    private readonly FemurTargeting _targeting;

    // Boolean bindings
    public bool OnGround { get; private set; }
    public bool Run { get; private set; }
    public bool Lift { get; private set; }
    public bool Duck { get; private set; }
    /// <summary>
    /// Publicly settable; PunchGrabCheck and ReleaseCarryAndThrow also write both grab flags.
    /// </summary>
    public bool LeftGrab { get; set; }
    public bool RightGrab { get; set; }
    public bool LeftPunch { get; private set; }
    public bool RightPunch { get; private set; }

    // State bindings
    public FemurArmAction LeftArmAction { get; set; }
    public FemurArmAction RightArmAction { get; set; }
    public FemurHeadAction HeadAction { get; set; }
    public FemurLegAction LeftLegAction { get; set; }
    public FemurLegAction RightLegAction { get; set; }

    // Timers
    public float FollowTimer { get; private set; }
    private float _fallTimer;
    private float _climbTimer;
    /// <summary>
    /// Starting at 0.6 blocks any jump for the first 0.6 s of updates.
    /// </summary>
    private float _jumpDelay = 0.6f;
    /// <summary>
    /// Together with _runTimer, splits long chases into run bursts of up to 5.5 s, each followed by
    /// a short walk.
    /// </summary>
    private float _runDelay;
    private float _runTimer;
    /// <summary>
    /// Delays before each arm may start a windup; they count down only while that arm is idle and a
    /// conscious target exists.
    /// </summary>
    private float _leftPunchDelay;
    private float _rightPunchDelay;
    private float _leftArmTimer;
    private float _rightArmTimer;
    /// <summary>
    /// Initial grace periods before the first headbutt (2.0 s) and first kick (2.5 s) can start.
    /// </summary>
    private float _headbuttDelay = 2.0f;
    private float _kickDelay = 2.5f;
    private float _headActionTimer;
    private float _legActionTimer;
    /// <summary>
    /// The leg the single kick state machine is driving; the other leg's binding is held at Null.
    /// </summary>
    private FemurSide _kickSide = FemurSide.Right;
    /// <summary>
    /// Time left carrying a downed load before it is thrown.
    /// </summary>
    private float _liftTimer;

    // Cheering & Dodging state cache
    private float _cheerDurationTimer;
    private float _duckActiveTimer;
    private float _duckCooldownTimer;
    /// <summary>
    /// Starts at zero, so the first eligible step probes for incoming punches straight away.
    /// </summary>
    private float _dodgeProbeTimer;

    // Outputs
    public Vector3 RawDirection { get; private set; } = Vector3.forward;
    /// <summary>
    /// RawDirection after obstacle steering when moving, or a facing direction when standing; jump
    /// impulses and throws use it.
    /// </summary>
    public Vector3 Direction { get; private set; } = Vector3.forward;

    // Strafing and steering cache
    private float _strafeSign = 1.0f;
    private float _strafeSwapTimer;
    /// <summary>
    /// Together with the cached direction, lets obstacle raycasts run at most every 0.1 s while the
    /// wish direction stays similar.
    /// </summary>
    private float _steerCacheTimer;
    private Vector3 _cachedSteeredDir = Vector3.forward;

    /// <summary>
    /// Randomises the starting delays, so beasts created together begin their timers out of step.
    /// The left punch range (0.15–0.5 s) ends before the right one (0.55–1.05 s) begins, so the
    /// left arm is always ready first.
    /// </summary>
    public FemurControl(GangBeastBrain actor, FemurTargeting targeting)
    {
        _actor = actor;
        _targeting = targeting;
        _leftPunchDelay = Random.Range(0.15f, 0.5f);
        _rightPunchDelay = Random.Range(0.55f, 1.05f);

        _wanderDecisionTimer = Random.Range(0.8f, 2.5f);
        _strafeSign = Random.value < 0.5f ? -1.0f : 1.0f;
        _strafeSwapTimer = Random.Range(1.2f, 2.8f);
        _steerCacheTimer = Random.Range(0.0f, 0.1f);
    }

    // Cheer trigger
    public void TriggerCheer(float duration = 1.15f)
    {
        // Extends the cheer without ever shortening it: with 0.5 s left a call with 1.15 sets
        // 1.15, but with 2.0 s left the timer stays at 2.0.
        _cheerDurationTimer = Mathf.Max(_cheerDurationTimer, duration);
    }

    /// <summary>
    /// Clears the action bindings and their phase timers. OnGround, the direction outputs, run and
    /// strafe state, and the punch, jump, headbutt and kick delays are kept. It runs every step
    /// while the actor is dead or unconscious.
    /// </summary>
    public void ResetVariables()
    {
        Run = false;
        Lift = false;
        Duck = false;
        LeftGrab = false;
        RightGrab = false;
        LeftPunch = false;
        RightPunch = false;
        LeftArmAction = FemurArmAction.Null;
        RightArmAction = FemurArmAction.Null;
        HeadAction = FemurHeadAction.Null;
        LeftLegAction = FemurLegAction.Null;
        RightLegAction = FemurLegAction.Null;
        _leftArmTimer = 0f;
        _rightArmTimer = 0f;
        _headActionTimer = 0f;
        _legActionTimer = 0f;
        _liftTimer = 0f;
        _climbTimer = 0f;
        _cheerDurationTimer = 0f;
        _duckActiveTimer = 0f;
    }

    // Home anchor
    private Vector3 _homeAnchorPos;
    private bool _hasHomeAnchor;

    // Wandering & idle sit
    private Vector3 _wanderGoalPos;
    private float _wanderDecisionTimer;
    private bool _isWandering;
    /// <summary>
    /// Counts quiet seconds without a target; at 12 s or more, pauses become long sits.
    /// </summary>
    private float _idleSitTimer;

    public void ProcessFixedUpdate(float fdt, in FemurEvaluatedAIProfile profile)
    {
        // Runs before the life gate, so a beast that starts unconscious still anchors at its first
        // position.
        if (!_hasHomeAnchor)
        {
            _homeAnchorPos = _actor.HipsPosition;
            _wanderGoalPos = _homeAnchorPos;
            _hasHomeAnchor = true;
        }

        // AI state control gate
        bool isAlive = _actor.State != FemurActorState.Dead && _actor.State != FemurActorState.Unconscious;
        // Returning here also skips every timer, so delays resume where they stopped once the
        // actor is conscious again.
        if (!isAlive)
        {
            ResetVariables();
            return;
        }

        // Timers update
        if (FollowTimer > 0f) FollowTimer -= fdt;
        if (_jumpDelay > 0f) _jumpDelay -= fdt;
        if (_duckCooldownTimer > 0f) _duckCooldownTimer -= fdt;
        if (_steerCacheTimer > 0f) _steerCacheTimer -= fdt;

        // Cheering timeout:
        // If actively cheering, count down.
        // If a conscious target is within close proximity, cancel the cheer at once.
        if (_cheerDurationTimer > 0f)
        {
            _cheerDurationTimer -= fdt;
            // End cheering if a combat target is within 4.5m
            if (_targeting.HasTarget && !_targeting.IsTargetUnconscious)
            {
                // The distance is measured in 3D from the chest, so height difference also counts
                // toward the 4.5 m limit.
                float dToFoe = (_actor.ChestPosition - _targeting.LastKnownTargetPos).sqrMagnitude;
                if (dToFoe <= 20.25f) // 20.25 = 4.5m squared
                {
                    _cheerDurationTimer = 0f; // STOP CHEERING
                }
            }
        }

        // Execution order
        GroundCheck();
        FallCheck(fdt);
        ClimbCheck(fdt);
        DuckDodgeCheck(fdt);      // Evaluates proactive defensive ducking
        DirectionCheck(fdt, in profile);
        RunCheck(fdt, in profile);
        JumpRunCheck(in profile);
        LiftCheck(fdt, in profile);
        PunchGrabCheck(fdt, in profile);
        HeadbuttCheck(fdt, in profile);
        KickStompCheck(fdt, in profile);
    }

    // --- 1. Ground and Support State ---

    private void GroundCheck()
    {
        // 1. Physical contact of the ground parts
        bool physicalContact = _actor.AnyGroundPartTouching();

        // 2. Spherecast probe below the feet when no contact is reported
        if (!physicalContact && _actor.HipsVelocity.y <= 2.2f)
        {
            // The probe runs only when contacts report nothing and the hips rise no faster than
            // 2.2, so a fast upward launch is not grounded by it. At Scale 1 the sphere of radius
            // 0.15 starts 0.1 above the ball and sweeps 0.2 down.
            Vector3 footPos = _actor.BallPosition;
            float safeRadius = 0.15f * _actor.Scale;

            if (Physics.SphereCast(footPos + Vector3.up * (0.1f * _actor.Scale), safeRadius, Vector3.down,
                out RaycastHit hit, 0.20f * _actor.Scale, BeastGrips.SolidRayMask, QueryTriggerInteraction.Ignore))
            {
                // Hits on the beast's own body are ignored, and so are surfaces whose normal.y is
                // under 0.55, steeper than about 57°.
                if (hit.transform != null && !hit.transform.IsChildOf(_actor.transform) &&
                    hit.normal.y >= 0.55f)
                {
                    bool isSafeSurface = true;
                    // Another beast counts as floor only if it is grounded or unconscious; an
                    // airborne conscious beast, or a failed lookup giving null, does not.
                    if (hit.rigidbody != null && GangBeastBrain.TryGetBeastByRigidbody(hit.rigidbody, out GangBeastBrain otherBeast))
                    {
                        if (otherBeast == null || (!otherBeast.IsGrounded && !otherBeast.IsUnconscious))
                        {
                            isSafeSurface = false;
                        }
                    }

                    if (isSafeSurface)
                    {
                        physicalContact = true;
                        _actor.NotifySphereCastGroundSupport(hit.normal);
                    }
                }
            }
        }
        OnGround = physicalContact;

        // Landing: a Jump or Fall ends once vertical speed is at most 1.8, so a beast still rising
        // right after takeoff keeps its Jump state. The choice between Run and Idle uses
        // RawDirection from the previous step, because DirectionCheck runs later.
        if (OnGround)
        {
            if (_actor.State == FemurActorState.Fall || _actor.State == FemurActorState.Jump)
            {
                if (_actor.HipsVelocity.y <= 1.8f)
                {
                    _fallTimer = 0f;
                    _actor.SetActorState(RawDirection.sqrMagnitude > 0.05f ? FemurActorState.Run : FemurActorState.Idle);
                }
            }
        }
    }

    /// <summary>
    /// Only 0.2 s of continuous airtime switches to Fall, which also overrides a Jump state. With
    /// fdt 0.02 that takes about ten airborne steps, so brief contact losses while walking do not
    /// trigger it.
    /// </summary>
    private void FallCheck(float fdt)
    {
        if (!OnGround)
        {
            _fallTimer += fdt;
            if (_fallTimer >= 0.20f && _actor.State != FemurActorState.Climb)
            {
                _actor.SetActorState(FemurActorState.Fall);
            }
        }
        else
        {
            _fallTimer = 0f;
        }
    }

    // --- 2. Climb Check ---

    private void ClimbCheck(float fdt)
    {
        // Support from a grab on a static world ledge
        bool hasSupport = _actor.IsGrabbingStaticWorldLedge();

        // Climbing needs the beast airborne, gripping a static ledge and not carrying. The climb
        // time accumulates to a 2 s cap. Past the cap the timer is not reset while still hanging,
        // so the state falls through to Fall and climbing cannot restart until the beast lands or
        // lets go.
        if (!OnGround && hasSupport && !Lift && _climbTimer < 2.0f)
        {
            _climbTimer += fdt;
            _actor.SetActorState(FemurActorState.Climb);
            return;
        }

        if (OnGround || !hasSupport)
        {
            _climbTimer = 0f;
        }

        // End mounting state sequence
        if (_actor.State == FemurActorState.Climb)
        {
            // The state is still Climb only if the previous step climbed, so this runs once on
            // leaving the climb.
            _actor.SetActorState(OnGround ? FemurActorState.Idle : FemurActorState.Fall);
        }
    }

    // --- 3. Duck & Dodge Defensive Check (20 Hz query) ---

    private void DuckDodgeCheck(float fdt)
    {
        // Keep ducking active for up to 340ms!
        if (_duckActiveTimer > 0f)
        {
            _duckActiveTimer -= fdt;
            Duck = _duckActiveTimer > 0f && OnGround && !Lift;
            return;
        }

        Duck = false;
        // Probes run only against player targets, while grounded, not carrying and off cooldown.
        if (!OnGround || Lift || _duckCooldownTimer > 0f || _targeting.CurrentKind != FemurTargetKind.Player)
            return;

        _dodgeProbeTimer -= fdt;
        if (_dodgeProbeTimer > 0f)
            return;
        _dodgeProbeTimer = 0.05f; // 20 Hz query

        // Looks for an incoming player punch within 1.35 × Scale of the head.
        if (RagdollPlayerBridge.TryGetIncomingPlayerPunch(
            _actor.HeadPosition, 1.35f * _actor.Scale, out _))
        {
            float ducking = ModPreferences.Difficulty.Value switch
            {
                AIDifficultyMode.SillyGoober => 0.12f,
                AIDifficultyMode.NormalWaves => 0.32f,
                AIDifficultyMode.RowdyBrawler => 0.58f,
                AIDifficultyMode.Nightmare => 0.78f,
                _ => 0.32f,
            };

            // The cooldown is set before the roll, so a failed roll also waits 1.4–2.6 s before
            // the next probe. For example, on NormalWaves a detected punch is ducked about one
            // time in three.
            _duckCooldownTimer = Random.Range(1.4f, 2.6f);
            if (Random.value < ducking)
            {
                _duckActiveTimer = 0.34f; // Sustain duck state for 340ms!
                Duck = true;
                // Caps the left arm's delay at 0.1 s, so a left windup can start soon after the
                // duck.
                _leftPunchDelay = Mathf.Min(_leftPunchDelay, 0.1f);
            }
        }
    }

    // --- 4. Steered Direction Check & Macro-Separation ---

    private Vector3 ComputeNeighborSeparation(Vector3 myPos)
    {
        // Returns a horizontal push away from nearby beasts, skipping self, the current beast
        // target and any dead or unconscious beast.
        var beasts = GangBeastBrain.ActiveBeasts;
        int count = beasts.Count;
        if (count <= 1) return Vector3.zero;

        GangBeastBrain myTarget = _targeting.CurrentKind == FemurTargetKind.Beast ? _targeting.TargetBeast : null;
        Vector3 sep = Vector3.zero;

        for (int i = 0; i < count; i++)
        {
            GangBeastBrain b = beasts[i];
            if (b == null || b == _actor || b == myTarget || b.IsDead || b.IsUnconscious)
                continue;

            Vector3 bp = b.HipsPosition;
            float dx = myPos.x - bp.x;
            float dz = myPos.z - bp.z;

            // The push radius is 0.95 × the mean scale. For two Scale 1 beasts, r = 0.95; at 0.5 m
            // apart f = (1 − 0.5 / 0.95) × 0.58 ≈ 0.275, and it fades to 0 at 0.95 m.
            float r = 0.95f * (_actor.Scale + b.Scale) * 0.5f;
            float distSq = dx * dx + dz * dz;

            // Pairs closer than 2 cm (0.0004 = 0.02²) are skipped, because dividing by that
            // distance would give an unreliable direction.
            if (distSq > 0.0004f && distSq < r * r) // Ignored distances < 2cm!
            {
                if (Mathf.Abs(myPos.y - bp.y) < 1.4f)
                {
                    float dist = Mathf.Sqrt(distSq);
                    float f = (1.0f - dist / r) * 0.58f;
                    sep.x += (dx / dist) * f;
                    sep.z += (dz / dist) * f;
                }
            }
        }

        // Many neighbours can add up past 0.8, so the sum is clamped to length 0.8 (0.64 = 0.8²).
        if (sep.sqrMagnitude > 0.64f)
            sep = sep.normalized * 0.8f;

        return sep;
    }

    // Cached Raycast Steering execution (Runs at 10 Hz)
    private Vector3 GetSteeredDirectionCached(Vector3 hipsPos, Vector3 desiredDir, bool checkJumpStep)
    {
        // Both vectors are unit length, so a dot product above 0.25 means the new wish lies within
        // about 75° of the cached result. Sharper turns, or an expired timer, force fresh
        // raycasts. Cache hits skip the step-jump test as well.
        if (_steerCacheTimer > 0f && Vector3.Dot(_cachedSteeredDir, desiredDir) > 0.25f)
        {
            return _cachedSteeredDir; // Cache hit
        }

        // Cache miss, check the physics environment dynamically
        _steerCacheTimer = 0.10f; // Sustain steering cache for 100ms
        _cachedSteeredDir = ApplyObstacleAvoidance(hipsPos, desiredDir, checkJumpStep);
        return _cachedSteeredDir;
    }

    private Vector3 ApplyObstacleAvoidance(Vector3 hipsPos, Vector3 desiredDir, bool checkJumpStep)
    {
        // Casts two rays along the wish direction, 0.85 × Scale long: one just below the hips and
        // one 0.38 × Scale above them.
        Vector3 originLow = hipsPos - (Vector3.up * (0.1f * _actor.Scale));
        Vector3 originHigh = hipsPos + (Vector3.up * (0.38f * _actor.Scale));
        float dist = 0.85f * _actor.Scale;

        bool lowHitting = RaycastEnvironment(originLow, desiredDir, dist);
        bool highHitting = RaycastEnvironment(originHigh, desiredDir, dist);

        // Low blocked with high clear is treated as a step and jumped, but only when checkJumpStep
        // is set (DirectionCheck passes Run). Jump rechecks its own conditions, so the returned
        // direction is unchanged even if no jump happens.
        if (lowHitting && !highHitting && checkJumpStep && OnGround && _jumpDelay <= 0f)
        {
            Jump();
            return desiredDir;
        }

        if (!lowHitting && !highHitting)
            return desiredDir;

        // Tries 40° then 75° off the wish, the −Y rotation first at each angle, using only the
        // high ray. The first clear direction wins, and if all four are blocked the beast turns
        // straight back.
        Vector3 fanLeft1 = Quaternion.Euler(0f, -40f, 0f) * desiredDir;
        Vector3 fanRight1 = Quaternion.Euler(0f, 40f, 0f) * desiredDir;

        if (!RaycastEnvironment(originHigh, fanLeft1, dist)) return fanLeft1;
        if (!RaycastEnvironment(originHigh, fanRight1, dist)) return fanRight1;

        Vector3 fanLeft2 = Quaternion.Euler(0f, -75f, 0f) * desiredDir;
        Vector3 fanRight2 = Quaternion.Euler(0f, 75f, 0f) * desiredDir;

        if (!RaycastEnvironment(originHigh, fanLeft2, dist)) return fanLeft2;
        if (!RaycastEnvironment(originHigh, fanRight2, dist)) return fanRight2;

        return -desiredDir;
    }

    private bool RaycastEnvironment(Vector3 origin, Vector3 dir, float dist)
    {
        // Physics.Raycast reports only the closest hit, so a player or beast in front makes the
        // whole ray count as clear.
        if (Physics.Raycast(origin, dir, out RaycastHit hit, dist, BeastGrips.SolidRayMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.transform != null && !hit.transform.IsChildOf(_actor.transform))
            {
                if (Player.RigManager != null && hit.transform.IsChildOf(Player.RigManager.transform))
                    return false;

                if (hit.rigidbody != null && GangBeastBrain.TryGetBeastByRigidbody(hit.rigidbody, out GangBeastBrain _))
                    return false;

                // Only surfaces steeper than about 55° (normal.y < 0.57) count as obstacles;
                // gentler slopes are walked up.
                return hit.normal.y < 0.57f;
            }
        }
        return false;
    }

    private void DirectionCheck(float fdt, in FemurEvaluatedAIProfile profile)
    {
        // Chooses a horizontal wish and a standing facing with this priority: carrying to a throw
        // point, then engaging a target, then wandering. While cheering with no target, the wish
        // stays zero apart from neighbour separation. Lift here is the value LiftCheck set on the
        // previous step.
        Vector3 hips = _actor.HipsPosition;
        Vector3 desired = Vector3.zero;
        Vector3 facing = Vector3.zero;
        bool sitting = false;

        if (Lift && _targeting.HasThrowPoint)
        {
            // Carrying: walk the load to the nearest ledge and face out over it for the toss.
            // Within 0.5 m of the point (0.25 = 0.5²) the beast stops and waits for the lift
            // timer.
            Vector3 toLedge = _targeting.NearestThrowPoint - hips;
            toLedge.y = 0f;
            facing = _targeting.ThrowOutwardDir;
            if (toLedge.sqrMagnitude > 0.25f) desired = toLedge.normalized;
        }
        else if (_targeting.HasTarget)
        {
            _isWandering = false;
            _idleSitTimer = 0f;
            Vector3 toTarget = _targeting.LastKnownTargetPos - hips;
            toTarget.y = 0f;
            float dist = toTarget.magnitude;
            // When the target is almost exactly at the hips, the chest forward direction stands in
            // for the undefined direction.
            Vector3 toDir = dist > 0.01f ? toTarget / dist : _actor.ForwardFlat;
            facing = toDir;

            if (_targeting.IsTargetUnconscious)
            {
                // A downed target is walked up to and stood over from 1.0 × Scale, inside the
                // 1.35 × Scale grab reach.
                if (dist > 1.0f * _actor.Scale) desired = toDir;
            }
            else if (dist > profile.PunchFollowDistance)
            {
                desired = toDir;
            }
            else
            {
                // Inside the follow distance the beast circles the target by _strafeSign,
                // swapping sides every 1.2–2.8 s.
                _strafeSwapTimer -= fdt;
                if (_strafeSwapTimer <= 0f)
                {
                    _strafeSign = -_strafeSign;
                    _strafeSwapTimer = Random.Range(1.2f, 2.8f);
                }
                // A quarter turn of toDir: with _strafeSign 1 and toDir (0,0,1) the side vector is
                // (1,0,0).
                Vector3 side = new Vector3(toDir.z, 0f, -toDir.x) * _strafeSign;
                // The approach weight reaches zero at 0.9 × Scale and backs off inside it.
                // Example at Scale 1: at 2.0 m the mix is 1.0 in and 0.6 sideways, about 31° off
                // the line; at 0.9 m it is sideways only.
                float approach = Mathf.Clamp(dist - 0.9f * _actor.Scale, -0.5f, 1f);
                // The back-off is capped at −0.5, reached at 0.4 m for Scale 1, so at very close
                // range the beast retreats at that strength while circling.
                desired = toDir * approach + side * 0.6f;
            }
        }
        else if (_cheerDurationTimer <= 0f)
        {
            // No target: wander between goals near the home anchor. _idleSitTimer counts the
            // quiet time; once it passes 12 s, the next pause is a long sit.
            _idleSitTimer += fdt;
            _wanderDecisionTimer -= fdt;
            Vector3 toGoal = _wanderGoalPos - hips;
            toGoal.y = 0f;

            // A walk ends within 0.6 m of its goal (0.36 = 0.6²) or when its time runs out, e.g.
            // against a wall. A pause lasts 1.5–4 s, a sit 8–14 s.
            if (_isWandering && (toGoal.sqrMagnitude < 0.36f || _wanderDecisionTimer <= 0f))
            {
                _isWandering = false;
                _wanderDecisionTimer = _idleSitTimer >= 12f ? Random.Range(8f, 14f) : Random.Range(1.5f, 4f);
            }
            else if (!_isWandering && _wanderDecisionTimer <= 0f)
            {
                // Getting up from a sit restarts the quiet time.
                if (_idleSitTimer >= 12f) _idleSitTimer = 0f;
                // The next goal lies 1.5–4 m from the home anchor, with 3–6 s to reach it, so a
                // beast never strays far from where it was spawned.
                float angle = Random.Range(0f, 2f * Mathf.PI);
                float radius = Random.Range(1.5f, 4f);
                _wanderGoalPos = _homeAnchorPos + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                _isWandering = true;
                _wanderDecisionTimer = Random.Range(3f, 6f);
                // Recomputed so the freshly picked goal drives movement in this same step.
                toGoal = _wanderGoalPos - hips;
                toGoal.y = 0f;
            }

            if (_isWandering && toGoal.sqrMagnitude > 0.0001f) desired = toGoal.normalized;
            // Sitting is reported only while paused after 12 s of quiet; it maps to Idle instead
            // of Stand.
            sitting = !_isWandering && _idleSitTimer >= 12f;
        }

        // Neighbours push apart even a standing beast, so beasts bunched together spread out.
        desired += ComputeNeighborSeparation(hips);
        desired.y = 0f;

        // 0.05 is the moving threshold GroundCheck also reads, a length of about 0.22.
        if (desired.sqrMagnitude > 0.05f)
        {
            RawDirection = desired.normalized;
            // Run is passed as the step-jump flag, so only running beasts hop up steps while
            // steering.
            Direction = GetSteeredDirectionCached(hips, RawDirection, Run);
        }
        else
        {
            // Standing, the beast faces its target or ledge, otherwise where its chest points.
            RawDirection = Vector3.zero;
            Direction = facing.sqrMagnitude > 0.01f ? facing : _actor.ForwardFlat;
        }

        // On the ground the state follows the motion. Jump, Fall and Climb are left to their own
        // checks.
        FemurActorState state = _actor.State;
        if (OnGround && state != FemurActorState.Jump && state != FemurActorState.Fall && state != FemurActorState.Climb)
        {
            _actor.SetActorState(RawDirection.sqrMagnitude > 0.05f ? FemurActorState.Run
                : (sitting ? FemurActorState.Idle : FemurActorState.Stand));
        }
    }

    private void RunCheck(float fdt, in FemurEvaluatedAIProfile profile)
    {
        if (!_targeting.HasTarget)
        {
            Run = false;
            return;
        }

        Vector3 toTarget = _targeting.LastKnownTargetPos - _actor.HipsPosition;
        // Only horizontal distance is compared, so a target far above or below still counts as
        // near.
        float distSq = (toTarget.x * toTarget.x) + (toTarget.z * toTarget.z);
        float maxSq = profile.PunchFollowDistance * profile.PunchFollowDistance;

        // Beyond follow distance the beast runs in bursts. _runTimer is not cleared when the
        // target comes close, so burst time carries over between chases.
        if (distSq > maxSq)
        {
            if (_runDelay > 0f)
            {
                _runDelay -= fdt;
                Run = false;
                return;
            }

            Run = true;
            _runTimer += fdt;
            if (_runTimer > 5.5f)
            {
                _runTimer = 0f;
                _runDelay = Random.Range(0.25f, 0.65f);
            }
        }
        else
        {
            // Inside follow distance the beast keeps running until within 1.1 × Scale, e.g. within
            // 1.1 m at Scale 1 it walks.
            float close = 1.1f * _actor.Scale;
            Run = distSq > (close * close);
        }
    }

    private void JumpRunCheck(in FemurEvaluatedAIProfile profile)
    {
        // Needs ground contact and lower-body support, an expired jump delay, a conscious target
        // and no carry.
        if (!OnGround || !_actor.AnyLowerSupportTouching() || _jumpDelay > 0f
            || !_targeting.HasTarget || _targeting.IsTargetUnconscious || Lift)
            return;

        Vector3 toTarget = _targeting.LastKnownTargetPos - _actor.HipsPosition;
        float h = Mathf.Sqrt((toTarget.x * toTarget.x) + (toTarget.z * toTarget.z));

        // A step jump fires when the target sits 0.75–1.9 m above the hips and within 2.2 m
        // horizontally.
        bool isStep = toTarget.y > 0.75f && toTarget.y < 1.9f && h < 2.2f;
        // The arc jump is a 0.6% chance per step. At 50 steps a second that is about a 26% chance
        // for each second spent running in the 1.8–2.8 m band.
        bool isArc = Run && h > 1.8f && h < 2.8f && Random.value < 0.006f;

        if (isStep || isArc)
        {
            Jump();
        }
    }

    /// <summary>
    /// Public and also reached from steering, so it repeats its own preconditions; a refused call
    /// changes nothing.
    /// </summary>
    public void Jump()
    {
        if (!OnGround || !_actor.AnyLowerSupportTouching() || _jumpDelay > 0f)
            return;

        _jumpDelay = Random.Range(1.4f, 2.6f);
        // Forcing OnGround false makes the rest of this step treat the beast as airborne.
        // GroundCheck decides again on the next step, and the 1.8 vertical-speed threshold there
        // delays the landing.
        OnGround = false;
        _actor.SetActorState(FemurActorState.Jump);
        _actor.ExecuteJumpImpulse(Direction);
    }

    // --- 5. Lift, Carry and Throw ---

    private void LiftCheck(float fdt, in FemurEvaluatedAIProfile profile)
    {
        // Cheering with no target: hold both arms in the cheer pose
        if (_cheerDurationTimer > 0f && !_targeting.HasTarget)
        {
            Lift = false;
            LeftArmAction = FemurArmAction.Cheering;
            RightArmAction = FemurArmAction.Cheering;
            return;
        }

        // Holding anything with either hand
        bool isHoldingGrab = _actor.HasLeftGrabJoint || _actor.HasRightGrabJoint;

        // With nothing held, any cheer pose left on the arms is dropped so punching can use them.
        if (!isHoldingGrab)
        {
            Lift = false;
            if (LeftArmAction == FemurArmAction.Cheering) LeftArmAction = FemurArmAction.Null;
            if (RightArmAction == FemurArmAction.Cheering) RightArmAction = FemurArmAction.Null;
            return;
        }

        // A conscious beast in the hands is let go without a toss, and the target is dropped.
        GangBeastBrain grabbedBeast = _actor.GetGrabbedBeast();
        if (grabbedBeast != null && !grabbedBeast.IsUnconscious)
        {
            ReleaseCarryAndThrow(false);
            return;
        }

        // Hanging from a ledge leaves Lift and the arms unchanged.
        if (_actor.IsGrabbingStaticWorldLedge())
        {
            return; // Hanging on a world ledge
        }

        // CARRY, THEN THROW
        if (!Lift)
        {
            Lift = true;
            // The carry lasts 1.4–3.0 s scaled by the profile; for example, a modifier of 0.5
            // gives 0.7–1.5 s.
            _liftTimer = Random.Range(1.4f, 3.0f) * profile.LiftTimerModifier;
        }

        // The carry reuses the cheer pose to hold the load overhead.
        LeftArmAction = FemurArmAction.Cheering;
        RightArmAction = FemurArmAction.Cheering;

        _liftTimer -= fdt;
        if (_liftTimer <= 0f)
        {
            ReleaseCarryAndThrow(true);
        }
    }

    /// <summary>
    /// Both arms go to Resetting for 0.2 s before punching can resume. The target is cleared
    /// whether or not the release is a throw.
    /// </summary>
    private void ReleaseCarryAndThrow(bool tossForward)
    {
        Lift = false;
        LeftGrab = false;
        RightGrab = false;
        LeftArmAction = FemurArmAction.Resetting;
        RightArmAction = FemurArmAction.Resetting;
        _leftArmTimer = 0.2f;
        _rightArmTimer = 0.2f;

        // A throw aims along Direction tilted up. With Direction (0,0,1) the impulse direction is
        // (0, 0.45, 1) / 1.097 ≈ (0, 0.41, 0.91), about 24° above level; a plain release passes
        // zero.
        _actor.ReleaseHandGrabs(tossForward ? (Direction + Vector3.up * 0.45f).normalized : Vector3.zero);
        _targeting.ClearTarget();
    }

    // --- 6. Punch & Grab Combat ---

    private void PunchGrabCheck(float fdt, in FemurEvaluatedAIProfile profile)
    {
        // Do not reset active arms if cheering with no target!
        if (Lift || (_cheerDurationTimer > 0f && !_targeting.HasTarget))
            return;

        if (!_targeting.HasTarget)
        {
            LeftGrab = false;
            RightGrab = false;
            LeftPunch = false;
            RightPunch = false;
            if (LeftArmAction != FemurArmAction.Null) LeftArmAction = FemurArmAction.Null;
            if (RightArmAction != FemurArmAction.Null) RightArmAction = FemurArmAction.Null;
            return;
        }

        // Measured from the chest, with horizontal and vertical gaps checked separately.
        Vector3 toTarget = _targeting.LastKnownTargetPos - _actor.ChestPosition;
        float h = Mathf.Sqrt((toTarget.x * toTarget.x) + (toTarget.z * toTarget.z));
        float vErr = Mathf.Abs(toTarget.y);

        // Downed target throw grabbing:
        if (_targeting.IsTargetUnconscious)
        {
            LeftPunch = false;
            RightPunch = false;

            // A downed target is taken with both hands only if grabbing is allowed in preferences,
            // a throw point exists, and the target is within 1.35 × Scale horizontally and 1.2
            // vertically; otherwise both arms go idle.
            bool canGrabDown = ModPreferences.AllowBeastGrabbing.Value && _targeting.HasThrowPoint &&
                               h <= (1.35f * _actor.Scale) && vErr <= 1.2f;

            if (canGrabDown)
            {
                LeftGrab = true;
                RightGrab = true;
                LeftArmAction = FemurArmAction.Grabbing;
                RightArmAction = FemurArmAction.Grabbing;
                return;
            }
            else
            {
                LeftGrab = false;
                RightGrab = false;
                LeftArmAction = FemurArmAction.Null;
                RightArmAction = FemurArmAction.Null;
                return;
            }
        }

        LeftGrab = false;
        RightGrab = false;

        // For example, at Scale 1 with PunchReachDistance 0.5, swings start within 1.65 m and
        // windups are abandoned beyond about 2.39 m.
        float reach = (1.15f * _actor.Scale) + profile.PunchReachDistance;
        bool inSwingRange = h <= reach && vErr <= (1.65f * _actor.Scale);
        bool farOutOfRange = h > reach * 1.45f;

        // Each call receives the other arm's action. The second call therefore sees the left arm's
        // already-updated state, and the left arm starting a windup raises the right delay first,
        // so both arms never begin winding up in the same step.
        UpdateSingleArmPunch(true, fdt, inSwingRange, farOutOfRange, RightArmAction, in profile, ref _leftPunchDelay, ref _leftArmTimer, ref _rightPunchDelay);
        UpdateSingleArmPunch(false, fdt, inSwingRange, farOutOfRange, LeftArmAction, in profile, ref _rightPunchDelay, ref _rightArmTimer, ref _leftPunchDelay);
    }

    private void UpdateSingleArmPunch(bool isLeft, float fdt, bool inSwingRange, bool farOutOfRange,
        FemurArmAction otherArmAction, in FemurEvaluatedAIProfile profile, ref float punchDelay, ref float armTimer, ref float otherArmDelay)
    {
        // Grabbing and Cheering read as Null, so an arm released from a grab or cheer joins the
        // punch cycle from idle.
        FemurArmAction action = isLeft ? LeftArmAction : RightArmAction;
        if (action == FemurArmAction.Grabbing || action == FemurArmAction.Cheering)
            action = FemurArmAction.Null;

        switch (action)
        {
            case FemurArmAction.Null:
                if (punchDelay > 0f)
                {
                    punchDelay -= fdt;
                }
                else if (inSwingRange && otherArmAction != FemurArmAction.Punching)
                {
                    action = FemurArmAction.Readying;
                    armTimer = profile.WindupTime;
                    FollowTimer = profile.PunchFollowTime;
                    // Holds an idle other arm back until at least this windup plus 0.14 s has
                    // passed.
                    otherArmDelay = Mathf.Max(otherArmDelay, profile.WindupTime + 0.14f);
                }
                break;

            case FemurArmAction.Readying:
                // Abandoning a windup leaves punchDelay at zero, so a new windup can start as soon
                // as the target is back in range.
                if (farOutOfRange)
                {
                    action = FemurArmAction.Null;
                    break;
                }
                armTimer -= fdt;
                if (armTimer <= 0f)
                {
                    action = FemurArmAction.Punching;
                    armTimer = profile.PunchTime;
                    if (isLeft) LeftPunch = true; else RightPunch = true;
                    // The punch flag stays true for PunchTime, then the arm rests for
                    // ResetPunchTime. It then waits 0.48–1.25 s × PunchDelayModifier before it may
                    // wind up again.
                    _actor.OnSwingStarted(isLeft ? FemurSide.Left : FemurSide.Right);
                }
                break;

            case FemurArmAction.Punching:
                armTimer -= fdt;
                if (armTimer <= 0f)
                {
                    if (isLeft) LeftPunch = false; else RightPunch = false;
                    action = FemurArmAction.Resetting;
                    armTimer = profile.ResetPunchTime;
                }
                break;

            case FemurArmAction.Resetting:
                armTimer -= fdt;
                if (armTimer <= 0f)
                {
                    action = FemurArmAction.Null;
                    punchDelay = Random.Range(0.48f, 1.25f) * profile.PunchDelayModifier;
                }
                break;
        }

        if (isLeft) LeftArmAction = action; else RightArmAction = action;
    }

    // --- 7. Headbutt and Stomp Kicks ---

    private void HeadbuttCheck(float fdt, in FemurEvaluatedAIProfile profile)
    {
        // Carrying, losing the target or the target going down drops the headbutt at once;
        // _headbuttDelay keeps its value.
        if (Lift || !_targeting.HasTarget || _targeting.IsTargetUnconscious)
        {
            HeadAction = FemurHeadAction.Null;
            return;
        }

        switch (HeadAction)
        {
            case FemurHeadAction.Null:
                if (_headbuttDelay > 0f) { _headbuttDelay -= fdt; break; }
                Vector3 toTarget = _targeting.LastKnownTargetPos - _actor.ChestPosition;
                float h = Mathf.Sqrt((toTarget.x * toTarget.x) + (toTarget.z * toTarget.z));
                // Triggers within 0.95 × Scale horizontally and 1.3 × Scale vertically of the
                // chest. The cycle is 0.2 s ready, 0.15 s butt and 0.2 s reset, then a 2.4–4.5 s ×
                // PunchDelayModifier wait.
                if (h <= 0.95f * _actor.Scale && Mathf.Abs(toTarget.y) <= 1.3f * _actor.Scale)
                {
                    HeadAction = FemurHeadAction.Readying;
                    _headActionTimer = 0.2f;
                }
                break;

            case FemurHeadAction.Readying:
                _headActionTimer -= fdt;
                if (_headActionTimer <= 0f)
                {
                    HeadAction = FemurHeadAction.Headbutting;
                    _headActionTimer = 0.15f;
                    _actor.PlayAttackVoiceAndSwing(true);
                }
                break;

            case FemurHeadAction.Headbutting:
                _headActionTimer -= fdt;
                if (_headActionTimer <= 0f)
                {
                    HeadAction = FemurHeadAction.Resetting;
                    _headActionTimer = 0.2f;
                }
                break;

            case FemurHeadAction.Resetting:
                _headActionTimer -= fdt;
                if (_headActionTimer <= 0f)
                {
                    HeadAction = FemurHeadAction.Null;
                    _headbuttDelay = Random.Range(2.4f, 4.5f) * profile.PunchDelayModifier;
                }
                break;
        }
    }

    private void KickStompCheck(float fdt, in FemurEvaluatedAIProfile profile)
    {
        if (Lift || !_targeting.HasTarget || _targeting.IsTargetUnconscious)
        {
            LeftLegAction = FemurLegAction.Null;
            RightLegAction = FemurLegAction.Null;
            return;
        }

        // A single leg state machine is shared by both legs; _kickSide decides which binding
        // receives its state.
        FemurLegAction legAction = _kickSide == FemurSide.Left ? LeftLegAction : RightLegAction;

        switch (legAction)
        {
            case FemurLegAction.Null:
                if (_kickDelay > 0f) { _kickDelay -= fdt; break; }
                Vector3 toTarget = _targeting.LastKnownTargetPos - _actor.HipsPosition;
                float h = Mathf.Sqrt((toTarget.x * toTarget.x) + (toTarget.z * toTarget.z));
                // Airborne kicks reach 2.2 × Scale horizontally and within 1.6 vertically;
                // grounded stomps need 1.2 × Scale and within 1.3 vertically.
                bool canKickAir = !OnGround && h < (2.2f * _actor.Scale) && Mathf.Abs(toTarget.y) < 1.6f;
                bool canStompDown = OnGround && h < (1.2f * _actor.Scale) && Mathf.Abs(toTarget.y) < 1.3f;

                if (canKickAir || canStompDown)
                {
                    _kickSide = Random.value < 0.5f ? FemurSide.Left : FemurSide.Right;
                    legAction = FemurLegAction.Readying;
                    // The side is chosen at random when a kick starts. Air kicks ready in 0.08 s
                    // and stomps in 0.15 s.
                    _legActionTimer = canKickAir ? 0.08f : 0.15f;
                }
                break;

            case FemurLegAction.Readying:
                _legActionTimer -= fdt;
                if (_legActionTimer <= 0f)
                {
                    legAction = FemurLegAction.Kicking;
                    _legActionTimer = 0.16f;
                    // Passes whether the beast is airborne at the moment the kick lands, which may
                    // differ from when the windup began.
                    _actor.PlayAttackVoiceAndSwing(!OnGround);
                }
                break;

            case FemurLegAction.Kicking:
                _legActionTimer -= fdt;
                if (_legActionTimer <= 0f)
                {
                    legAction = FemurLegAction.Resetting;
                    _legActionTimer = 0.18f;
                }
                break;

            case FemurLegAction.Resetting:
                _legActionTimer -= fdt;
                if (_legActionTimer <= 0f)
                {
                    legAction = FemurLegAction.Null;
                    // After 0.16 s of kicking and 0.18 s of reset, the next kick waits 2.4–4.4 s ×
                    // PunchDelayModifier.
                    _kickDelay = Random.Range(2.4f, 4.4f) * profile.PunchDelayModifier;
                }
                break;
        }

        // Writing both legs each step keeps the unused leg at Null, including after the side
        // changes.
        if (_kickSide == FemurSide.Left)
        {
            LeftLegAction = legAction;
            RightLegAction = FemurLegAction.Null;
        }
        else
        {
            RightLegAction = legAction;
            LeftLegAction = FemurLegAction.Null;
        }
    }
}
