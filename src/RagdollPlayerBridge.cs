using System;
using System.Reflection;
using UnityEngine;
using Il2CppSLZ.Marrow;
using BoneLib;
using MelonLoader;

namespace GangBeastsAI
{
    /// <summary>
    /// Knocks the player down into a limp ragdoll and stands them back up.
    ///
    /// If the RagdollPlayer mod DLL is present, its own RagdollRig/UnragdollRig are used.
    /// If not, the PhysicsRig is shut down and ragdolled directly, and recovery turns the rig back on
    /// and reseats the feet/knee to the pelvis.
    ///
    /// A short post-wake grace window follows every recovery.
    /// </summary>
    public static class RagdollPlayerBridge
    {
        private const float PostWakeInvincibleDuration = 2.0f;

        private static bool _searched = false;
        private static bool _hasRagdollPlayerMod = false;
        private static Action<RigManager> _extRagdollRig;
        private static Action<RigManager> _extUnragdollRig;

        private static bool _ragdolledByBeast = false;
        private static bool _wasRagdolledLastFrame = false;
        private static float _autoStandUpTimer = 0f;
        /// <summary>
        /// The -10 start values keep timestamp comparisons false at startup, because Time.time
        /// begins at 0.
        /// </summary>
        private static float _lastRagdollTime = -10f;
        private static float _postWakeGraceUntil = -10f;
        private static float _lastPunchHitTime = -10f;

        private static float _playerKnockoutDamage = 0f;

        public static bool HasExternalRagdollPlayer
        {
            get { EnsureInitialized(); return _hasRagdollPlayerMod; }
        }

        /// <summary>True briefly after waking.</summary>
        public static bool IsInPostWakeGrace => Time.time < _postWakeGraceUntil;

