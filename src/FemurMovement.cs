/*
 * Drives an active ragdoll each physics step by turning posture and action requests into torques
 * and paired impulses on its rigidbodies. ProcessFixedUpdate is the entry point: it skips dead or
 * unconscious actors, derives a frame-rate scale, VR-grab damping and a grounded flag, then runs
 * one state pose (stand, idle sit, run, airborne, climb) followed by arm, head and leg actions, so
 * action torques add to the pose torques in the same step. Torso and limb rotation goes through
 * AlignToVector, which scales by the per-step multiplier stored at the start of
 * ProcessFixedUpdate. Run steps and held airborne steps share a four-step limb cycle kept in
 * _cycleTimer and the four pose fields.
 */
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace GangBeastsAI
{
    /// <summary>
    /// Stepped through ProcessFixedUpdate with fdt as the physics step length; dtScale and the
    /// cycle timer both assume that.
    /// </summary>
    public sealed class FemurMovement
    {
        private readonly GangBeastBrain _actor;
        private readonly FemurControl _control;
        private readonly FemurTargeting _targeting;
        /// <summary>
        /// Multiplies every AlignToVector torque, together with speed squared and _stepTorqueMult.
        /// </summary>
        private readonly float _torqueMassRatio;
        /// <summary>
        /// Random phase between 0 and 6.28, roughly one full turn in radians, so rocked actors do
        /// not wobble in step with each other.
        /// </summary>
        private readonly float _wobblePhaseOffset;

        /// <summary>
        /// Accumulates fdt times the pose rate; RunCycleUpdate zeroes it and advances all four
        /// poses once it reaches the beat length.
        /// </summary>
        private float _cycleTimer;
        /// <summary>
        /// Left leg starts at the enum's default value and the right leg at Straight, so the legs
        /// stay offset in the cycle.
        /// </summary>
        private FemurPose _leftLegPose;
        private FemurPose _rightLegPose = FemurPose.Straight;
        /// <summary>
        /// Left arm starts at the right leg's pose and the right arm at the left leg's; since all
        /// four advance together, each arm always mirrors the opposite leg.
        /// </summary>
        private FemurPose _leftArmPose = FemurPose.Straight;
        private FemurPose _rightArmPose;
        /// <summary>
        /// Set by each ProcessFixedUpdate call before any torque is applied; stays 1 until the
        /// first call.
        /// </summary>
        private float _stepTorqueMult = 1f;

        /// <summary>
        /// Holds the brain, control and targeting objects for the whole lifetime; torqueMassRatio
        /// is fixed here and applies to every aligning torque.
        /// </summary>
        public FemurMovement(GangBeastBrain actor, FemurControl control, FemurTargeting targeting, float torqueMassRatio)
        {
            _actor = actor;
            _control = control;
            _targeting = targeting;
            _torqueMassRatio = torqueMassRatio;
            _wobblePhaseOffset = UnityEngine.Random.Range(0f, 6.28f);
        }

        // Fold only the rotation's basis columns we need (up / forward) into (x, y, z)
        // terms — avoids materializing a full Matrix4x4 per op in per-FixedUpdate
        // alignment math.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void ReadUpAndForward(Transform t, out Vector3 up, out Vector3 forward)
        {
            Quaternion r = t.rotation;
            float x2 = r.x + r.x, y2 = r.y + r.y, z2 = r.z + r.z;
            float xx = r.x * x2, yy = r.y * y2, zz = r.z * z2;
            float xy = r.x * y2, xz = r.x * z2, yz = r.y * z2;
            float wx = r.w * x2, wy = r.w * y2, wz = r.w * z2;
            // These are the second and third columns of the unit-quaternion rotation matrix, equal
            // to rotation * Vector3.up and rotation * Vector3.forward; the identity rotation gives
            // (0, 1, 0) and (0, 0, 1).
            up = new Vector3(xy - wz, 1f - (xx + zz), yz + wx);
            forward = new Vector3(xz + wy, yz - wx, 1f - (xx + yy));
        }

        // Computes the three basis columns once from the rotation.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void ReadBasis(Transform t, out Vector3 right, out Vector3 up, out Vector3 forward)
        {
            Quaternion r = t.rotation;
            float x2 = r.x + r.x, y2 = r.y + r.y, z2 = r.z + r.z;
            float xx = r.x * x2, yy = r.y * y2, zz = r.z * z2;
            float xy = r.x * y2, xz = r.x * z2, yz = r.y * z2;
            float wx = r.w * x2, wy = r.w * y2, wz = r.w * z2;

            // First column of the same matrix, equal to rotation * Vector3.right; the identity
            // rotation gives (1, 0, 0).
            right = new Vector3(1f - (yy + zz), xy + wz, xz - wy);
            up = new Vector3(xy - wz, 1f - (xx + zz), yz + wx);
            forward = new Vector3(xz + wy, yz - wx, 1f - (xx + yy));
        }

        // Only the up basis column is needed here.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static Vector3 ReadUp(Transform t)
        {
            Quaternion r = t.rotation;
            float x2 = r.x + r.x, y2 = r.y + r.y, z2 = r.z + r.z;
            float xx = r.x * x2, yy = r.y * y2, zz = r.z * z2;
            float xy = r.x * y2, xz = r.x * z2, yz = r.y * z2;
            float wx = r.w * x2, wy = r.w * y2, wz = r.w * z2;
            // Returns the same up vector that ReadBasis and ReadUpAndForward produce.
            return new Vector3(xy - wz, 1f - (xx + zz), yz + wx);
        }

        /// <summary>
        /// Gives primary a velocity change of primaryDeltaVelocity and pushes reaction with the
        /// exact opposite impulse. The pair's combined momentum is unchanged, so one part moves
        /// relative to another instead of the body pushing itself through the world. Example:
        /// primary mass 2 and change (0, 1, 0) give impulse (0, 2, 0). A reaction of mass 4 then
        /// gets a change of (0, -0.5, 0) before the joints act.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void ApplyInternalImpulseCouple(Rigidbody primary, Rigidbody reaction, Vector3 primaryDeltaVelocity)
        {
            if (primary == null || reaction == null)
            {
                return;
            }

            // A NaN component skips both impulses, so neither body receives a one-sided push.
            if (float.IsNaN(primaryDeltaVelocity.x) || float.IsNaN(primaryDeltaVelocity.y) || float.IsNaN(primaryDeltaVelocity.z))
            {
                return;
            }

            Vector3 impulse = primaryDeltaVelocity * primary.mass;
            primary.AddForce(impulse, ForceMode.Impulse);
            reaction.AddForce(-impulse, ForceMode.Impulse);
        }

        /// <summary>
        /// Turns part so that alignmentVector, one of its world-space axes, points along
        /// targetVector. It predicts where that axis will be after stability / speed seconds at the
        /// current angular velocity and builds torque from the prediction. This brakes the spin
        /// before the axis overshoots. Torque grows with speed squared, so halving speed cuts
        /// torque to a quarter.
        /// </summary>
        public void AlignToVector(Rigidbody part, Vector3 alignmentVector, Vector3 targetVector, float stability, float speed)
        {
            // Zero or tiny speed, for example a GroundSpeed or posture scale of 0, and near-zero
            // vectors apply no torque at all.
            if (part == null || speed <= 0.001f || targetVector.sqrMagnitude < 0.0001f || alignmentVector.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Vector3 angularVelocity = part.angularVelocity;
            float angularSpeed = angularVelocity.magnitude;
            // Example: spin 5 rad/s, stability 0.1 and speed 2.5 give a lookahead of 5 × 57.3 ×
            // 0.1 / 2.5 ≈ 11.5 degrees about the spin axis.
            Vector3 aligned = angularSpeed > 0.0001f
                ? Quaternion.AngleAxis(angularSpeed * Mathf.Rad2Deg * stability / speed, angularVelocity / angularSpeed) * alignmentVector
                : alignmentVector;

            // The cross product's size is sin(angle) times the vector lengths times 10, so torque
            // fades as the axes line up; its direction is the axis that swings the predicted
            // vector toward the target.
            Vector3 torque = Vector3.Cross(aligned, targetVector.normalized * 10f) * (speed * speed * _torqueMassRatio * _stepTorqueMult);
            // Non-finite torque is dropped instead of being passed to the rigidbody.
            if (float.IsNaN(torque.x) || float.IsNaN(torque.y) || float.IsNaN(torque.z)
                || float.IsInfinity(torque.x) || float.IsInfinity(torque.y) || float.IsInfinity(torque.z))
            {
                return;
            }

            // ForceMode.Force lets the physics engine scale by step time and the body's inertia,
            // so this acts as a continuous torque rather than an instant spin change.
            part.AddTorque(torque, ForceMode.Force);
        }

        public void ProcessFixedUpdate(
            float fdt,
            float stepTorqueMult,
            in FemurEvaluatedAIProfile profile,
            int vrHandsHolding,
            bool vrHoldingTorsoOrHead,
            bool vrHoldingLegOrFoot)
        {
            // Dead and unconscious actors get no pose, no action and no multiplier update, so
            // _stepTorqueMult keeps its last value.
            FemurActorState state = _actor.State;
            if (state == FemurActorState.Dead || state == FemurActorState.Unconscious)
            {
                return;
            }

            _stepTorqueMult = stepTorqueMult;

            // Scales per-step impulses to a 60 Hz reference step: fdt 0.02 gives 1.2 and fdt
            // 0.0111 gives about 0.67. The 0.2–2.25 clamp bounds how far very short or long steps
            // shrink or inflate impulses.
            float dtScale = Mathf.Clamp(fdt / 0.01667f, 0.2f, 2.25f);
            // Two hands always count as grabbed. One hand counts only when it holds torso, head,
            // leg or foot, or when the actor is off the ground.
            bool vrGrabbed = vrHandsHolding >= 2 || (vrHandsHolding >= 1 && (vrHoldingTorsoOrHead || vrHoldingLegOrFoot || !_control.OnGround));
            // Posture scale under VR holding is 0.22 for two hands, 0.32 for one hand on
            // torso/head or leg/foot, 0.55 for one hand elsewhere and 1 when free. AlignToVector
            // squares speed, so 0.55 already reduces pose torque to about 0.30.
            float postureScale = vrHandsHolding >= 2
                ? 0.22f
                : (vrHandsHolding >= 1 ? (vrHoldingTorsoOrHead || vrHoldingLegOrFoot ? 0.32f : 0.55f) : 1f);
            // Gates the grounded couples (spine lift, ball drive, stride pushes, cheer lift), so a
            // grabbed actor does not prop itself up against the holding hand.
            bool lowerSupportGrounded = _control.OnGround && _actor.AnyLowerSupportTouching() && !vrGrabbed;

            // The chest basis is read once and shared by the pose step and the arm actions.
            ReadBasis(_actor.ChestT, out Vector3 chestRight, out Vector3 chestUp, out Vector3 chestFwd);

            // States other than these six apply no pose, but the arm, head and leg actions below
            // still run.
            switch (state)
            {
                case FemurActorState.Stand: Stand(dtScale, postureScale, lowerSupportGrounded, vrHoldingLegOrFoot, chestRight, chestUp, chestFwd); break;
                case FemurActorState.Idle:  IdleSit(dtScale, postureScale, lowerSupportGrounded, chestUp, chestFwd); break;
                case FemurActorState.Run:   Run(fdt, dtScale, postureScale, lowerSupportGrounded, vrHoldingLegOrFoot, chestRight, chestUp, chestFwd, profile); break;
                case FemurActorState.Jump:
                case FemurActorState.Fall:   AirbornePose(fdt, dtScale, postureScale, vrHandsHolding, vrHoldingLegOrFoot, chestUp, chestFwd); break;
                case FemurActorState.Climb: Climb(dtScale, chestUp, chestFwd); break;
            }

            // Actions run after the pose, so their torques add to those already queued this step.
            // Stand, Run and the held airborne pose skip limbs that have an action, so the pose
            // does not fight it.
            ProcessArmActions(dtScale, lowerSupportGrounded, chestRight, chestFwd);
            ProcessHeadAction(dtScale);
            ProcessLegActions(dtScale);
        }

        /// <summary>
        /// Returns the torso's target up: world up normally, tilted toward dir when ducking, with a
        /// time-based wobble when rocked. With a horizontal unit dir, ducking gives (0.72 up + 0.45
        /// dir) normalized, a lean of about 32 degrees.
        /// </summary>
        private Vector3 ComputeDesiredUp(Vector3 dir)
        {
            Vector3 desiredUp = Vector3.up;
            if (_control.Duck)
            {
                desiredUp = (Vector3.up * 0.72f + dir * 0.45f).normalized;
            }
            if (_actor.IsRocked)
            {
                // The per-actor phase and the 1.15× faster z term give each actor its own
                // non-circular wobble; 0.24 per axis tilts an upright base up to about 13.5
                // degrees on each axis before normalizing.
                float wobblePhase = Time.time * 7.5f + _wobblePhaseOffset;
                desiredUp = (desiredUp + new Vector3(Mathf.Sin(wobblePhase) * 0.24f, 0f, Mathf.Cos(wobblePhase * 1.15f) * 0.24f)).normalized;
            }
            return desiredUp;
        }

        /// <summary>
        /// Standing pose: it faces dir, looks partly toward a target, keeps the legs straight or
        /// bent for ducking, and holds the arms in a guard or hanging. When grounded, it lifts the
        /// chest against the ball.
        /// </summary>
        private void Stand(float dtScale, float postureScale, bool lowerSupportGrounded, bool vrHoldingLegOrFoot, Vector3 chestRight, Vector3 chestUp, Vector3 chestFwd)
        {
            float speed = _actor.GroundSpeed * postureScale;
            Vector3 dir = _control.Direction;
            // A direction shorter than 0.1 falls back to the actor's flat forward, so facing
            // targets never collapse to zero.
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;

            Vector3 headFwdDir = dir;
            // The head turns 65% of the way from dir toward the target only when the target is
            // more than 0.2 m from the head; a closer target leaves the head facing dir.
            if (_targeting.HasTarget && _targeting.TryGetTargetAimData(out _, out Vector3 targetPos, out _, out _))
            {
                Vector3 toTarget = targetPos - _actor.HeadPosition;
                if (toTarget.sqrMagnitude > 0.04f)
                {
                    Vector3 lookDir = Vector3.Lerp(dir, toTarget.normalized, 0.65f);
                    headFwdDir = lookDir.normalized;
                }
            }

            Vector3 desiredUp = ComputeDesiredUp(dir);
            ReadUpAndForward(_actor.HeadT, out Vector3 headUp, out Vector3 headFwd);
            // Head, chest and waist tilt to desiredUp, which may lean or wobble, while the hips
            // always aim at world up and carry the facing.
            AlignToVector(_actor.HeadRb, headUp, desiredUp, 0.1f, 2.5f * speed);
            AlignToVector(_actor.HeadRb, headFwd, headFwdDir, 0.1f, 2.5f * speed);
            AlignToVector(_actor.ChestRb, chestUp, desiredUp, 0.1f, 4f * speed);
            AlignToVector(_actor.ChestRb, chestFwd, dir, 0.1f, 4f * speed);
            ReadUpAndForward(_actor.WaistT, out Vector3 waistUp, out Vector3 waistFwd);
            AlignToVector(_actor.WaistRb, waistUp, desiredUp, 0.1f, 4f * speed);
            AlignToVector(_actor.WaistRb, waistFwd, dir, 0.1f, 2f * speed);
            ReadUpAndForward(_actor.HipsT, out Vector3 hipsUp, out Vector3 hipsFwd);
            AlignToVector(_actor.HipsRb, hipsUp, Vector3.up, 0.1f, 3f * speed);
            AlignToVector(_actor.HipsRb, hipsFwd, dir, 0.1f, 4f * speed);

            // A quarter of the speed gives one sixteenth of the leg torque because AlignToVector
            // squares speed, so the legs yield to a VR hand holding them.
            float lowerPoseScale = vrHoldingLegOrFoot ? 0.25f : 1f;

            // A leg with an action is left to ExecuteSingleLegAction.
            if (_control.LeftLegAction == FemurLegAction.None)
            {
                Vector3 thighUp = ReadUp(_actor.LeftThighT);
                Vector3 legUp = ReadUp(_actor.LeftLegT);
                if (_control.Duck)
                {
                    Vector3 thighTarget = (dir * 0.65f - Vector3.up * 0.75f).normalized;
                    Vector3 legTarget = (-dir * 0.45f - Vector3.up * 0.85f).normalized;
                    AlignToVector(_actor.LeftThighRb, -thighUp, thighTarget, 0.1f, 2.6f * speed * lowerPoseScale);
                    AlignToVector(_actor.LeftLegRb, -legUp, legTarget, 0.1f, 2.6f * speed * lowerPoseScale);
                }
                else
                {
                    // Standing straightens both segments by aligning their up axes with world up.
                    AlignToVector(_actor.LeftThighRb, thighUp, Vector3.up, 0.1f, 2.2f * speed * lowerPoseScale);
                    AlignToVector(_actor.LeftLegRb, legUp, Vector3.up, 0.1f, 2.2f * speed * lowerPoseScale);
                }
            }
            if (_control.RightLegAction == FemurLegAction.None)
            {
                Vector3 thighUp = ReadUp(_actor.RightThighT);
                Vector3 legUp = ReadUp(_actor.RightLegT);
                if (_control.Duck)
                {
                    Vector3 thighTarget = (dir * 0.65f - Vector3.up * 0.75f).normalized;
                    Vector3 legTarget = (-dir * 0.45f - Vector3.up * 0.85f).normalized;
                    AlignToVector(_actor.RightThighRb, -thighUp, thighTarget, 0.1f, 2.6f * speed * lowerPoseScale);
                    AlignToVector(_actor.RightLegRb, -legUp, legTarget, 0.1f, 2.6f * speed * lowerPoseScale);
                }
                else
                {
                    AlignToVector(_actor.RightThighRb, thighUp, Vector3.up, 0.1f, 2.2f * speed * lowerPoseScale);
                    AlignToVector(_actor.RightLegRb, legUp, Vector3.up, 0.1f, 2.2f * speed * lowerPoseScale);
                }
            }

            // An unconscious target drops the guard pose.
            bool hasTarget = _targeting.HasTarget && !_targeting.IsTargetUnconscious;
            if (_control.LeftArmAction == FemurArmAction.None)
            {
                // Guard pose: the upper arm points forward, down and out to the side, and the
                // forearm points forward and up. Relaxed: the arm hangs down and slightly out,
                // with the forearm down and a little forward. The right side mirrors this through
                // +chestRight.
                Vector3 armTarget = hasTarget
                    ? (dir * 0.45f - Vector3.up * 0.65f - chestRight * 0.3f).normalized
                    : (-Vector3.up - chestRight * 0.25f + dir * 0.15f).normalized;
                Vector3 foreTarget = hasTarget
                    ? (dir * 0.75f + Vector3.up * 0.35f).normalized
                    : (-Vector3.up + dir * 0.4f).normalized;
                AlignToVector(_actor.LeftArmRb, -ReadUp(_actor.LeftArmT), armTarget, 0.1f, 2.4f * speed);
                AlignToVector(_actor.LeftForearmRb, -ReadUp(_actor.LeftForearmT), foreTarget, 0.1f, 2.2f * speed);
            }
            if (_control.RightArmAction == FemurArmAction.None)
            {
                Vector3 armTarget = hasTarget
                    ? (dir * 0.45f - Vector3.up * 0.65f + chestRight * 0.3f).normalized
                    : (-Vector3.up + chestRight * 0.25f + dir * 0.15f).normalized;
                Vector3 foreTarget = hasTarget
                    ? (dir * 0.75f + Vector3.up * 0.35f).normalized
                    : (-Vector3.up + dir * 0.4f).normalized;
                AlignToVector(_actor.RightArmRb, -ReadUp(_actor.RightArmT), armTarget, 0.1f, 2.4f * speed);
                AlignToVector(_actor.RightForearmRb, -ReadUp(_actor.RightForearmT), foreTarget, 0.1f, 2.2f * speed);
            }

            if (lowerSupportGrounded)
            {
                // Uses GroundSpeed without postureScale.
                float lowerSpeed = _actor.GroundSpeed * dtScale;
                // Ducking lifts with 2.2 instead of 5.5, which lets the torso sink.
                Vector3 spineTension = _control.Duck ? DuckSpineTension : StandSpineTension;
                // Lifting the chest against the ball keeps the body up without net momentum;
                // GroundSpeed 1 and dtScale 1 give the chest a velocity change of 5.5 upward.
                ApplyInternalImpulseCouple(_actor.ChestRb, _actor.BallRb, spineTension * lowerSpeed);
                // Damps ball spin while standing. At dtScale 1 the factor is 0.25^0.15 ≈ 0.81,
                // about 19% per 60 Hz step, and scaling the exponent by dtScale keeps the
                // per-second decay similar at other step rates.
                _actor.BallRb.angularVelocity *= Mathf.Pow(0.25f, dtScale * 0.15f);
            }
        }

        /// <summary>
        /// Sitting idle pose: head, chest and hips upright and facing dir, with both thighs forward
        /// and slightly down. Arms and shins get no pose here, and the thighs are posed even while
        /// a leg action runs.
        /// </summary>
        private void IdleSit(float dtScale, float postureScale, bool lowerSupportGrounded, Vector3 chestUp, Vector3 chestFwd)
        {
            float speed = _actor.GroundSpeed * postureScale;
            Vector3 dir = _control.Direction;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;

            ReadUpAndForward(_actor.HeadT, out Vector3 headUp, out Vector3 headFwd);
            AlignToVector(_actor.HeadRb, headUp, Vector3.up, 0.1f, 2.2f * speed);
            AlignToVector(_actor.HeadRb, headFwd, dir, 0.1f, 2.0f * speed);
            AlignToVector(_actor.ChestRb, chestUp, Vector3.up, 0.1f, 3f * speed);
            AlignToVector(_actor.ChestRb, chestFwd, dir, 0.1f, 2.5f * speed);
            AlignToVector(_actor.HipsRb, ReadUp(_actor.HipsT), Vector3.up, 0.1f, 2.5f * speed);

            AlignToVector(_actor.LeftThighRb, -ReadUp(_actor.LeftThighT), (dir - Vector3.up * 0.15f).normalized, 0.1f, 2.5f * speed);
            AlignToVector(_actor.RightThighRb, -ReadUp(_actor.RightThighT), (dir - Vector3.up * 0.15f).normalized, 0.1f, 2.5f * speed);

            if (lowerSupportGrounded)
            {
                // Chest-against-hips lift of 3.2 × speed × dtScale; unlike Stand, this speed
                // includes postureScale.
                ApplyInternalImpulseCouple(_actor.ChestRb, _actor.HipsRb, Vector3.up * (3.2f * speed * dtScale));
            }
        }

        /// <summary>
        /// Walking or running: it advances the stride cycle, poses the torso, then poses each free
        /// limb for its phase, and rolls the ball when grounded.
        /// </summary>
        private void Run(float fdt, float dtScale, float postureScale, bool lowerSupportGrounded, bool vrHoldingLegOrFoot, Vector3 chestRight, Vector3 chestUp, Vector3 chestFwd, in FemurEvaluatedAIProfile profile)
        {
            // User speed preference, clamped to 0.1–3.
            float speedUserMult = Mathf.Clamp(ModPreferences.MoveSpeedMult.Value, 0.1f, 3.0f);
            float cycleRate = profile.CycleModifier * speedUserMult;
            float poseRate;
            // Below 1, the pose cycle slows less than travel does: a preference of 0.5 gives 0.64
            // of CycleModifier and 0.1 gives 0.352, so the legs keep stepping at low speed. From 1
            // upward both rates match.
            if (speedUserMult < 1f)
            {
                float slowFrac = Mathf.Lerp(0.28f, 1f, speedUserMult);
                poseRate = profile.CycleModifier * slowFrac;
            }
            else
            {
                poseRate = profile.CycleModifier * speedUserMult;
            }

            // The cycle advances before posing, so this step's limb targets use the new phase.
            RunCycleUpdate(fdt, poseRate);

            RunCyclePoseBody(dtScale, postureScale, lowerSupportGrounded, speedUserMult, chestUp, chestFwd, out Vector3 hipsUp);

            // Folded into RunCyclePoseLeg's postureScale argument, so a held leg gets a quarter of
            // the posture scale.
            float lowerPoseScale = postureScale * (vrHoldingLegOrFoot ? 0.25f : 1f);
            if (_control.LeftLegAction == FemurLegAction.None) RunCyclePoseLeg(FemurSide.Left, _leftLegPose, dtScale, lowerPoseScale, lowerSupportGrounded, hipsUp);
            if (_control.RightLegAction == FemurLegAction.None) RunCyclePoseLeg(FemurSide.Right, _rightLegPose, dtScale, lowerPoseScale, lowerSupportGrounded, hipsUp);
            if (_control.LeftArmAction == FemurArmAction.None) RunCyclePoseArm(FemurSide.Left, _leftArmPose, postureScale, chestRight);
            if (_control.RightArmAction == FemurArmAction.None) RunCyclePoseArm(FemurSide.Right, _rightArmPose, postureScale, chestRight);
            // The ball drive uses cycleRate rather than poseRate, so a lower user speed slows
            // travel in full.
            if (lowerSupportGrounded) RunCycleRotateBall(dtScale, cycleRate, speedUserMult);
        }

        /// <summary>
        /// Example: fdt 0.02, rate 1 and the walking beat of 0.15 leave the timer at 0.14 after 7
        /// steps, and the 8th step reaches 0.16, so poses change every 0.16 s. Resetting to zero
        /// drops the 0.01 overshoot instead of carrying it over.
        /// </summary>
        private void RunCycleUpdate(float fdt, float cycleRate)
        {
            _cycleTimer += fdt * cycleRate;
            // Running uses a shorter beat, so the stride cycles faster at the same rate.
            float beat = _control.Run ? 0.1f : 0.15f;
            if (_cycleTimer >= beat)
            {
                _cycleTimer = 0f;
                _leftLegPose = NextPose(_leftLegPose);
                _rightLegPose = NextPose(_rightLegPose);
                _leftArmPose = NextPose(_leftArmPose);
                _rightArmPose = NextPose(_rightArmPose);

                // Trigger procedural footstep audio when either leg hits a beat while on ground
                if (_control.OnGround)
                {
                    // Trigger if either leg is in the Straight phase
                    if (_leftLegPose == FemurPose.Straight || _rightLegPose == FemurPose.Straight)
                    {
                        _actor.PlayFootstepSubtle();
                    }
                }
            }
        }

        /// <summary>
        /// Masks the incremented integer to 0–3, so the FemurPose values 0 to 3 cycle in order and
        /// 3 returns to 0. The pose switches handle Bent, Forward, Straight and Behind.
        /// </summary>
        private static FemurPose NextPose(FemurPose p)
        {
            return (FemurPose)(((int)p + 1) & 3);
        }

        /// <summary>
        /// Poses head, torso and hips for the stride and returns the hips' up axis. The leg poses
        /// use it as their down reference, so steps follow hip tilt.
        /// </summary>
        private void RunCyclePoseBody(float dtScale, float postureScale, bool lowerSupportGrounded, float speedUserMult, Vector3 chestUp, Vector3 chestFwd, out Vector3 hipsUp)
        {
            float speed = _actor.GroundSpeed * postureScale;
            Vector3 dir = _control.Direction;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;

            Vector3 desiredUp = ComputeDesiredUp(dir);
            // The run lean ranges from 0.112 to 0.35 with the speed preference. At 0.28 and a
            // horizontal unit dir, the torso leans about 15.6 degrees forward, while the head
            // keeps desiredUp.
            float runLean = 0.28f * Mathf.Clamp(speedUserMult, 0.4f, 1.25f);
            Vector3 torsoUp = _control.Run ? (desiredUp + dir * runLean).normalized : desiredUp;
            ReadUpAndForward(_actor.HeadT, out Vector3 headUp, out Vector3 headFwd);
            AlignToVector(_actor.HeadRb, headUp, desiredUp, 0.1f, 3f * speed);
            AlignToVector(_actor.HeadRb, headFwd, dir, 0.1f, 3f * speed);
            AlignToVector(_actor.ChestRb, chestUp, torsoUp, 0.1f, 4.5f * speed);
            AlignToVector(_actor.ChestRb, chestFwd, dir, 0.1f, 4.5f * speed);
            ReadUpAndForward(_actor.WaistT, out Vector3 waistUp, out Vector3 waistFwd);
            AlignToVector(_actor.WaistRb, waistUp, torsoUp, 0.1f, 4f * speed);
            AlignToVector(_actor.WaistRb, waistFwd, dir, 0.1f, 3f * speed);
            ReadUpAndForward(_actor.HipsT, out hipsUp, out Vector3 hipsFwd);
            // The hips stay on world up and do not lean with the torso.
            AlignToVector(_actor.HipsRb, hipsUp, Vector3.up, 0.1f, 3.5f * speed);
            AlignToVector(_actor.HipsRb, hipsFwd, dir, 0.1f, 4f * speed);

            if (lowerSupportGrounded)
            {
                // Forward thrust is 2.4 when running and 1.3 when walking, times the speed
                // preference; ducking scales both couples to 0.55.
                float thrust = (_control.Run ? 2.4f : 1.3f) * speedUserMult;
                float spineK = _actor.GroundSpeed * dtScale * (_control.Duck ? 0.55f : 1f);
                // The hips take the opposite forward push, so the chest leads the hips.
                ApplyInternalImpulseCouple(_actor.ChestRb, _actor.HipsRb, (RunSpineTensionHalf + dir * thrust) * spineK);
                ApplyInternalImpulseCouple(_actor.ChestRb, _actor.BallRb, RunSpineTensionHalf * spineK);
            }
        }

        /// <summary>
        /// Aims the thigh and shin down axes for one stride phase. Rigidbodies are checked for
        /// null, while the transforms are used as given.
        /// </summary>
        private void RunCyclePoseLeg(FemurSide side, FemurPose pose, float dtScale, float postureScale, bool lowerSupportGrounded, Vector3 hipsUp)
        {
            Rigidbody thighRb = side == FemurSide.Left ? _actor.LeftThighRb : _actor.RightThighRb;
            Rigidbody legRb = side == FemurSide.Left ? _actor.LeftLegRb : _actor.RightLegRb;
            Rigidbody footRb = side == FemurSide.Left ? _actor.LeftFootRb : _actor.RightFootRb;
            Transform thighT = side == FemurSide.Left ? _actor.LeftThighT : _actor.RightThighT;
            Transform legT = side == FemurSide.Left ? _actor.LeftLegT : _actor.RightLegT;
            if (thighRb == null || legRb == null || footRb == null) return;

            Vector3 dir = _control.Direction;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;
            float speed = _actor.GroundSpeed * postureScale;
            // 4 when running or 2.6 when walking, times GroundSpeed and the passed posture scale;
            // the Forward phase raises it by 15%.
            float torque = (_control.Run ? 4f : 2.6f) * speed;
            Vector3 thighUp = ReadUp(thighT);
            Vector3 legUp = ReadUp(legT);

            switch (pose)
            {
                // Bent: the thigh points forward and the shin back and down, folding the knee.
                case FemurPose.Bent:
                    AlignToVector(thighRb, -thighUp, (dir - hipsUp * 0.25f).normalized, 0.1f, torque);
                    AlignToVector(legRb, -legUp, (-dir - hipsUp * 0.65f).normalized, 0.1f, torque);
                    break;
                case FemurPose.Forward:
                    AlignToVector(thighRb, -thighUp, (dir - hipsUp * 0.55f).normalized, 0.1f, torque * 1.15f);
                    AlignToVector(legRb, -legUp, (dir * 0.75f - hipsUp).normalized, 0.1f, torque * 1.15f);
                    // Grounded running pushes the foot forward against the thigh to extend the
                    // reaching leg.
                    if (lowerSupportGrounded && _control.Run)
                    {
                        ApplyInternalImpulseCouple(footRb, thighRb, dir * (0.5f * dtScale));
                    }
                    break;
                case FemurPose.Straight:
                    AlignToVector(thighRb, thighUp, Vector3.up, 0.1f, torque);
                    AlignToVector(legRb, legUp, Vector3.up, 0.1f, torque);
                    break;
                // Behind: thigh and shin trail back.
                case FemurPose.Behind:
                    AlignToVector(thighRb, -thighUp, (-dir - hipsUp * 0.55f).normalized, 0.1f, torque);
                    AlignToVector(legRb, -legUp, (-dir * 1.35f - hipsUp * 0.45f).normalized, 0.1f, torque);
                    // Grounded running kicks the hips up against the ball once per Behind phase:
                    // 2.5 × 0.45 = 1.125 × GroundSpeed × dtScale of upward velocity change on the
                    // hips.
                    if (lowerSupportGrounded && _control.Run)
                    {
                        ApplyInternalImpulseCouple(_actor.HipsRb, _actor.BallRb, StrideHopTension * (0.45f * _actor.GroundSpeed * dtScale));
                    }
                    break;
            }
        }

        /// <summary>
        /// Swings one arm through the same four phases. sideAlign points away from the body on each
        /// side (-chestRight is the left), so the same targets mirror for both arms. Torque ignores
        /// the held-leg reduction that the legs get.
        /// </summary>
        private void RunCyclePoseArm(FemurSide side, FemurPose pose, float postureScale, Vector3 chestRight)
        {
            Rigidbody armRb = side == FemurSide.Left ? _actor.LeftArmRb : _actor.RightArmRb;
            Rigidbody forearmRb = side == FemurSide.Left ? _actor.LeftForearmRb : _actor.RightForearmRb;
            Transform armT = side == FemurSide.Left ? _actor.LeftArmT : _actor.RightArmT;
            Transform forearmT = side == FemurSide.Left ? _actor.LeftForearmT : _actor.RightForearmT;
            if (armRb == null || forearmRb == null) return;

            Vector3 dir = _control.Direction;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;
            Vector3 sideAlign = side == FemurSide.Left ? -chestRight : chestRight;
            float torque = (_control.Run ? 4.5f : 3f) * _actor.GroundSpeed * postureScale;
            Vector3 armUp = ReadUp(armT);
            Vector3 forearmUp = ReadUp(forearmT);

            switch (pose)
            {
                case FemurPose.Bent:
                    AlignToVector(armRb, -armUp, (-Vector3.up + sideAlign * 0.35f).normalized, 0.1f, torque);
                    AlignToVector(forearmRb, -forearmUp, (dir + Vector3.up * 0.15f).normalized, 0.1f, torque);
                    break;
                case FemurPose.Forward:
                    AlignToVector(armRb, -armUp, (dir * 0.85f - Vector3.up * 0.45f + sideAlign * 0.25f).normalized, 0.1f, torque);
                    AlignToVector(forearmRb, -forearmUp, (dir + Vector3.up * 0.35f).normalized, 0.1f, torque);
                    break;
                case FemurPose.Straight:
                    AlignToVector(armRb, -armUp, (-Vector3.up + sideAlign * 0.4f).normalized, 0.1f, torque);
                    AlignToVector(forearmRb, -forearmUp, (-Vector3.up * 0.7f + dir * 0.4f).normalized, 0.1f, torque);
                    break;
                case FemurPose.Behind:
                    AlignToVector(armRb, -armUp, (-dir * 0.75f - Vector3.up * 0.55f + sideAlign * 0.3f).normalized, 0.1f, torque);
                    AlignToVector(forearmRb, -forearmUp, (-dir * 0.35f - Vector3.up * 0.75f).normalized, 0.1f, torque);
                    break;
            }
        }

        /// <summary>
        /// Rolls the ball under the body toward the raw input direction and adds a push along the
        /// ground. Both happen only while the ball's horizontal speed is below baseForce, which
        /// acts as a speed cap.
        /// </summary>
        private void RunCycleRotateBall(float dtScale, float travelRate, float speedUserMult)
        {
            Rigidbody ball = _actor.BallRb;
            Vector3 desiredDir = _control.RawDirection;
            if (ball == null || desiredDir.sqrMagnitude < 0.01f) return;

            Vector3 horizontalDir = new Vector3(desiredDir.x, 0f, desiredDir.z);
            if (horizontalDir.sqrMagnitude < 0.001f) return;
            horizontalDir.Normalize();

            // Halfway between 1 and the actor's scale: Scale 2 gives 1.5 and Scale 0.5 gives 0.75.
            float scaleFactor = Mathf.Lerp(1f, _actor.Scale, 0.5f);
            float baseForce = (_control.Run ? 4.4f : 2.4f) * _actor.GroundSpeed * Mathf.Clamp(travelRate, 0.1f, 3.2f) * scaleFactor;
            // The spin limit follows the rate: rate 1 gives 22 rad/s, clamped to 4.5–55.
            ball.maxAngularVelocity = Mathf.Clamp(22f * travelRate, 4.5f, 55f);

            Vector3 vel = ball.velocity;
            if (vel.x * vel.x + vel.z * vel.z < baseForce * baseForce)
            {
                // Cross(up, dir) is the horizontal axis across the travel direction, and spinning
                // about it rolls the ball toward dir. VelocityChange ignores the ball's mass and
                // inertia.
                Vector3 torqueAxis = Vector3.Cross(Vector3.up, horizontalDir);
                float baseSpin = (_control.Run ? 22f : 15f) * travelRate * dtScale;
                ball.AddTorque(torqueAxis * baseSpin, ForceMode.VelocityChange);

                Vector3 groundNormal = _actor.GetGroundNormal();
                // The push follows the ground surface. If the projection vanishes, the flat
                // direction is used.
                Vector3 tangent = Vector3.ProjectOnPlane(horizontalDir, groundNormal);
                if (tangent.sqrMagnitude > 0.001f) { tangent.Normalize(); }
                else { tangent = horizontalDir; }
                // The uphill part is capped: tangent (0, 0.6, 0.8) becomes (0, 0.35, 0.8)
                // normalized, about (0, 0.40, 0.92).
                if (tangent.y > 0.35f) { tangent = new Vector3(tangent.x, 0.35f, tangent.z).normalized; }

                float surge = (_control.Run ? 5.2f : 2.8f) * _actor.GroundSpeed * Mathf.Clamp(speedUserMult, 0.12f, 2.6f) * dtScale;
                // Multiplying by mass makes the impulse a velocity change of exactly surge.
                ball.AddForce(tangent * (surge * ball.mass), ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Keeps chest and hips upright with a longer lookahead (stability 0.15). If held by VR
        /// hands but not by a leg or foot, the legs pedal through the cycle at a fixed rate of 1.85
        /// and a posture scale of 0.42, with grounded pushes off. If not held, it adds air control.
        /// When held by a leg or foot, it only keeps the body upright.
        /// </summary>
        private void AirbornePose(float fdt, float dtScale, float postureScale, int vrHandsHolding, bool vrHoldingLegOrFoot, Vector3 chestUp, Vector3 chestFwd)
        {
            float speed = _actor.GroundSpeed * postureScale;
            Vector3 dir = _control.Direction;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;
            else dir.Normalize();
            Vector3 hipsUp = ReadUp(_actor.HipsT);

            AlignToVector(_actor.ChestRb, chestUp, Vector3.up, 0.15f, 2.6f * speed);
            AlignToVector(_actor.ChestRb, chestFwd, dir, 0.15f, 2.6f * speed);
            AlignToVector(_actor.HipsRb, hipsUp, Vector3.up, 0.15f, 2.2f * speed);

            if (vrHandsHolding >= 1 && !vrHoldingLegOrFoot)
            {
                RunCycleUpdate(fdt, 1.85f);

                if (_control.LeftLegAction == FemurLegAction.None) RunCyclePoseLeg(FemurSide.Left, _leftLegPose, dtScale, 0.42f, false, hipsUp);
                if (_control.RightLegAction == FemurLegAction.None) RunCyclePoseLeg(FemurSide.Right, _rightLegPose, dtScale, 0.42f, false, hipsUp);
            }
            else if (vrHandsHolding == 0)
            {
                if (_control.RawDirection.sqrMagnitude > 0.05f)
                {
                    Vector3 vel = _actor.ChestRb.velocity;
                    // Air control applies only with raw input above about 0.22 and a horizontal
                    // chest speed below 3.5 m/s (12.25 = 3.5²).
                    if (vel.x * vel.x + vel.z * vel.z < 12.25f) { _actor.ChestRb.AddForce(dir * (0.85f * speed * dtScale * _actor.ChestRb.mass), ForceMode.Impulse); }
                }
            }
        }

        /// <summary>
        /// Acts only while grabbing a static world ledge. The alignment speed is a fixed 3.5,
        /// independent of GroundSpeed and VR posture.
        /// </summary>
        private void Climb(float dtScale, Vector3 chestUp, Vector3 chestFwd)
        {
            if (!_actor.IsGrabbingStaticWorldLedge()) return;

            Vector3 dir = _control.Direction;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;
            else dir.Normalize();

            AlignToVector(_actor.ChestRb, chestUp, Vector3.up, 0.15f, 3.5f);
            AlignToVector(_actor.ChestRb, chestFwd, dir, 0.15f, 3.5f);

            // The pull repeats each step while the hips rise slower than 1.8 m/s, giving the chest
            // a velocity change of (2.4 up + 1.4 forward) × dtScale.
            if (_actor.HipsVelocity.y < 1.8f)
            {
                Vector3 pullForce = (Vector3.up * 2.4f + dir * 1.4f) * dtScale;
                _actor.ChestRb.AddForce(pullForce * _actor.ChestRb.mass, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Cheering is a two-arm pose and runs only when both arms request it; a single cheering
        /// arm matches no case in ExecuteSingleArmAction and gets no action torque.
        /// </summary>
        private void ProcessArmActions(float dtScale, bool lowerSupportGrounded, Vector3 chestRight, Vector3 chestFwd)
        {
            if (_control.LeftArmAction == FemurArmAction.Cheering && _control.RightArmAction == FemurArmAction.Cheering)
            {
                ArmActionCheering(dtScale, lowerSupportGrounded, chestRight);
                return;
            }

            ExecuteSingleArmAction(FemurSide.Left, _control.LeftArmAction, dtScale, chestRight, chestFwd);
            ExecuteSingleArmAction(FemurSide.Right, _control.RightArmAction, dtScale, chestRight, chestFwd);
        }

        /// <summary>
        /// Raises both arms. Without Lift, both targets shift by the same sine offset along
        /// chestRight, so the arms sway together: at +0.24 the left target's sideways part is -0.2
        /// + 0.24 = 0.04 and the right's is 0.44. When grounded, the hands are pushed up against
        /// the ball.
        /// </summary>
        private void ArmActionCheering(float dtScale, bool lowerSupportGrounded, Vector3 chestRight)
        {
            float armStretch = _control.Lift ? 0f : Mathf.Sin(Time.time * 14f) * 0.24f;
            Vector3 leftTarget = (Vector3.up - chestRight * (0.2f - armStretch)).normalized;
            Vector3 rightTarget = (Vector3.up + chestRight * (0.2f + armStretch)).normalized;
            AlignToVector(_actor.LeftArmRb, -ReadUp(_actor.LeftArmT), leftTarget, 0.1f, 5.8f);
            AlignToVector(_actor.LeftForearmRb, -ReadUp(_actor.LeftForearmT), Vector3.up, 0.1f, 5.8f);
            AlignToVector(_actor.RightArmRb, -ReadUp(_actor.RightArmT), rightTarget, 0.1f, 5.8f);
            AlignToVector(_actor.RightForearmRb, -ReadUp(_actor.RightForearmT), Vector3.up, 0.1f, 5.8f);

            if (lowerSupportGrounded)
            {
                // Lift raises the hand push from 3.2 to 8.5 times AppliedForce and adds a fixed
                // 4.5 chest lift that AppliedForce does not scale.
                float liftForceScale = _control.Lift ? 8.5f : 3.2f;
                Vector3 upwardForce = Vector3.up * (liftForceScale * _actor.AppliedForce * dtScale);
                ApplyInternalImpulseCouple(_actor.LeftHandRb, _actor.BallRb, upwardForce);
                ApplyInternalImpulseCouple(_actor.RightHandRb, _actor.BallRb, upwardForce);
                if (_control.Lift) { ApplyInternalImpulseCouple(_actor.ChestRb, _actor.BallRb, Vector3.up * (4.5f * dtScale)); }
            }
        }

        /// <summary>
        /// Drives one arm's action toward the strike aim point. Its alignment speeds are fixed, so
        /// GroundSpeed and postureScale do not weaken them; only the mass ratio and _stepTorqueMult
        /// scale them.
        /// </summary>
        private void ExecuteSingleArmAction(FemurSide side, FemurArmAction action, float dtScale, Vector3 chestRight, Vector3 chestFwd)
        {
            if (action == FemurArmAction.None) return;

            Rigidbody armRb = side == FemurSide.Left ? _actor.LeftArmRb : _actor.RightArmRb;
            Rigidbody forearmRb = side == FemurSide.Left ? _actor.LeftForearmRb : _actor.RightForearmRb;
            Rigidbody handRb = side == FemurSide.Left ? _actor.LeftHandRb : _actor.RightHandRb;
            Transform armT = side == FemurSide.Left ? _actor.LeftArmT : _actor.RightArmT;
            Transform forearmT = side == FemurSide.Left ? _actor.LeftForearmT : _actor.RightForearmT;
            if (armRb == null || forearmRb == null || handRb == null) return;

            Vector3 dir = _control.Direction;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;
            Vector3 sideAlign = side == FemurSide.Left ? -chestRight : chestRight;
            Vector3 origin = handRb.position;
            // Aims from the hand's current position to the upper strike point; a zero-length
            // result falls back to dir.
            Vector3 strikeDir = (GetStrikeAimPoint(origin, dir, true) - origin);
            Vector3 aimDir = strikeDir.sqrMagnitude > 0.001f ? strikeDir.normalized : dir;
            Vector3 armUp = ReadUp(armT);
            Vector3 forearmUp = ReadUp(forearmT);

            switch (action)
            {
                case FemurArmAction.Readying:
                    {
                        Vector3 armTarget = (-dir * 0.82f + sideAlign * 0.65f + Vector3.up * 0.18f).normalized;
                        AlignToVector(armRb, -armUp, armTarget, 0.1f, 6f);
                        AlignToVector(forearmRb, -forearmUp, (dir * 0.25f + Vector3.up * 0.7f + sideAlign * 0.35f).normalized, 0.1f, 6f);
                        // The chest twists away from the arm's side to load the punch.
                        AlignToVector(_actor.ChestRb, chestFwd, (dir - sideAlign * 0.45f).normalized, 0.1f, 5f);
                        ApplyInternalImpulseCouple(handRb, _actor.ChestRb, armTarget * (6.5f * _actor.AppliedForce * dtScale));
                        break;
                    }
                case FemurArmAction.Punching:
                    // A lower stability of 0.08 shortens the lookahead, so the limb swings harder
                    // before braking; the chest turns toward the arm's side to follow through.
                    AlignToVector(_actor.ChestRb, chestFwd, (aimDir + sideAlign * 0.38f).normalized, 0.08f, 6.8f);
                    AlignToVector(armRb, -armUp, aimDir, 0.08f, 7.8f);
                    AlignToVector(forearmRb, -forearmUp, aimDir, 0.08f, 7.8f);
                    // The hand is driven only while slower than 14 m/s, so repeated steps do not
                    // keep piling up speed; the chest takes the opposite impulse.
                    if (handRb.velocity.sqrMagnitude < 14f * 14f)
                    {
                        ApplyInternalImpulseCouple(handRb, _actor.ChestRb, aimDir * (24f * _actor.AppliedForce * dtScale));
                    }
                    break;
                case FemurArmAction.Grabbing:
                    {
                        // Grabbing aims at the lower strike point, which GetStrikeAimPoint clamps
                        // to this actor's hip range, and stops pushing the hand above 9 m/s.
                        Vector3 targetDir = GetStrikeAimPoint(origin, dir, false) - origin;
                        targetDir = targetDir.sqrMagnitude > 0.001f ? targetDir.normalized : dir;
                        AlignToVector(armRb, -armUp, targetDir, 0.1f, 5.5f);
                        AlignToVector(forearmRb, -forearmUp, targetDir, 0.1f, 5.5f);
                        if (handRb.velocity.sqrMagnitude < 9f * 9f) { ApplyInternalImpulseCouple(handRb, _actor.ChestRb, targetDir * (12f * _actor.AppliedForce * dtScale)); }
                        break;
                    }
                case FemurArmAction.Resetting:
                    {
                        Vector3 resetTarget = (dir * 0.55f - Vector3.up * 0.55f + sideAlign * 0.35f).normalized;
                        AlignToVector(armRb, -armUp, resetTarget, 0.12f, 4.2f);
                        AlignToVector(forearmRb, -forearmUp, (dir * 0.75f + Vector3.up * 0.2f).normalized, 0.12f, 4.2f);
                        break;
                    }
                default: break;
            }
        }

        /// <summary>
        /// Readying pulls the head back and up from the strike direction against the chest.
        /// Headbutting drives the head at the upper aim point while its speed is under 12.5 m/s.
        /// Without a usable aim, the strike direction is dir tilted slightly up.
        /// </summary>
        private void ProcessHeadAction(float dtScale)
        {
            FemurHeadAction action = _control.HeadAction;
            if (action == FemurHeadAction.None) return;

            Vector3 dir = _control.Direction;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;
            Vector3 origin = _actor.HeadPosition;
            Vector3 headStrike = (GetStrikeAimPoint(origin, dir, true) - origin);
            headStrike = headStrike.sqrMagnitude > 0.001f ? headStrike.normalized : (dir + Vector3.up * 0.15f).normalized;

            if (action == FemurHeadAction.Readying)
            {
                Vector3 pullBack = (-headStrike + Vector3.up * 0.2f).normalized;
                ApplyInternalImpulseCouple(_actor.HeadRb, _actor.ChestRb, pullBack * (9.5f * _actor.AppliedForce * dtScale));
            }
            else if (action == FemurHeadAction.Headbutting)
            {
                if (_actor.HeadRb.velocity.sqrMagnitude < 12.5f * 12.5f)
                {
                    ApplyInternalImpulseCouple(_actor.HeadRb, _actor.ChestRb, headStrike * (24f * _actor.AppliedForce * dtScale));
                }
            }
        }

        /// <summary>
        /// Each side returns early when its action is None.
        /// </summary>
        private void ProcessLegActions(float dtScale)
        {
            ExecuteSingleLegAction(FemurSide.Left, _control.LeftLegAction, dtScale);
            ExecuteSingleLegAction(FemurSide.Right, _control.RightLegAction, dtScale);
        }

        /// <summary>
        /// Kicking aims from the foot at the lower strike point. Readying chambers the leg, with
        /// the thigh forward and up and the shin folded back.
        /// </summary>
        private void ExecuteSingleLegAction(FemurSide side, FemurLegAction action, float dtScale)
        {
            if (action == FemurLegAction.None) return;

            Rigidbody thighRb = side == FemurSide.Left ? _actor.LeftThighRb : _actor.RightThighRb;
            Rigidbody legRb = side == FemurSide.Left ? _actor.LeftLegRb : _actor.RightLegRb;
            Rigidbody footRb = side == FemurSide.Left ? _actor.LeftFootRb : _actor.RightFootRb;
            Transform thighT = side == FemurSide.Left ? _actor.LeftThighT : _actor.RightThighT;
            Transform legT = side == FemurSide.Left ? _actor.LeftLegT : _actor.RightLegT;
            if (thighRb == null || legRb == null || footRb == null) return;

            Vector3 dir = _control.Direction;
            if (dir.sqrMagnitude < 0.01f) dir = _actor.ForwardFlat;
            Vector3 origin = footRb.position;
            Vector3 kickDir = (GetStrikeAimPoint(origin, dir, false) - origin);
            Vector3 aimDir = kickDir.sqrMagnitude > 0.001f ? kickDir.normalized : (dir + Vector3.up * 0.15f).normalized;
            Vector3 thighUp = ReadUp(thighT);
            Vector3 legUp = ReadUp(legT);

            if (action == FemurLegAction.Readying)
            {
                AlignToVector(thighRb, -thighUp, (dir + Vector3.up * 0.35f).normalized, 0.1f, 5.5f);
                AlignToVector(legRb, -legUp, (-dir - Vector3.up * 0.5f).normalized, 0.1f, 5.5f);
            }
            else if (action == FemurLegAction.Kicking)
            {
                AlignToVector(thighRb, -thighUp, aimDir, 0.08f, 7f);
                AlignToVector(legRb, -legUp, aimDir, 0.08f, 7f);
                // The foot is pushed against the hips by 21 × AppliedForce × dtScale per step
                // while it is slower than 13 m/s.
                if (footRb.velocity.sqrMagnitude < 13f * 13f)
                {
                    ApplyInternalImpulseCouple(footRb, _actor.HipsRb, aimDir * (21f * _actor.AppliedForce * dtScale));
                }
            }
        }

        /// <summary>
        /// With target data, it uses the feet point for low strikes or a point 45% of the way from
        /// feet to top for high ones, clamps the height to this actor's reach, then offsets it 0.08
        /// along the target's up. Example: Scale 1, head at y 1.6 and hips at 1.0 give a range of
        /// 0.82–2.02, so feet at y 0 become 0.82. Without a target, it returns a point 0.85 × Scale
        /// ahead along fallbackDir and 0.1 up.
        /// </summary>
        private Vector3 GetStrikeAimPoint(Vector3 origin, Vector3 fallbackDir, bool aimUpper)
        {
            if (_targeting.HasTarget && _targeting.TryGetTargetAimData(out Vector3 targetFeet, out Vector3 targetTop, out Vector3 targetUpDir, out _))
            {
                Vector3 strikePoint = aimUpper ? Vector3.Lerp(targetFeet, targetTop, 0.45f) : targetFeet;
                float yMax = _actor.HeadPosition.y + 0.42f * _actor.Scale;
                float yMin = _actor.HipsPosition.y - 0.18f * _actor.Scale;
                strikePoint.y = Mathf.Clamp(strikePoint.y, yMin, yMax);
                return strikePoint + targetUpDir * 0.08f;
            }
            return origin + fallbackDir * (0.85f * _actor.Scale) + Vector3.up * 0.1f;
        }

        /// <summary>
        /// Upward chest-against-ball lift per unit of GroundSpeed × dtScale while standing; ducking
        /// uses the lower value on the next line.
        /// </summary>
        private static readonly Vector3 StandSpineTension = new Vector3(0f, 5.5f, 0f);
        private static readonly Vector3 DuckSpineTension = new Vector3(0f, 2.2f, 0f);
        /// <summary>
        /// Run applies this to two pairs, chest against hips and chest against ball, so each
        /// takes half the standing 5.5: 2.75 + 2.75 lift the chest as standing does.
        /// </summary>
        private static readonly Vector3 RunSpineTensionHalf = new Vector3(0f, 2.75f, 0f);
        /// <summary>
        /// Upward hips-against-ball kick in the Behind phase of a grounded run, scaled by 0.45 ×
        /// GroundSpeed × dtScale.
        /// </summary>
        private static readonly Vector3 StrideHopTension = new Vector3(0f, 2.5f, 0f);
    }
}