        /// <summary>
        /// The probe runs once. _searched is set before the scan so a throwing assembly cannot
        /// cause a rescan on every call. An assembly loaded after the first call is never found.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_searched) return;
            _searched = true;
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string asmName = asm.GetName().Name ?? "";
                    // The name filter limits the GetType lookup to assemblies whose name contains
                    // "Ragdoll".
                    if (asmName.Contains("Ragdoll", StringComparison.OrdinalIgnoreCase))
                    {
                        Type modType = asm.GetType("RagdollPlayer.RagdollPlayerMod", false);
                        if (modType != null)
                        {
                            // Both methods must be static and take exactly one RigManager. If
                            // either one is missing, the built-in handler is used.
                            MethodInfo ragMethod = modType.GetMethod("RagdollRig", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(RigManager) }, null);
                            MethodInfo unragMethod = modType.GetMethod("UnragdollRig", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(RigManager) }, null);
                            if (ragMethod != null && unragMethod != null)
                            {
                                _extRagdollRig = (Action<RigManager>)Delegate.CreateDelegate(typeof(Action<RigManager>), ragMethod);
                                _extUnragdollRig = (Action<RigManager>)Delegate.CreateDelegate(typeof(Action<RigManager>), unragMethod);
                                _hasRagdollPlayerMod = true;
                                MelonLogger.Msg("[GangBeastsAI] Hooked into Quillon's RagdollPlayer mod API natively!");
                                break;
                            }
                        }
                    }
                }
                if (!_hasRagdollPlayerMod)
                    MelonLogger.Msg("[GangBeastsAI] RagdollPlayer mod not detected; using built-in RagdollPlayer-compatible PhysicsRig ragdoll handler.");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[GangBeastsAI] Error probing RagdollPlayer assembly: {ex.Message}");
            }
        }

        public static bool IsPlayerRagdolled(PhysicsRig physRig)
        {
            // A non-null wrapper whose native pointer is zero has lost its native object and
            // counts as not ragdolled.
            if (physRig == null || physRig.Pointer == IntPtr.Zero || physRig.torso == null)
                return false;
            // A shut-down torso marks a full ragdoll. Disabled ball locomotion alone marks the
            // arm-control-only style, which leaves the torso running.
            return physRig.torso.shutdown || !physRig.ballLocoEnabled;
        }

        // True while ragdolled or within the post-wake grace window.
        public static bool IsPlayerUnconsciousOrRecovering()
        {
            PhysicsRig physRig = Player.PhysicsRig;
            if (physRig == null || physRig.Pointer == IntPtr.Zero)
                return false;

            if (IsPlayerRagdolled(physRig))
                return true;

            // Keep it true in the first moments after waking.
            return Time.time < _postWakeGraceUntil;
        }

        // ================= PLAYER PART QUERIES =================
        /// <summary>True for anything under the player's rig, with the nearest rigidbody at or
        /// above it (null when none) and the rig itself.</summary>
        public static bool IsTransformPartOfPlayer(Transform t, out Rigidbody limbRb, out RigManager rig)
        {
            limbRb = null;
            rig = Player.RigManager;
            if (t == null || rig == null || rig.Pointer == IntPtr.Zero || !t.IsChildOf(rig.transform))
            {
                rig = null;
                return false;
            }
            limbRb = t.GetComponentInParent<Rigidbody>();
            return true;
        }

        /// <summary>The player's hands are the punch limbs: handIdx 0 left, 1 right, -1 for any
        /// other part.</summary>
        public static bool IsPlayerPunchLimb(Transform t, Rigidbody limbRb, out int handIdx)
        {
            handIdx = -1;
            for (int i = 0; i < 2; i++)
            {
                Hand hand = i == 0 ? Player.LeftHand : Player.RightHand;
                if (hand == null || hand.Pointer == IntPtr.Zero) continue;
                if ((t != null && t.IsChildOf(hand.transform)) || (limbRb != null && limbRb.transform.IsChildOf(hand.transform)))
                {
                    handIdx = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when a player hand within radius of point closes on it at 2.5 m/s or more (its
        /// velocity along the line to the point). Example: a hand 0.8 m off moving 4 m/s at 30°
        /// to that line closes at 3.5 m/s and counts.
        /// </summary>
        public static bool TryGetIncomingPlayerPunch(Vector3 point, float radius, out int handIdx)
        {
            handIdx = -1;
            for (int i = 0; i < 2; i++)
            {
                Hand hand = i == 0 ? Player.LeftHand : Player.RightHand;
                if (hand == null || hand.Pointer == IntPtr.Zero) continue;
                Rigidbody rb = hand.GetComponent<Rigidbody>();
                if (rb == null) continue;
                Vector3 toPoint = point - rb.position;
                if (toPoint.sqrMagnitude > radius * radius || toPoint.sqrMagnitude < 1e-6f) continue;
                if (Vector3.Dot(rb.velocity, toPoint.normalized) >= 2.5f)
                {
                    handIdx = i;
                    return true;
                }
            }
            return false;
        }

        // ================= PUNCH HAPTICS =================
        /// <summary>One-shot haptic buzz on the controller whose hand landed the punch.
        /// handSide: 0=left, 1=right, 2=both. Knockouts get a stronger, longer buzz.</summary>
        public static void TriggerPunchLandedHaptics(int handSide, float intensity01, bool knockedOut)
        {
            try
            {
                // Gentle for clean hits, noticeably heavier on a real KO.
                float amp  = knockedOut ? 0.95f : Mathf.Clamp(intensity01, 0.28f, 0.8f);
                float freq = knockedOut ? 0.24f : 0.11f;
                float durMs  = knockedOut ? 175f : 135f;
                // Any handSide other than 0 or 1 buzzes both controllers.
                if (handSide == 0)
                    Player.LeftController?.HapticAction(0f, freq, durMs, amp);
                else if (handSide == 1)
                    Player.RightController?.HapticAction(0f, freq, durMs, amp);
                else
                {
                    // Both controllers run at 70% strength, so a knockout gives 0.95 × 0.7 = 0.665
                    // on each.
                    Player.LeftController?.HapticAction(0f, freq, durMs, amp * 0.7f);
                    Player.RightController?.HapticAction(0f, freq, durMs, amp * 0.7f);
                }
            }
            catch { }
        }

        // ================= IL2CPP SAFE PHYSICS INJECTION =================
        // Adds a velocity change, clamped to a maximum speed.
        private static void AddClampedVelocity(Rigidbody rb, Vector3 deltaVel, float maxSpeed)
        {
            if (rb == null || rb.Pointer == IntPtr.Zero || rb.isKinematic) return;
            if (float.IsNaN(deltaVel.x) || float.IsNaN(deltaVel.y) || float.IsNaN(deltaVel.z)) return;
            Vector3 newVel = rb.velocity + deltaVel;
            if (newVel.sqrMagnitude > (maxSpeed * maxSpeed))
                newVel = newVel.normalized * maxSpeed;
            rb.velocity = newVel;
        }

        // ================= BEAST STRIKES ON THE PLAYER =================
        private const float PlayerHitCooldown = 0.3f;
        private const float PlayerKnockoutThreshold = 45f;
        private const float SolidHitDamage = 8f;

        /// <summary>
        /// A beast's punch, headbutt or kick landed on the player. Hits in the post-wake grace or
        /// within 0.3 s of the last counted one are ignored. The pelvis takes knockbackSpeed ×
        /// PunchKnockbackMult plus 0.5 m/s up, capped at 9 m/s (example: 3 m/s at the default
        /// 1.15 gives 3.45). With RagdollPlayerOnPunch, EverySolidPunch knocks the player down on
        /// any hit of 8 damage or more, and KnockoutBuildup once the summed damage reaches 45
        /// (four 13.2 punches: 52.8 on the fourth).
        /// </summary>
        public static void OnBeastStrikeHitPlayer(RigManager rig, Vector3 direction, float damage, float knockbackSpeed)
        {
            if (rig == null || rig.Pointer == IntPtr.Zero || rig.physicsRig == null) return;
            float now = Time.time;
            if (IsInPostWakeGrace || now - _lastPunchHitTime < PlayerHitCooldown) return;
            _lastPunchHitTime = now;

            PhysicsRig physRig = rig.physicsRig;
            if (physRig.torso != null)
                AddClampedVelocity(physRig.torso.rbPelvis, direction.normalized * (knockbackSpeed * ModPreferences.PunchKnockbackMult.Value) + Vector3.up * 0.5f, 9f);

            if (ModPreferences.DealPlayerHealthDamage.Value)
            {
                try
                {
                    Health health = rig.GetComponent<Health>();
                    if (health != null) health.TAKEDAMAGE(damage);
                }
                catch { }
            }

            if (!ModPreferences.RagdollPlayerOnPunch.Value || IsPlayerRagdolled(physRig)) return;
            bool knockDown;
            if (ModPreferences.RagdollTrigger.Value == RagdollTriggerMode.KnockoutBuildup)
            {
                _playerKnockoutDamage += damage;
                knockDown = _playerKnockoutDamage >= PlayerKnockoutThreshold;
            }
            else
                knockDown = damage >= SolidHitDamage;
            if (!knockDown) return;

            RagdollPlayerRig(rig);
            _ragdolledByBeast = true;
            _lastRagdollTime = now;
            _autoStandUpTimer = ModPreferences.AutoStandUpSeconds.Value;
            MelonLogger.Msg("[GangBeastsAI] A beast knocked the player down.");
        }

        public static void RagdollPlayerRig(RigManager rig)
        {
            EnsureInitialized();
            if (rig == null || rig.Pointer == IntPtr.Zero || rig.physicsRig == null) return;

            FallbackRagdollStyle fallbackStyle = ModPreferences.FallbackStyle.Value;

            // The external mod is used only with the UseRagdollPlayerPref style. If it throws,
            // execution falls through to the built-in ragdoll.
            if (_hasRagdollPlayerMod && fallbackStyle == FallbackRagdollStyle.UseRagdollPlayerPref)
            {
                try { _extRagdollRig(rig); return; }
                catch (Exception ex) { MelonLogger.Warning($"[GangBeastsAI] RagdollPlayer.RagdollRig threw, using built-in fallback: {ex.Message}"); }
            }

            // The rig is only shut down when the arms should go limp too.
            var physRig = rig.physicsRig;
            // Arm-control-only skips ShutdownRig, so IsPlayerRagdolled detects this state only
            // through the ball locomotion being disabled.
            bool armControlOnly = (fallbackStyle == FallbackRagdollStyle.ArmControlOnly);
            if (!armControlOnly)
                physRig.ShutdownRig();

            physRig.RagdollRig();

            // Arm-control-only: the legs and ball locomotion go limp while the arms stay active.
            if (armControlOnly)
            {
                physRig.DisableBallLoco();
                physRig.PhysicalLegs();
                physRig.legLf?.ShutdownLimb();
                physRig.legRt?.ShutdownLimb();
            }
        }

        public static void UnragdollPlayerRig(RigManager rig)
        {
            EnsureInitialized();
            _ragdolledByBeast = false;
            _wasRagdolledLastFrame = false;
            _autoStandUpTimer = 0f;
            _playerKnockoutDamage = 0f;
            // State is cleared and the grace window starts before the rig check, so grace begins
            // even when there is no valid rig.
            _postWakeGraceUntil = Time.time + PostWakeInvincibleDuration;

            if (rig == null || rig.Pointer == IntPtr.Zero || rig.physicsRig == null) return;

            if (_hasRagdollPlayerMod && ModPreferences.FallbackStyle.Value == FallbackRagdollStyle.UseRagdollPlayerPref)
            {
                try { _extUnragdollRig(rig); return; }
                catch (Exception ex) { MelonLogger.Warning($"[GangBeastsAI] RagdollPlayer.UnragdollRig threw, using built-in fallback: {ex.Message}"); }
            }

            var physRig = rig.physicsRig;
            // Only the transform references are taken here. The pelvis pose is read after the rig
            // is restored.
            Transform feetT = physRig.feet != null ? physRig.feet.transform : null;
            Transform kneeT = physRig.knee != null ? physRig.knee.transform : null;
            Transform pelvisT = physRig.m_pelvis;

            physRig.TurnOnRig();
            physRig.UnRagdollRig();

            // Snap the knee and feet to the restored pelvis position/rotation.
            if (pelvisT != null)
            {
                Vector3 finalPos = pelvisT.position;
                Quaternion finalRot = pelvisT.rotation;
                if (kneeT != null)
                    kneeT.SetPositionAndRotation(finalPos, finalRot);
                if (feetT != null)
                    feetT.SetPositionAndRotation(finalPos, finalRot);
            }
        }

        // ================= GLOBAL UPDATE & CONTROLLER STAND-UP =================
        public static void OnUpdate()
        {
            RigManager rig = Player.RigManager;
            PhysicsRig physRig = Player.PhysicsRig;

            // With no live player rig, the tracking state is cleared so a stale knockdown does not
            // carry over once a rig exists again.
            if (rig == null || rig.Pointer == IntPtr.Zero || physRig == null || physRig.Pointer == IntPtr.Zero)
            {
                _ragdolledByBeast = false;
                _wasRagdolledLastFrame = false;
                _autoStandUpTimer = 0f;
                return;
            }

            bool currentlyRagdolled = IsPlayerRagdolled(physRig);

            // Detect wake-up
            if (_wasRagdolledLastFrame && !currentlyRagdolled)
            {
                _ragdolledByBeast = false;
                _autoStandUpTimer = 0f;
                _playerKnockoutDamage = 0f;
                _postWakeGraceUntil = Time.time + PostWakeInvincibleDuration;
            }
            _wasRagdolledLastFrame = currentlyRagdolled;

            // Stand-up handling runs only while the player is ragdolled and the knockdown is
            // flagged as beast-caused.
            if (!_ragdolledByBeast || !currentlyRagdolled)
                return;

            // When the built-in ragdoll is in use (no RagdollPlayer mod, or a style other than
            // UseRagdollPlayerPref), clicking the right thumbstick stands the player up.
            if (!_hasRagdollPlayerMod || ModPreferences.FallbackStyle.Value != FallbackRagdollStyle.UseRagdollPlayerPref)
            {
                try
                {
                    // The thumbstick stand-up exists only on the built-in path.
                    if (Player.RightController != null && Player.RightController.GetThumbStickDown()) { UnragdollPlayerRig(rig); return; }
                }
                catch { }
            }


            float delaySec = ModPreferences.AutoStandUpSeconds.Value;
            // Values at or below 0.05 seconds turn the auto stand-up timer off.
            if (delaySec > 0.05f)
            {
                _autoStandUpTimer -= Time.deltaTime;
                if (_autoStandUpTimer <= 0f)
                    UnragdollPlayerRig(rig);
            }
        }

        public static void ResetState()
        {
            // Unlike UnragdollPlayerRig, this ends any active grace window instead of starting
            // one.
            _ragdolledByBeast = false;
            _wasRagdolledLastFrame = false;
            _autoStandUpTimer = 0f;
            _playerKnockoutDamage = 0f;
            _postWakeGraceUntil = -10.0f;
            // Any running punch cooldown ends too.
            _lastPunchHitTime = -10f;
        }
    }
}
