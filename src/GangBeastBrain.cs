/*
 * Runs one ragdoll brawler per component. BindBeast caches the body parts, builds the targeting,
 * control and movement helpers, and registers the beast in static lists and pointer-keyed tables;
 * OnDestroy undoes that registration. Update handles the despawn countdown, a profile resync every
 * 0.35 s, health and knockout status, speed modifiers, targeting, and the stars and face.
 * FixedUpdate snapshots body state once per physics step, then runs control before movement, at
 * half rate for skipped beasts. Limb sensor contacts go through HandleLimbCollision to the strike
 * and incoming-impact handlers, and every damage path ends in AddFemurDamage, which can knock the
 * beast out or kill it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime.Attributes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;

namespace GangBeastsAI
{
    /// <summary>
    /// Main AI & character instance root. Caches body rigidbodies and transforms at bind time
    /// so per-frame code avoids repeated lookups.
    /// </summary>
    public partial class GangBeastBrain : MonoBehaviour
    {
        /// <summary>
        /// Registry of bound beasts in bind order. BindBeast appends, OnDestroy removes by
        /// reference and ClearAllBeasts empties it. The capacity of 24 is only the initial
        /// allocation, not a limit.
        /// </summary>
        private static readonly List<GangBeastBrain> _activeBeasts = new List<GangBeastBrain>(24);
        
        // Static lookup tables keyed by native pointer
        private static readonly Dictionary<IntPtr, GangBeastBrain> _impactLookup = new Dictionary<IntPtr, GangBeastBrain>();
        /// <summary>
        /// Maps the native pointer of every part rigidbody to its owning beast, so collision code
        /// can find the beast behind any body with one dictionary read. Entries stay until
        /// OnDestroy or ClearAllBeasts removes them.
        /// </summary>
        private static readonly Dictionary<IntPtr, GangBeastBrain> _rbLookup = new Dictionary<IntPtr, GangBeastBrain>();

        /// <summary>
        /// Incremented once per BindBeast and never reset here; only its lowest bit is used, to
        /// pick each beast's tick parity.
        /// </summary>
        private static int _parityCounter;

        /// <summary>
        /// The native-pointer constructor that Il2CppInterop needs to wrap instances of an injected
        /// MonoBehaviour.
        /// </summary>
        public GangBeastBrain(IntPtr ptr) : base(ptr) { }
        
        /// <summary>
        /// HideFromIl2Cpp keeps members that use managed-only types, such as IReadOnlyList, out of
        /// the class registered with Il2Cpp.
        /// </summary>
        [HideFromIl2Cpp]
        public static IReadOnlyList<GangBeastBrain> ActiveBeasts => _activeBeasts;

        [HideFromIl2Cpp]
        public Transform RootTransform => _rootTransform;
        
        // Cached frame-locked reference time avoiding repeatedly calling Time.time across modules
        private float _cachedNow;
        /// <summary>
        /// Refreshed at the start of both Update and FixedUpdate. The handled, cooldown and
        /// ground-support timers are all compared against it, so they share one clock within a
        /// step.
        /// </summary>
        [HideFromIl2Cpp]
        public float CachedNow => _cachedNow;

        private BeastArchetype _archetype;
        private int _gangId;
        /// <summary>
        /// Either 0 or 1. FixedUpdate compares it with the low bit of _fixedFrameCounter to decide
        /// which half-rate steps this beast runs.
        /// </summary>
        private int _tickParity;
        private bool _isWaveEnemy;
        /// <summary>
        /// Set by a wave knockout or by death. Nothing here clears it, so a defeated wave beast
        /// stays defeated until it is destroyed.
        /// </summary>
        private bool _isDefeatedInWaves;
        
        /// <summary>
        /// Refreshed from archetype and difficulty at bind and every 0.35 s. Its modifiers scale
        /// damage taken, strike damage and push force.
        /// </summary>
        private FemurEvaluatedAIProfile _profile;
        private float _scale = 1f;
        /// <summary>
        /// Handed once to FemurMovement at bind; a later change to this field does not reach the
        /// movement helper.
        /// </summary>
        private float _massScale = 1f;

        /// <summary>
        /// Running total of capped damage toward a knockout. It decays while conscious, is zeroed
        /// on knockout and on waking, and reaching _knockoutThreshold knocks the beast out.
        /// </summary>
        private float _knockoutDamage;
        /// <summary>
        /// Counts down only while the beast is Unconscious. At zero, UpdateStatusHandeler stands
        /// the beast back up.
        /// </summary>
        private float _unconsciousTimer;
        /// <summary>
        /// Set to 2 s on waking. While positive, damage still drains health but adds nothing to
        /// _knockoutDamage, so a beast cannot be knocked out again as it rises.
        /// </summary>
        private float _invincibleTimer;
        /// <summary>
        /// -1 means no despawn is pending. Update counts down only positive values and destroys the
        /// GameObject when the count reaches zero.
        /// </summary>
        private float _despawnCountdown = -1f;

        private FemurActorState _actorState = FemurActorState.Stand;
        /// <summary>
        /// Movement speed multiplier. Hits cut it to at most 0.58, knockouts set it to 0.10 and
        /// waking sets it to 0.15; it then recovers by 0.55 per second up to its cap.
        /// </summary>
        private float _groundSpeed = 1f;
        private float _appliedForce = 1f;
        private float _maxHealth = 100f;
        private float _health = 100f;
        /// <summary>
        /// Only a starting value: BindBeast calls SyncProfileAndThresholds, which overwrites it
        /// with 40 times the KnockoutResistance preference.
        /// </summary>
        private float _knockoutThreshold = 40f; // 2 punches to KO
        private float _healthRegen = 5f;
        /// <summary>
        /// Next knockout length in seconds. Each knockout raises it by 1.5 up to
        /// _maxUnconsciousTime, and nothing here lowers it again: 4, then 5.5, then 7, and so on up
        /// to 16.
        /// </summary>
        private float _minUnconsciousTime = 4f;
        private float _maxUnconsciousTime = 16f;
        /// <summary>
        /// Squared distance from the player's head to the hips, refreshed every 0.35 s. The
        /// starting 16 (4 m) keeps every LOD check close-range until the first sync.
        /// </summary>
        private float _distToPlayerSq = 16f;

        private FemurTargeting _targeting;
        private FemurControl _control;
        private FemurMovement _movement;

        // Cached rigidbody references for zero-overhead iteration
        private readonly List<Rigidbody> _allRigidbodies = new List<Rigidbody>(22);
        private readonly List<MarrowBody> _marrowBodies = new List<MarrowBody>(22);
        private readonly List<Collider> _solidColliders = new List<Collider>(22);
        private readonly List<GangBeastLimbSensor> _sensors = new List<GangBeastLimbSensor>(22);
        private readonly List<InteractableHost> _hosts = new List<InteractableHost>(16);
        /// <summary>
        /// The impact pointers this beast put into _impactLookup, kept so that OnDestroy removes
        /// exactly these entries without scanning the whole table.
        /// </summary>
        private readonly List<IntPtr> _registeredImpactPtrs = new List<IntPtr>(22);

        // Physically cached parts exposed directly as properties
        private Rigidbody _hipsRb, _crotchRb, _waistRb, _stomachRb, _chestRb, _headRb;
        private Rigidbody _leftArmRb, _leftForearmRb, _leftHandRb;
        private Rigidbody _rightArmRb, _rightForearmRb, _rightHandRb;
        private Rigidbody _leftThighRb, _leftLegRb, _leftFootRb;
        private Rigidbody _rightThighRb, _rightLegRb, _rightFootRb;
        private Rigidbody _springRb, _ballRb;

        private Transform _rootTransform;
        private Transform _hipsT, _waistT, _chestT, _headT;
        private Transform _leftArmT, _leftForearmT;
        private Transform _rightArmT, _rightForearmT;
        private Transform _leftThighT, _leftLegT;
        private Transform _rightThighT, _rightLegT;

        /// <summary>
        /// Written by SnapshotBodyStates once per active physics step. While the beast is down
        /// these go stale, except the head position, which is still refreshed for the KO stars.
        /// </summary>
        private Vector3 _cachedHipsPos, _cachedChestPos, _cachedHeadPos, _cachedBallPos;
        private Vector3 _cachedHipsVel, _cachedChestVel;

        /// <summary>
        /// Starts 10 s in the past so no sphere-cast support counts before the first
        /// NotifySphereCastGroundSupport.
        /// </summary>
        private float _lastSphereCastGroundTime = -10f;
        private Vector3 _lastSphereCastNormal = Vector3.up;

        [HideFromIl2Cpp] public float GroundSpeed => _groundSpeed;
        [HideFromIl2Cpp] public float AppliedForce => _appliedForce;
        [HideFromIl2Cpp] public IReadOnlyList<Collider> SolidColliders => _solidColliders;

        [HideFromIl2Cpp] public Rigidbody HipsRb => _hipsRb;
        [HideFromIl2Cpp] public Rigidbody WaistRb => _waistRb;
        [HideFromIl2Cpp] public Rigidbody ChestRb => _chestRb;
        [HideFromIl2Cpp] public Rigidbody HeadRb => _headRb;
        [HideFromIl2Cpp] public Rigidbody LeftArmRb => _leftArmRb;
        [HideFromIl2Cpp] public Rigidbody LeftForearmRb => _leftForearmRb;
        [HideFromIl2Cpp] public Rigidbody LeftHandRb => _leftHandRb;
        [HideFromIl2Cpp] public Rigidbody RightArmRb => _rightArmRb;
        [HideFromIl2Cpp] public Rigidbody RightForearmRb => _rightForearmRb;
        [HideFromIl2Cpp] public Rigidbody RightHandRb => _rightHandRb;
        [HideFromIl2Cpp] public Rigidbody LeftThighRb => _leftThighRb;
        [HideFromIl2Cpp] public Rigidbody LeftLegRb => _leftLegRb;
        [HideFromIl2Cpp] public Rigidbody LeftFootRb => _leftFootRb;
        [HideFromIl2Cpp] public Rigidbody RightThighRb => _rightThighRb;
        [HideFromIl2Cpp] public Rigidbody RightLegRb => _rightLegRb;
        [HideFromIl2Cpp] public Rigidbody RightFootRb => _rightFootRb;
        [HideFromIl2Cpp] public Rigidbody BallRb => _ballRb;

        [HideFromIl2Cpp] public Transform HipsT => _hipsT;
        [HideFromIl2Cpp] public Transform WaistT => _waistT;
        [HideFromIl2Cpp] public Transform ChestT => _chestT;
        [HideFromIl2Cpp] public Transform HeadT => _headT;
        [HideFromIl2Cpp] public Transform LeftArmT => _leftArmT;
        [HideFromIl2Cpp] public Transform LeftForearmT => _leftForearmT;
        [HideFromIl2Cpp] public Transform RightArmT => _rightArmT;
        [HideFromIl2Cpp] public Transform RightForearmT => _rightForearmT;
        [HideFromIl2Cpp] public Transform LeftThighT => _leftThighT;
        [HideFromIl2Cpp] public Transform LeftLegT => _leftLegT;
        [HideFromIl2Cpp] public Transform RightThighT => _rightThighT;
        [HideFromIl2Cpp] public Transform RightLegT => _rightLegT;

        // For compatibility with targeting and physics models
        [HideFromIl2Cpp] public Vector3 Position => _cachedHipsPos;
        [HideFromIl2Cpp] public Vector3 HipsPosition => _cachedHipsPos;
        [HideFromIl2Cpp] public Vector3 ChestPosition => _cachedChestPos;
        [HideFromIl2Cpp] public Vector3 HeadPosition => _cachedHeadPos;
        [HideFromIl2Cpp] public Vector3 BallPosition => _cachedBallPos;
        [HideFromIl2Cpp] public Vector3 HipsVelocity => _cachedHipsVel;
        [HideFromIl2Cpp] public Vector3 ChestVelocity => _cachedChestVel;

        [HideFromIl2Cpp]
        public Vector3 ForwardFlat
        {
            get
            {
                // Uses the chest's facing flattened onto the ground plane, and the root's forward
                // when there is no chest. If the chest points nearly straight up or down, so the
                // flattened length squared is 0.001 or less, it falls back to world forward.
                var f = _chestT != null ? _chestT.rotation * Vector3.forward : transform.forward;
                f.y = 0f;
                return f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
            }
        }

        [HideFromIl2Cpp] public BeastArchetype Archetype => _archetype;
        [HideFromIl2Cpp] public int GangId => _gangId;
        [HideFromIl2Cpp] public float Scale => _scale;
        [HideFromIl2Cpp] public FemurActorState State => _actorState;
        [HideFromIl2Cpp] public bool IsDead => _actorState == FemurActorState.Dead;
        [HideFromIl2Cpp] public bool IsUnconscious => _actorState == FemurActorState.Unconscious;
        [HideFromIl2Cpp] public bool IsWaveEnemy => _isWaveEnemy;
        /// <summary>
        /// Reports true for any dead beast as well, including one that was never a wave enemy.
        /// </summary>
        [HideFromIl2Cpp] public bool IsDefeatedInWaves => _isDefeatedInWaves || _actorState == FemurActorState.Dead;

        /// <summary>
        /// Rocked from 65% of the threshold onward: with a threshold of 40, a conscious beast is
        /// rocked at 26 knockout damage. A rocked beast is capped at 0.72 ground speed and shows
        /// the nervous face.
        /// </summary>
        [HideFromIl2Cpp] public bool IsRocked => _actorState != FemurActorState.Unconscious && _actorState != FemurActorState.Dead && _knockoutDamage >= _knockoutThreshold * 0.65f;
        [HideFromIl2Cpp] public bool IsGrounded => _control != null && _control.OnGround;
        [HideFromIl2Cpp] public bool IsTargetingPlayer => _targeting != null && _targeting.CurrentKind == FemurTargetKind.Player;
        /// <summary>
        /// _playerHandledUntil is pushed forward by player grabs, by each physics step a player
        /// holds the beast, and by throws.
        /// </summary>
        [HideFromIl2Cpp] public bool IsPlayerHandledOrThrown => _cachedNow < _playerHandledUntil;

        private float _cachedGroundFraction;
        private float _lastFootstepAudioTime = -10f;
        private float _lastVoiceTime = -10f;
        private float _playerHandledUntil = -10f;
        private float _throwLaunchGraceUntil = -10f;
        private bool _thrownDragActive;

        /// <summary>
        /// The first blink comes 2.2 s after spawn; after that, UpdateKOStarsAndFace draws each
        /// delay at random.
        /// </summary>
        private float _blinkDelayTimer = 2.2f;
        private float _blinkActiveTimer;
        private float _shockExprTimer;
        private float _happyExprTimer;
        private float _curAngry = 0f;
        private float _curHappy = 0f;
        private float _curShock = 0f;
        private float _curBlink = 0f;
        private float _curSquint = 0f;
        private float _curNervous = 0f;
        /// <summary>
        /// Sent weights start at -99 so the first SetShapeWeightDelta call for each shape always
        /// writes, because any weight from 0 to 100 differs from -99 by at least 1.5.
        /// </summary>
        private float _sentAngry = -99f;
        private float _sentHappy = -99f;
        private float _sentShock = -99f;
        private float _sentBlink = -99f;
        private float _sentSquint = -99f;
        private float _sentNervous = -99f;

        /// <summary>
        /// A negative blend index means the head mesh lacks that shape, and it is skipped. Only
        /// ApplyLiveSettingsToActiveBeasts calls this, when facial blend shapes are switched off.
        /// </summary>
        [HideFromIl2Cpp]
        private void ZeroAllFaceBlendShapes()
        {
            if (_headSmr == null || _headSmr.Pointer == IntPtr.Zero) return;
            if (GangBeastsAssets.BlendBlink >= 0) _headSmr.SetBlendShapeWeight(GangBeastsAssets.BlendBlink, 0f);
            if (GangBeastsAssets.BlendShock >= 0) _headSmr.SetBlendShapeWeight(GangBeastsAssets.BlendShock, 0f);
            if (GangBeastsAssets.BlendHappy >= 0) _headSmr.SetBlendShapeWeight(GangBeastsAssets.BlendHappy, 0f);
            if (GangBeastsAssets.BlendNervous >= 0) _headSmr.SetBlendShapeWeight(GangBeastsAssets.BlendNervous, 0f);
            if (GangBeastsAssets.BlendAngry >= 0) _headSmr.SetBlendShapeWeight(GangBeastsAssets.BlendAngry, 0f);
            if (GangBeastsAssets.BlendSquint >= 0) _headSmr.SetBlendShapeWeight(GangBeastsAssets.BlendSquint, 0f);
            
            // Records 0 as the sent weight so that, if faces are turned back on,
            // SetShapeWeightDelta compares against the zeroed mesh instead of stale values.
            _sentBlink = _sentShock = _sentHappy = _sentNervous = _sentAngry = _sentSquint = 0f;
        }

        private SkinnedMeshRenderer _bodySmr;
        private SkinnedMeshRenderer _headSmr;
        private AudioSource _audioSource;
        private Transform _koStarsRoot;
        private readonly List<Transform> _koStars = new List<Transform>(3);
        private bool _koStarsActive = false;
        private float _koStarPopTimer = 0f;

        /// <summary>
        /// Starts at 0, so the first Update after binding resyncs the profile at once.
        /// </summary>
        private float _nextProfileSyncTime;
        /// <summary>
        /// Collects frame time between face updates, so the lerp uses the real time elapsed since
        /// the last write.
        /// </summary>
        private float _faceUpdateAccum;

        private float _lastPlayerStrikeHitTime = -10f;
        private float _lastBeastStrikeHitTime = -10f;
        private float _lastSelfImpactDamageTime = -10f;

        /// <summary>
        /// Called once by GangBeastBuilder.SpawnBeast after the body is built: caches the parts
        /// (named as the builder's part keys), creates the AI, registers the beast in the
        /// registry and lookups, and applies its profile, thresholds and inertia tensors.
        /// </summary>
        [HideFromIl2Cpp]
        public void BindBeast(Transform root, Dictionary<string, Rigidbody> partBodies, List<MarrowBody> marrowBodies,
            List<Collider> solidColliders, List<GangBeastLimbSensor> sensors, List<InteractableHost> hosts, List<ImpactProperties> impacts,
            SkinnedMeshRenderer bodySmr, SkinnedMeshRenderer headSmr, AudioSource audioSource, Transform koStarsRoot, List<Transform> koStars,
            BeastArchetype archetype, int gangId, float scale, float massScale, bool isWaveEnemy)
        {
            // A missing key gives null instead of throwing, so any part the builder did not create
            // leaves its field null, and every later use of these fields checks for null first.
            Rigidbody Part(string name) => partBodies.TryGetValue(name, out var rb) ? rb : null;
            Transform T(Rigidbody rb) => rb != null ? rb.transform : null;

            _rootTransform = root;
            _archetype = archetype;
            _gangId = gangId;
            _scale = scale;
            _massScale = massScale;
            _isWaveEnemy = isWaveEnemy;

            // Keys are matched literally against the builder's dictionary; a key spelled
            // differently just leaves that field null with no error.
            _hipsRb = Part("actor_hips_collider"); _crotchRb = Part("actor_crotch_collider");
            _waistRb = Part("actor_waist_collider"); _stomachRb = Part("actor_stomach_collider");
            _chestRb = Part("actor_chest_collider"); _headRb = Part("actor_head_collider");
            _leftArmRb = Part("actor_leftArm_collider"); _leftForearmRb = Part("actor_leftForarm_collider"); _leftHandRb = Part("actor_leftHand_collider");
            _rightArmRb = Part("actor_rightArm_collider"); _rightForearmRb = Part("actor_rightForarm_collider"); _rightHandRb = Part("actor_rightHand_collider");
            _leftThighRb = Part("actor_leftThigh_collider"); _leftLegRb = Part("actor_leftLeg_collider"); _leftFootRb = Part("actor_leftFoot_helper");
            _rightThighRb = Part("actor_rightThigh_collider"); _rightLegRb = Part("actor_rightLeg_collider"); _rightFootRb = Part("actor_rightFoot_helper");
            _springRb = Part("actor_spring_helper"); _ballRb = Part("actor_ball_collider");

            _hipsT = T(_hipsRb); _waistT = T(_waistRb); _chestT = T(_chestRb); _headT = T(_headRb);
            _leftArmT = T(_leftArmRb); _leftForearmT = T(_leftForearmRb);
            _rightArmT = T(_rightArmRb); _rightForearmT = T(_rightForearmRb);
            _leftThighT = T(_leftThighRb); _leftLegT = T(_leftLegRb);
            _rightThighT = T(_rightThighRb); _rightLegT = T(_rightLegRb);

            // Takes every body in the dictionary, including parts with no named field here, so
            // drag, solver settings, inertia and the pointer lookup cover all of them.
            _allRigidbodies.AddRange(partBodies.Values);
            _marrowBodies.AddRange(marrowBodies);
            _solidColliders.AddRange(solidColliders);
            _sensors.AddRange(sensors);
            _hosts.AddRange(hosts);
            _bodySmr = bodySmr;
            _headSmr = headSmr;
            _audioSource = audioSource;
            _koStarsRoot = koStarsRoot;
            _koStars.AddRange(koStars);

            // Built in dependency order: control takes the targeting helper, and movement takes
            // both.
            _targeting = new FemurTargeting(this);
            _control = new FemurControl(this, _targeting);
            // Torque grows with the mass scale so heavier bodies turn as fast as a Normal one:
            // a BigBrute (mass scale 2.0) gets twice the aligning torque, a Tiny (0.45) under half.
            _movement = new FemurMovement(this, _control, _targeting, _massScale);

            // Beasts alternate the skipped half-rate ticks: parity 0, 1, 0, 1 in spawn order.
            _tickParity = _parityCounter++ & 1;

            // The beast becomes visible to KnockOutAllBeasts and ApplyLiveSettingsToActiveBeasts
            // from here on, before its profile is evaluated two steps below.
            _activeBeasts.Add(this);
            // An existing entry with the same pointer is overwritten, so the most recently bound
            // beast owns a shared body.
            for (int i = 0; i < _allRigidbodies.Count; i++) _rbLookup[_allRigidbodies[i].Pointer] = this;
            for (int i = 0; i < impacts.Count; i++)
            {
                _impactLookup[impacts[i].Pointer] = this;
                _registeredImpactPtrs.Add(impacts[i].Pointer);
            }

            // Runs before the inertia and snapshot steps so that _profile and the knockout
            // threshold are valid before any damage or physics step can read them.
            SyncProfileAndThresholds();
            ApplyGangBeastsInertiaTensors();
            // Fills the cached positions and velocities at once, so Position and the other
            // accessors are real before the first FixedUpdate.
            SnapshotBodyStates();
        }

        // Engine message: left visible to Il2Cpp like Update and OnEnable, so the engine calls it.
        private void OnDestroy()
        {
            // Matched by reference: the parts may already be destroyed, with zero pointers.
            _activeBeasts.RemoveAll(b => object.ReferenceEquals(b, this));
            // Keys are gathered first and removed afterwards because a Dictionary cannot be
            // changed while it is being enumerated.
            var stale = new List<IntPtr>();
            foreach (var kv in _rbLookup) if (object.ReferenceEquals(kv.Value, this)) stale.Add(kv.Key);
            for (int i = 0; i < stale.Count; i++) _rbLookup.Remove(stale[i]);
            // Removes an impact entry only if it still points at this beast, so an entry that a
            // later beast took over by the same pointer is left alone.
            for (int i = 0; i < _registeredImpactPtrs.Count; i++)
            {
                if (_impactLookup.TryGetValue(_registeredImpactPtrs[i], out var owner) && object.ReferenceEquals(owner, this))
                    _impactLookup.Remove(_registeredImpactPtrs[i]);
            }
            _registeredImpactPtrs.Clear();
        }

        /// <summary>
        /// Null input returns false with brain set to null, so callers can pass
        /// collision.rigidbody, which is null for static colliders, without a check.
        /// </summary>
        [HideFromIl2Cpp]
        public static bool TryGetBeastByRigidbody(Rigidbody rb, out GangBeastBrain brain)
        {
            brain = null;
            if (rb == null) return false;
            // A destroyed beast still in the table reads as null and is not returned.
            return _rbLookup.TryGetValue(rb.Pointer, out brain) && brain != null;
        }

        /// <summary>
        /// Works like TryGetBeastByRigidbody but uses the ImpactProperties table filled at bind
        /// time.
        /// </summary>
        [HideFromIl2Cpp]
        public static bool TryGetBeastByImpact(ImpactProperties impact, out GangBeastBrain brain)
        {
            brain = null;
            if (impact == null) return false;
            return _impactLookup.TryGetValue(impact.Pointer, out brain) && brain != null;
        }

        [HideFromIl2Cpp]
        public static void ClearAllBeasts()
        {
            // Destroys a copy of the list, since each OnDestroy removes its beast from it. The
            // tables are emptied at once too, for engines that destroy at the end of the frame.
            var beasts = _activeBeasts.ToArray();
            for (int i = 0; i < beasts.Length; i++)
            {
                // Destroy is deferred by Unity, so each beast's OnDestroy runs later; by then the
                // three containers are already empty.
                if (beasts[i] != null && beasts[i].gameObject != null) Destroy(beasts[i].gameObject);
            }
            _activeBeasts.Clear();
            _rbLookup.Clear();
            _impactLookup.Clear();
        }

        [HideFromIl2Cpp]
        public static void KnockOutAllBeasts()
        {
            // Each living, conscious beast goes down for its profile's start time, e.g. 5 s for
            // a Normal beast and 3 s for a Tiny one.
            for (int i = 0; i < _activeBeasts.Count; i++)
            {
                var b = _activeBeasts[i];
                if (b == null || b.IsDead || b.IsUnconscious) continue;
                // Uses the profile's start time, not the growing _minUnconsciousTime, and does not
                // advance the knockout count.
                b.EnterUnconscious(b._profile.MaxUnconsciousStartTime);
            }
        }

        /// <summary>
        /// Pushes the current preferences to every live beast: it re-evaluates the profile, sets
        /// solver iterations on every part, and sets skin quality and shadow mode on both meshes.
        /// Settings changed after spawning take effect here without rebuilding.
        /// </summary>
        [HideFromIl2Cpp]
        public static void ApplyLiveSettingsToActiveBeasts()
        {
            GangBeastBuilder.GetSolverBudget(ModPreferences.PhysicsQuality.Value, out int solverIter, out int velIter);
            SkinQuality skin = GangBeastBuilder.GetSkinQuality(ModPreferences.VisualQuality.Value);
            var shadows = ModPreferences.EnableShadows.Value ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < _activeBeasts.Count; i++)
            {
                var b = _activeBeasts[i];
                if (b == null) continue;
                b.SyncProfileAndThresholds();
                for (int j = 0; j < b._allRigidbodies.Count; j++)
                {
                    var rb = b._allRigidbodies[j];
                    if (rb == null) continue;
                    rb.solverIterations = solverIter;
                    rb.solverVelocityIterations = velIter;
                }
                foreach (var smr in new[] { b._bodySmr, b._headSmr })
                {
                    if (smr == null) continue;
                    smr.quality = skin;
                    smr.shadowCastingMode = shadows;
                }
                // Required because the face update returns early while blend shapes are disabled,
                // which would otherwise leave the last expression frozen on the mesh.
                if (!ModPreferences.EnableFacialBlendShapes.Value) b.ZeroAllFaceBlendShapes();
            }
        }

        [HideFromIl2Cpp]
        private void SyncProfileAndThresholds()
        {
            // Difficulty and knockout resistance are read live, so a preference change reaches a
            // beast within 0.35 s even without ApplyLiveSettingsToActiveBeasts.
            _profile = FemurEvaluatedAIProfile.Evaluate(_archetype, ModPreferences.Difficulty.Value);
            // 40 at resistance 1.0; resistance 1.5 gives 60. AddFemurDamage's per-hit cap then
            // sets how many punches that takes.
            _knockoutThreshold = 40f * ModPreferences.KnockoutResistance.Value;
            // Read by the face, footstep and tick-rate LODs; e.g. a player 5 m away gives 25.
            var head = BoneLib.Player.Head;
            // Without a player head or hips, the previous distance is kept rather than reset.
            if (head != null && _hipsT != null) _distToPlayerSq = (head.position - _hipsT.position).sqrMagnitude;
        }

        /// <summary>
        /// Unity runs OnEnable as the component is added, before BindBeast fills _allRigidbodies,
        /// so the count check makes that first call do nothing.
        /// </summary>
        private void OnEnable()
        {
            // Re-apply inertia tensors when the object is enabled again
            if (_allRigidbodies.Count > 0) ApplyGangBeastsInertiaTensors();
        }

        /// <summary>
        /// Resets each body to its collider-derived inertia and multiplies it by 10, which makes
        /// limbs resist spinning. Because it resets first, repeated calls from OnEnable do not
        /// compound the factor. The second loop then writes the resulting tensors into each
        /// MarrowBody's default and cached rigidbody info.
        /// </summary>
        [HideFromIl2Cpp]
        public void ApplyGangBeastsInertiaTensors()
        {
            for (int j = 0; j < _allRigidbodies.Count; j++)
            {
                var rb = _allRigidbodies[j];
                if (rb == null || rb.Pointer == IntPtr.Zero) continue;
                
                rb.ResetInertiaTensor();
                var t = rb.inertiaTensor;
                // Skips the scaling when any axis is near zero, leaving the reset tensor on that
                // body.
                if (t.x > 1e-6f && t.y > 1e-6f && t.z > 1e-6f)
                {
                    rb.inertiaTensor = t * 10f;
                }
            }
            
            // Runs after the first loop so that each MarrowBody copies the already scaled tensor
            // of its rigidbody.
            for (int i = 0; i < _marrowBodies.Count; i++)
            {
                var mb = _marrowBodies[i];
                if (mb == null || mb.Pointer == IntPtr.Zero) continue;
                if (mb._rigidbody == null || mb._rigidbody.Pointer == IntPtr.Zero) continue;
                
                var t = mb._rigidbody.inertiaTensor;
                if (mb._defaultRigidbodyInfo != null)
                {
                    mb._defaultRigidbodyInfo.inertiaTensor = t;
                }
                if (mb._cachedRigidbodyInfo != null)
                {
                    mb._cachedRigidbodyInfo.inertiaTensor = t;
                }
            }
        }

        /// <summary>
        /// One native read per part per physics step; the public position and velocity properties
        /// return these values for the rest of the step.
        /// </summary>
        [HideFromIl2Cpp]
        private void SnapshotBodyStates()
        {
            if (_hipsRb != null) { _cachedHipsPos = _hipsRb.position; _cachedHipsVel = _hipsRb.velocity; }
            if (_chestRb != null) { _cachedChestPos = _chestRb.position; _cachedChestVel = _chestRb.velocity; }
            if (_headRb != null) { _cachedHeadPos = _headRb.position; }
            if (_ballRb != null) { _cachedBallPos = _ballRb.position; }
        }

        /// <summary>
        /// Limb sensors call this to decide whether stay contacts matter. It is true only while
        /// that hand grabs or punches, the head headbutts, or that foot kicks; every other role
        /// returns false.
        /// </summary>
        [HideFromIl2Cpp]
        public bool NeedsStayCollisionCheck(BeastLimbRole role)
        {
            if (_control == null) return false;

            bool active;
            switch (role)
            {
                case BeastLimbRole.LeftHand:
                    active = _control.LeftGrab || _control.LeftArmAction == FemurArmAction.Punching;
                    break;
                case BeastLimbRole.RightHand:
                    active = _control.RightGrab || _control.RightArmAction == FemurArmAction.Punching;
                    break;
                case BeastLimbRole.Head:
                    active = _control.HeadAction == FemurHeadAction.Headbutting;
                    break;
                case BeastLimbRole.LeftFoot:
                    active = _control.LeftLegAction == FemurLegAction.Kicking;
                    break;
                case BeastLimbRole.RightFoot:
                    active = _control.RightLegAction == FemurLegAction.Kicking;
                    break;
                default:
                    active = false;
                    break;
            }
            return active;
        }

        /// <summary>
        /// Per-frame logic: despawn, periodic sync, status, speed recovery, targeting and visuals.
        /// Physics-driven AI runs in FixedUpdate.
        /// </summary>
        private void Update()
        {
            // The helpers are null until BindBeast runs, so an unbound component does nothing.
            if (_targeting == null || _control == null) return;

            float dt = Time.deltaTime;
            float now = Time.time;
            _cachedNow = now; // Cache frame time to eliminate cross-call overhead

            // Only a positive countdown counts; -1 and 0 mean no pending despawn.
            if (_despawnCountdown > 0f)
            {
                // Hold off despawning while the player still grips the body
                if (BeastGrips.CountPlayerHandsHolding(this, out _) > 0)
                {
                    // While any player hand holds the body, the countdown is held at 1.1 s or
                    // more, so after release the body stays at least 1.1 s before it vanishes.
                    _despawnCountdown = Mathf.Max(_despawnCountdown, 1.1f);
                }
                else
                {
                    // Example: DeadDespawnSeconds of 5 gives a dead beast 5 s, counted only while
                    // no player hand holds it.
                    _despawnCountdown -= dt;
                    if (_despawnCountdown <= 0f)
                    {
                        if (gameObject != null) Destroy(gameObject);
                        return;
                    }
                }
            }

            // Resyncs on a 0.35 s cadence rather than every frame; the next deadline counts from
            // now, so a long frame does not cause catch-up syncs.
            if (now >= _nextProfileSyncTime)
            {
                _nextProfileSyncTime = now + 0.35f;
                SyncProfileAndThresholds();
            }

            // Status runs before the force modifiers, so a beast that wakes this frame gets the
            // 0.15 speed and then the first recovery step in the same frame.
            UpdateStatusHandeler(dt);
            UpdateActorForceModifiers(dt);

            // A beast that is down does no target selection; its target state stays as it was
            // until it wakes.
            if (_actorState != FemurActorState.Dead && _actorState != FemurActorState.Unconscious)
            {
                _targeting.TickUpdate(dt, _control.FollowTimer);
            }

            // Runs even while the beast is down, because the KO stars and the closed-eye face must
            // keep updating.
            UpdateKOStarsAndFace(dt);
        }

        /// <summary>
        /// Physics-rate AI: grab stamina, handling detection, optional half-rate skipping, then
        /// control and movement. Dead or unconscious beasts do only the drag and CCD cleanup.
        /// </summary>
        private void FixedUpdate()
        {
            if (_control == null || _movement == null) return;
            _cachedNow = Time.time; // Refresh frame time cache in physics step

            // Clear thrown aerial drag if landed or dropped
            if (_thrownDragActive && _cachedNow >= _throwLaunchGraceUntil)
            {
                // The drag ends once the 0.35 s launch grace has passed and either the handled
                // window has expired or any limb sensor reports ground.
                if (_cachedNow >= _playerHandledUntil || AnyGroundPartTouching())
                {
                    SetThrownAirborneDrag(false);
                }
            }

            // A beast that is down skips all AI and leaves its body to the physics engine; only
            // the head position is kept fresh for the star placement.
            if (_actorState == FemurActorState.Dead || _actorState == FemurActorState.Unconscious)
            {
                if (_koStarsActive && _headRb != null) { _cachedHeadPos = _headRb.position; }
                // Forces both hands back to discrete collision so a knocked-out beast does not
                // keep paying for CCD.
                UpdateDynamicPunchCcd(forceOff: true);
                return;
            }

            SnapshotBodyStates(); // Performance critical: single read per physics tick
            float dt = Time.fixedDeltaTime;
            UpdateGrabStamina(dt);

            // Scan player controller grabs once per physics tick
            int heldHands = BeastGrips.CountPlayerHandsHolding(this, out bool holdingUpperOrTorso, out bool holdingLegOrFoot);
            // Each step a player hand holds the beast pushes the handled window to 1.65 s past
            // now, so being held counts as handled until 1.65 s after release.
            if (heldHands > 0)
            {
                _playerHandledUntil = _cachedNow + 1.65f;
            }

            AITickRateMode tickMode = ModPreferences.AITickRate.Value;
            // A held beast never skips. In SmartAdaptive mode only beasts beyond 8.5 m skip, since
            // 72.25 is 8.5 squared, while EcoHalfRate skips all unheld beasts.
            bool shouldSkip = heldHands == 0 && (tickMode == AITickRateMode.EcoHalfRate || 
                              (tickMode == AITickRateMode.SmartAdaptive && _distToPlayerSq > 72.25f));

            float frameScaled = 1.0f;
            if (shouldSkip)
            {
                // The counter advances only on skipping steps, so a beast that switches between
                // full and half rate keeps its own alternation.
                _fixedFrameCounter++;
                // Runs when the counter's low bit matches the parity. Example: with parity 1,
                // counts 1 and 3 run and counts 2 and 4 return, and parity-0 beasts take the other
                // steps, spreading the load.
                if ((_fixedFrameCounter & 1) != _tickParity) return;
                // The step that runs covers two physics steps, so dt is doubled and frameScaled
                // tells movement about the scaling.
                dt *= 2.0f;
                frameScaled = 2.0f;
            }

            // Control decides the actions first; CCD then follows the new punch state, and
            // movement applies forces for the actions just chosen.
            _control.ProcessFixedUpdate(dt, in _profile);
            UpdateDynamicPunchCcd(forceOff: false);
            _movement.ProcessFixedUpdate(dt, frameScaled, in _profile, heldHands, holdingUpperOrTorso, holdingLegOrFoot);
        }

        private int _fixedFrameCounter;
        private bool _leftCcdActive;
        private bool _rightCcdActive;

        /// <summary>
        /// Turns continuous collision detection on a hand only while it punches, so fast fists do
        /// not pass through thin targets. It changes the mode only when the wanted state differs
        /// from the last one set.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateDynamicPunchCcd(bool forceOff)
        {
            // CCD is expensive: only switch it on for active punches.
            if (ModPreferences.PhysicsQuality.Value >= PhysicsQualityPreset.HighEcoPC)
            {
                return;
            }

            bool wantsLeft = !forceOff && _control.LeftArmAction == FemurArmAction.Punching;
            // If the hand body is missing, the flag is left as it was and nothing is written.
            if (wantsLeft != _leftCcdActive && _leftHandRb != null)
            {
                _leftCcdActive = wantsLeft;
                _leftHandRb.collisionDetectionMode = wantsLeft ? CollisionDetectionMode.ContinuousDynamic : CollisionDetectionMode.Discrete;
            }

            bool wantsRight = !forceOff && _control.RightArmAction == FemurArmAction.Punching;
            if (wantsRight != _rightCcdActive && _rightHandRb != null)
            {
                _rightCcdActive = wantsRight;
                _rightHandRb.collisionDetectionMode = wantsRight ? CollisionDetectionMode.ContinuousDynamic : CollisionDetectionMode.Discrete;
            }
        }

        /// <summary>
        /// Down beasts get fixed values; jumping or falling sets 0.5 ground speed; otherwise both
        /// multipliers climb by 0.55 per second. Example: from the 0.15 wake value, ground speed
        /// reaches 1.0 after about 1.55 s.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateActorForceModifiers(float dt)
        {
            if (_actorState == FemurActorState.Dead || _actorState == FemurActorState.Unconscious)
            {
                _groundSpeed = 0.10f;
                _appliedForce = 1.00f;
                return;
            }

            if (_actorState == FemurActorState.Jump || _actorState == FemurActorState.Fall)
            {
                _groundSpeed = 0.50f;
            }
            else
            {
                // A rocked beast recovers only to 0.72, and a higher value is clamped down at once
                // when the beast becomes rocked.
                float maxSpd = IsRocked ? 0.72f : 1.00f;
                _groundSpeed = Mathf.Clamp(_groundSpeed + dt * 0.55f, 0.05f, maxSpd);
            }

            // Applied force recovers at the same 0.55 per second in every conscious state,
            // including jump and fall.
            _appliedForce = Mathf.Clamp(_appliedForce + dt * 0.55f, 0.05f, 1.00f);
        }

        /// <summary>
        /// Counts down invincibility, regenerates health and drains knockout damage while the beast
        /// is conscious, and counts down and ends the knockout when it is not.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateStatusHandeler(float dt)
        {
            if (_actorState == FemurActorState.Dead) return;

            if (_invincibleTimer > 0f) _invincibleTimer -= dt;

            // Knockout damage drains 1.35 times as fast as health regenerates: at regen 5, 6.75
            // per second, so 26 damage, the rocked level at threshold 40, is gone in about 3.9 s.
            if (_actorState != FemurActorState.Unconscious)
            {
                _health = Mathf.Min(_maxHealth, _health + _healthRegen * dt);
                _knockoutDamage = Mathf.Max(0f, _knockoutDamage - _healthRegen * 1.35f * dt);
            }
            else // Unconscious
            {
                _unconsciousTimer -= dt;
                // Waking restores full health, clears knockout damage, grants 2 s of
                // invincibility, slows the beast to 0.15 and hides the stars.
                if (_unconsciousTimer <= 0f)
                {
                    _unconsciousTimer = 0f;
                    _knockoutDamage = 0f;
                    _health = _maxHealth;
                    _invincibleTimer = 2.0f;
                    _groundSpeed = 0.15f;
                    _actorState = FemurActorState.Stand;
                    _koStarsActive = false;
                    if (_koStarsRoot != null) _koStarsRoot.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Dead is final; Unconscious can only move to Dead here, because waking is handled by
        /// UpdateStatusHandeler. Other states switch freely.
        /// </summary>
        [HideFromIl2Cpp]
        public void SetActorState(FemurActorState newState)
        {
            if (_actorState == FemurActorState.Dead) return;
            if (_actorState == FemurActorState.Unconscious && newState != FemurActorState.Dead) return;
            _actorState = newState;
        }

        /// <summary>
        /// Compares native pointers, so it matches the same physics body even when the caller holds
        /// a different managed wrapper of it.
        /// </summary>
        [HideFromIl2Cpp]
        public bool IsTorsoOrHeadBody(Rigidbody rb)
        {
            if (rb == null) return false;
            var ptr = rb.Pointer;
            return (_headRb != null && ptr == _headRb.Pointer) || 
                   (_chestRb != null && ptr == _chestRb.Pointer) || 
                   (_waistRb != null && ptr == _waistRb.Pointer) || 
                   (_hipsRb != null && ptr == _hipsRb.Pointer);
        }

        [HideFromIl2Cpp]
        public bool IsLegOrFootBody(Rigidbody rb)
        {
            if (rb == null) return false;
            var ptr = rb.Pointer;
            return (_leftThighRb != null && ptr == _leftThighRb.Pointer) ||
                   (_leftLegRb != null && ptr == _leftLegRb.Pointer) ||
                   (_leftFootRb != null && ptr == _leftFootRb.Pointer) ||
                   (_rightThighRb != null && ptr == _rightThighRb.Pointer) ||
                   (_rightLegRb != null && ptr == _rightLegRb.Pointer) ||
                   (_rightFootRb != null && ptr == _rightFootRb.Pointer);
        }

        /// <summary>
        /// Stamps the support time with the cached clock; a normal of length 0.1 or less is
        /// replaced by world up.
        /// </summary>
        [HideFromIl2Cpp]
        public void NotifySphereCastGroundSupport(Vector3 normal)
        {
            _lastSphereCastGroundTime = _cachedNow;
            _lastSphereCastNormal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
        }

        [HideFromIl2Cpp]
        public bool AnyGroundPartTouching()
        {
            for (int i = 0; i < _sensors.Count; i++) if (_sensors[i] != null && _sensors[i].PartOnGround) return true;
            return false;
        }

        /// <summary>
        /// A sphere-cast support report counts as lower support for 0.08 s; after that, only
        /// sensors flagged as lower support parts and touching ground count.
        /// </summary>
        [HideFromIl2Cpp]
        public bool AnyLowerSupportTouching()
        {
            if (_cachedNow - _lastSphereCastGroundTime <= 0.08f) return true;
            for (int i = 0; i < _sensors.Count; i++)
            {
                var s = _sensors[i];
                if (s != null && s.IsLowerSupportPart && s.PartOnGround) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the most upward-facing normal among lower-support sensors on the ground. If none
        /// faces up at all, it uses the sphere-cast normal reported within the last 0.12 s, and
        /// otherwise world up.
        /// </summary>
        [HideFromIl2Cpp]
        public Vector3 GetGroundNormal()
        {
            var normal = Vector3.zero;
            float bestY = -1f;
            for (int i = 0; i < _sensors.Count; i++)
            {
                var s = _sensors[i];
                if (s != null && s.IsLowerSupportPart && s.PartOnGround)
                {
                    float ny = s.LastGroundNormal.y;
                    if (ny > bestY) { bestY = ny; normal = s.LastGroundNormal; }
                }
            }
            // A best y of 0 or below means only walls or ceilings were found, and those are not
            // used as ground.
            if (bestY > 0f) return normal;
            if (_cachedNow - _lastSphereCastGroundTime <= 0.12f) return _lastSphereCastNormal;
            return Vector3.up;
        }

        [HideFromIl2Cpp]
        public bool IsGrabbingStaticWorldLedge()
        {
            return (HasLeftGrabJoint && _leftGrabIsWorldLedge) || (HasRightGrabJoint && _rightGrabIsWorldLedge);
        }

        /// <summary>
        /// Multiplying by each body's mass makes every impulse the same velocity change: the torso
        /// parts get 4.2 m/s up and the ball 3.2 m/s up, plus the same horizontal push. A vertical
        /// or zero forwardDir leaves only the upward part.
        /// </summary>
        [HideFromIl2Cpp]
        public void ExecuteJumpImpulse(Vector3 forwardDir)
        {
            var f = new Vector3(forwardDir.x, 0f, forwardDir.z);
            if (f.sqrMagnitude > 0.001f) f.Normalize();

            // The horizontal push is 1.9 m/s scaled by the clamped speed preference: 0.665 m/s at
            // 0.35 or below, and 3.135 m/s at 1.65 or above.
            float horiz = 1.90f * Mathf.Clamp(ModPreferences.MoveSpeedMult.Value, 0.35f, 1.65f);
            var force = Vector3.up * 4.2f + f * horiz;

            if (_chestRb != null) _chestRb.AddForce(force * _chestRb.mass, ForceMode.Impulse);
            if (_waistRb != null) _waistRb.AddForce(force * _waistRb.mass, ForceMode.Impulse);
            if (_hipsRb != null) _hipsRb.AddForce(force * _hipsRb.mass, ForceMode.Impulse);
            if (_ballRb != null) _ballRb.AddForce((Vector3.up * 3.2f + f * horiz) * _ballRb.mass, ForceMode.Impulse);

            PlayClip(GangBeastsAssets.GetRandomSwingClip(), 0.55f, UnityEngine.Random.Range(0.95f, 1.15f));
        }

        [HideFromIl2Cpp]
        public void OnSwingStarted(FemurSide side)
        {
            PlayClip(GangBeastsAssets.GetRandomSwingClip(), 0.65f, UnityEngine.Random.Range(0.90f, 1.18f));
            if (UnityEngine.Random.value < 0.32f) PlayVoice(GangBeastsAssets.GetRandomAttackVoice(), 0.85f);
        }

        [HideFromIl2Cpp]
        public void PlayAttackVoiceAndSwing(bool heavy)
        {
            PlayClip(GangBeastsAssets.GetRandomSwingClip(), heavy ? 0.85f : 0.65f, UnityEngine.Random.Range(0.85f, 1.10f));
            PlayVoice(GangBeastsAssets.GetRandomAttackVoice(), 0.95f);
        }

        [HideFromIl2Cpp]
        public void TriggerVictoryCheer()
        {
            _happyExprTimer = 1.4f;
            _control?.TriggerCheer(1.15f);
            PlayVoice(GangBeastsAssets.GetRandomLaughVoice(), 1.0f, force: true);
        }

        /// <summary>
        /// Footstep sounds are dropped beyond 13 m when distance LOD is on (169 is 13 squared) and
        /// are limited to one every 0.16 s.
        /// </summary>
        [HideFromIl2Cpp]
        public void PlayFootstepSubtle()
        {
            if (ModPreferences.DynamicDistanceLOD.Value && _distToPlayerSq > 169f) return;
            if (_cachedNow - _lastFootstepAudioTime < 0.16f) return;
            _lastFootstepAudioTime = _cachedNow;
            PlayClip(GangBeastsAssets.GetRandomPunchClip(false), 0.16f, UnityEngine.Random.Range(0.75f, 0.95f));
        }

        /// <summary>
        /// Reads Time.time directly because a grab can arrive outside this beast's Update. It marks
        /// the beast handled for 1.8 s, cancels any throw drag, provokes targeting toward the
        /// player and shows a shock face.
        /// </summary>
        [HideFromIl2Cpp]
        public void OnGrabbedByPlayerVRHand(Rigidbody grabbedLimb)
        {
            _playerHandledUntil = Time.time + 1.8f;
            SetThrownAirborneDrag(false);
            _targeting?.NotifyProvokedByPlayer(6.0f);
            _shockExprTimer = 0.8f;
            if (UnityEngine.Random.value < 0.45f) PlayVoice(GangBeastsAssets.GetRandomHurtVoice(), 0.85f);
        }

        /// <summary>
        /// Switches the light 0.25 drag used while thrown on every part. Turning it off writes
        /// fixed values, 0.80 for the ball and 1.60 for other parts, rather than restoring earlier
        /// ones. Repeating the current state does nothing.
        /// </summary>
        [HideFromIl2Cpp]
        private void SetThrownAirborneDrag(bool active)
        {
            if (_thrownDragActive == active) return;
            _thrownDragActive = active;

            for (int i = 0; i < _allRigidbodies.Count; i++)
            {
                var rb = _allRigidbodies[i];
                if (rb == null || rb.Pointer == IntPtr.Zero) continue;
                bool isBall = (_ballRb != null && rb.Pointer == _ballRb.Pointer);
                rb.drag = active ? 0.25f : (isBall ? 0.80f : 1.60f);
            }
        }

        /// <summary>
        /// Entry point for every limb sensor contact. It tries grabs first, then scores the contact
        /// as an outgoing strike, then as an incoming impact; one contact can count as both.
        /// </summary>
        [HideFromIl2Cpp]
        public void HandleLimbCollision(GangBeastLimbSensor sensor, Collision collision, bool isEnter)
        {
            if (_actorState == FemurActorState.Dead) return;

            var otherTrans = collision.transform;
            // Contacts with this beast's own parts are ignored, so its limbs touching each other
            // never grab or deal damage.
            if (otherTrans == null || otherTrans.IsChildOf(_rootTransform)) return;

            var otherRb = collision.rigidbody;

            // 1. Grabbing detection
            if (_actorState != FemurActorState.Unconscious && ModPreferences.AllowBeastGrabbing.Value)
            {
                // A grab attaches only while control asks that hand to grab and it has no joint
                // yet, so each hand holds at most one body.
                if (sensor.Role == BeastLimbRole.LeftHand && _control.LeftGrab && !HasLeftGrabJoint)
                {
                    TryAttachHandGrab(FemurSide.Left, _leftHandRb, otherTrans, otherRb, collision);
                }
                else if (sensor.Role == BeastLimbRole.RightHand && _control.RightGrab && !HasRightGrabJoint)
                {
                    TryAttachHandGrab(FemurSide.Right, _rightHandRb, otherTrans, otherRb, collision);
                }
            }

            // Without a contact point there is no normal or position, so the strike and impact
            // logic needs at least one.
            if (collision.contactCount <= 0) return;
            var contact = collision.GetContact(0);
            var relativeVel = collision.relativeVelocity;
            float relSpeed = relativeVel.magnitude;

            // 2. Offensive strike logic
            bool isPunching = (sensor.Role == BeastLimbRole.LeftHand && _control.LeftArmAction == FemurArmAction.Punching) ||
                              (sensor.Role == BeastLimbRole.RightHand && _control.RightArmAction == FemurArmAction.Punching);
            bool isHeadbutting = (sensor.Role == BeastLimbRole.Head && _control.HeadAction == FemurHeadAction.Headbutting);
            bool isKicking = (sensor.Role == BeastLimbRole.LeftFoot && _control.LeftLegAction == FemurLegAction.Kicking) ||
                             (sensor.Role == BeastLimbRole.RightFoot && _control.RightLegAction == FemurLegAction.Kicking);

            if (_actorState != FemurActorState.Unconscious && (isPunching || isHeadbutting || isKicking))
            {
                float myVel = sensor.Rb != null ? sensor.Rb.velocity.magnitude : 0f;
                // Uses the larger of contact speed and the limb's own speed, so a fist moving into
                // a body moving the same way still counts.
                float hitSpeed = Mathf.Max(relSpeed, myVel);

                // Fire damage only on active strike contacts
                if (isEnter || hitSpeed >= 2.2f)
                {
                    ProcessOffensiveStrikeHit(sensor, otherTrans, otherRb, contact, hitSpeed, isHeadbutting, isKicking);
                }
            }

            // 3. Defensive / incoming collision logic
            if (isEnter && relSpeed >= (_actorState == FemurActorState.Unconscious ? 5.5f : 3.0f))
            {
                // Incoming hits count only on the first contact, at 3.0 m/s relative speed when
                // conscious and 5.5 m/s when unconscious, so a limp body settling on the floor
                // takes no damage.
                ProcessIncomingImpact(sensor, otherTrans, otherRb, contact, relativeVel, relSpeed);
            }
        }

        /// <summary>
        /// Builds a blunt Marrow attack for game objects that take damage through ImpactProperties,
        /// with the normal facing back toward the attacker.
        /// </summary>
        [HideFromIl2Cpp]
        private void SendBluntMarrowAttack(ImpactProperties targetImpact, Collider proxyCol, Vector3 point, Vector3 dir, float damage)
        {
            try
            {
                var atk = new Il2CppSLZ.Marrow.Combat.Attack
                {
                    damage = damage,
                    normal = -dir,
                    origin = point,
                    direction = dir,
                    backFacing = false,
                    OrderInPool = 0,
                    collider = proxyCol,
                    attackType = Il2CppSLZ.Marrow.Data.AttackType.Blunt
                };
                // Any exception thrown while building or delivering the attack is swallowed, so a
                // failing target cannot break this beast's collision handling.
                targetImpact.ReceiveAttack(atk);
            }
            catch { }
        }

        /// <summary>
        /// Scores a hit taken by this beast from a player strike, another beast or world geometry,
        /// applies pushes, and sends the result to AddFemurDamage with player haptics.
        /// </summary>
        [HideFromIl2Cpp]
        private void ProcessIncomingImpact(GangBeastLimbSensor sensor, Transform otherTrans, Rigidbody otherRb, ContactPoint contact, Vector3 relVel, float relSpeed)
        {
            float now = _cachedNow;
            // A 0.22 s cooldown shared with ReceiveMarrowAttack and with the other-beast branch
            // below, so one collision burst lands as a single hit.
            if (now - _lastSelfImpactDamageTime < 0.22f) return;

            GangBeastBrain otherBeast = null;
            bool isBeast = otherRb != null && TryGetBeastByRigidbody(otherRb, out otherBeast);

            if (isBeast)
            {
                // Two beasts bumping only hurt each other when at least one of them is held or
                // thrown by the player and they meet at 4 m/s or more; brawling beasts trade
                // damage through strikes instead.
                if (otherBeast == null || otherBeast == this) return;
                if (!this.IsPlayerHandledOrThrown && !otherBeast.IsPlayerHandledOrThrown) return;
                if (relSpeed < 4.0f) return;
            }

            Rigidbody playerLimbRb = null;
            // The player check is skipped for beast bodies, and playerLimbRb is filled only when a
            // player part is found.
            bool hitPlayer = !isBeast && RagdollPlayerBridge.IsTransformPartOfPlayer(otherTrans, out playerLimbRb, out _);
            int hapticHandIdx = -1;
            bool playerStrikeToUs = hitPlayer && RagdollPlayerBridge.IsPlayerPunchLimb(otherTrans, playerLimbRb, out hapticHandIdx);

            bool isHeldByPlayerOurSide = BeastGrips.CountPlayerHandsHolding(this, out _) > 0;
            bool isHandledOrThrown = isHeldByPlayerOurSide || this.IsPlayerHandledOrThrown || (isBeast && otherBeast.IsPlayerHandledOrThrown);

            // A player body part that is not a striking limb, such as the player leaning on the
            // beast, deals no damage.
            if (hitPlayer && !playerStrikeToUs) return;

            if (!playerStrikeToUs && !isBeast)
            {
                // Against static or kinematic geometry, the ball and feet never take damage, which
                // keeps walking and landing harmless, and other parts need 5.4 m/s when handled or
                // thrown or 8.5 m/s otherwise.
                if (otherRb == null || otherRb.isKinematic)
                {
                    if (sensor.Role == BeastLimbRole.LocomotionBall || sensor.Role == BeastLimbRole.LeftFoot || sensor.Role == BeastLimbRole.RightFoot) return;
                    if (relSpeed < (isHandledOrThrown ? 5.4f : 8.5f)) return;
                }
            }

            // Only speed along the contact normal counts, so a glancing scrape below 2.4 m/s
            // head-on does nothing.
            float normalSpeed = Mathf.Abs(Vector3.Dot(relVel, contact.normal));
            if (normalSpeed < 2.4f) return;

            // Head hits count 1.30, body hits 1.00, limb hits 0.55 and any other part 0.30.
            float bodyMod = sensor.PartType == FemurPartType.Head ? 1.30f : sensor.PartType == FemurPartType.Body ? 1.00f : sensor.PartType == FemurPartType.Limb ? 0.55f : 0.30f;
            float damage;
            bool killShot;

            if (playerStrikeToUs)
            {
                float swingMod = isHeldByPlayerOurSide ? 1.25f : 1.0f;

                // Example: a 6 m/s player punch gives 15.3; on the head that becomes 19.89, and
                // 24.86 if the player also holds the beast.
                damage = Mathf.Clamp(normalSpeed * 2.55f, 8f, 22.5f) * bodyMod * swingMod;
                killShot = ModPreferences.PunchesToKnockOut.Value <= 1;

                var pushNormal = -contact.normal;
                if (playerLimbRb != null)
                {
                    var vel = playerLimbRb.velocity;
                    if (vel.sqrMagnitude > 1.0f) pushNormal = (pushNormal + vel.normalized).normalized;
                }
                // Example: a normal speed of 6 gives a 4.5 m/s push, plus 0.8 m/s up, on the
                // struck part, capped at 15 m/s.
                float pushSpeed = Mathf.Clamp(normalSpeed * 0.75f * swingMod, 2.2f, 8.0f);
                ApplyClampedImpulse(sensor.Rb, pushNormal * pushSpeed + Vector3.up * 0.8f, 15.0f);

                // The chest also gets 45% of the push so the whole torso reacts, not just the
                // struck limb.
                if (_chestRb != null && sensor.Rb != _chestRb) ApplyClampedImpulse(_chestRb, pushNormal * (pushSpeed * 0.45f), 14.0f);
            }
            else if (isBeast)
            {
                // The body modifier is floored at 0.75 here. Example: two beasts meeting at 5 m/s
                // on a limb give 15.5 × 0.75 ≈ 11.6 damage.
                damage = Mathf.Clamp(relSpeed * 3.10f, 9f, 34f) * Mathf.Max(0.75f, bodyMod);
                killShot = relSpeed >= 10.5f || ModPreferences.PunchesToKnockOut.Value <= 1;

                var pushDir = contact.normal * Mathf.Clamp(relSpeed * 0.45f, 1.8f, 6.5f) + Vector3.up * 1.10f;
                ApplyClampedImpulse(sensor.Rb, pushDir, 14.0f);
                if (otherRb != null) ApplyClampedImpulse(otherRb, -pushDir + Vector3.up * 1.10f, 14.0f);

                // The other beast takes 95% of the damage only if its own 0.22 s cooldown has
                // passed, and its time is stamped so its own handler of this contact does not
                // count it again.
                if (now - otherBeast._lastSelfImpactDamageTime >= 0.22f)
                {
                    otherBeast._lastSelfImpactDamageTime = now;
                    otherBeast.AddFemurDamage(damage * 0.95f, null, true, false, killShot);
                }
            }
            else
            {
                // A kinematic or bodyless obstacle counts as 18 mass, which also makes killShot
                // true. Example: a 5 mass prop at 6 m/s gives 4.8, raised to 5 for the body but
                // only 2.75 on a limb.
                float otherMass = (otherRb != null && !otherRb.isKinematic) ? Mathf.Clamp(otherRb.mass, 1.5f, 32.0f) : 18f;
                damage = Mathf.Clamp(otherMass * normalSpeed * 0.16f, 5f, 48f) * bodyMod;
                killShot = normalSpeed >= 11.0f || otherMass >= 18f;
            }

            // Hits below 5 after every modifier are dropped completely and do not start the
            // cooldown.
            if (damage >= 5f)
            {
                _lastSelfImpactDamageTime = now;
                bool prevUnc = _actorState == FemurActorState.Unconscious;

                // Volume follows damage: 11 damage plays at 0.5, and 22 or more at full volume.
                PlayClip(GangBeastsAssets.GetRandomPunchClip(damage >= 16f || isBeast), Mathf.Clamp(damage / 22f, 0.35f, 1.0f), UnityEngine.Random.Range(0.90f, 1.15f));
                AddFemurDamage(damage, null, playerStrikeToUs || isHandledOrThrown, false, killShot);

                // True when this hit turned a conscious beast unconscious or dead, which asks for
                // the stronger haptic.
                bool isLastStand = !prevUnc && (_actorState == FemurActorState.Unconscious || _actorState == FemurActorState.Dead);

                if (playerStrikeToUs)
                {
                    RagdollPlayerBridge.TriggerPunchLandedHaptics(hapticHandIdx, Mathf.Clamp01(damage / 24f), isLastStand);
                }
                else if (isHeldByPlayerOurSide || (isBeast && BeastGrips.CountPlayerHandsHolding(otherBeast, out _) > 0))
                {
                    // When the player holds either beast in the collision, the hand with the
                    // primary hold gets the haptic, scaled over 28 damage instead of 24.
                    int side = isHeldByPlayerOurSide ? BeastGrips.GetPrimaryHoldingHandSide(this) : BeastGrips.GetPrimaryHoldingHandSide(otherBeast);
                    RagdollPlayerBridge.TriggerPunchLandedHaptics(side, Mathf.Clamp01(damage / 28f), isLastStand);
                }
            }
        }

        /// <summary>
        /// Handles attacks the game itself delivers, such as player weapons. Attack types that
        /// match the bit mask count as big hits, which skip the cooldown, take more damage, can
        /// drain health and may knock out in one hit.
        /// </summary>
        [HideFromIl2Cpp]
        public void ReceiveMarrowAttack(Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            if (_actorState == FemurActorState.Dead) return;

            // Checks the attack type against a fixed bit mask; any matching bit makes the hit big.
            bool bigHit = ((int)attack.attackType & 57) != 0;
            float now = _cachedNow;
            
            // Only small hits respect the 0.22 s cooldown, but every hit that gets past this point
            // restarts it.
            if (!bigHit && now - _lastSelfImpactDamageTime < 0.22f) return;
            _lastSelfImpactDamageTime = now;

            // Example: a 10 damage attack gives 9.5 when small, kept within 9..28, and 14.5 when
            // big, kept within 14..95.
            float remoteDamage = bigHit ? Mathf.Clamp(attack.damage * 1.45f, 14f, 95f) : Mathf.Clamp(attack.damage * 0.95f, 9f, 28f);
            // Without a usable direction the beast is pushed straight backward from its facing.
            var pushDir = attack.direction.sqrMagnitude > 0.001f ? attack.direction.normalized : -ForwardFlat;

            // Push speed is 24% of the damage, kept within 2.5..11 m/s; the 9.5 example pushes at
            // 2.5 m/s plus 1.6 m/s up.
            ApplyClampedImpulse(_chestRb, pushDir * Mathf.Clamp(remoteDamage * 0.24f, 2.5f, 11f) + Vector3.up * 1.6f, 16.0f);
            PlayClip(GangBeastsAssets.GetRandomPunchClip(remoteDamage >= 18f), 0.9f, UnityEngine.Random.Range(0.90f, 1.15f));
            // Health drains only on big hits when beasts are mortal or the beast is a wave enemy
            // in an active wave. The hit may skip the per-hit cap when it is big, when the raw
            // damage is 35 or more, or when one punch knocks out.
            AddFemurDamage(remoteDamage, null, true, bigHit && (ModPreferences.MortalBeasts.Value || (_isWaveEnemy && WavesMinigame.IsActive)), bigHit || attack.damage >= 35f || ModPreferences.PunchesToKnockOut.Value <= 1);
        }

        /// <summary>
        /// The single sink for damage. It provokes targeting toward the attacker, scales the damage
        /// by the profile, caps it per hit by the punches-to-knockout preference, drains health
        /// when mortal, and builds knockout damage toward EnterUnconscious.
        /// </summary>
        [HideFromIl2Cpp]
        public void AddFemurDamage(float amount, GangBeastBrain attackerBeast, bool fromPlayer, bool forceHealthDrain = false, bool allowInstantOneShot = false)
        {
            // Dead beasts and hits of 0.1 or less are ignored completely, with no provocation and
            // no face change.
            if (_actorState == FemurActorState.Dead || amount <= 0.1f) return;

            if (fromPlayer) _targeting?.NotifyProvokedByPlayer(7.5f);
            else if (attackerBeast != null) _targeting?.NotifyProvokedByBeast(attackerBeast, 7.5f);

            float applied = amount * _profile.ReceivedDamageModifier;
            // An unconscious beast takes a quarter of the damage; it can still lose health but
            // builds no knockout damage.
            if (_actorState == FemurActorState.Unconscious) applied *= 0.25f;

            int punches = Mathf.Clamp(ModPreferences.PunchesToKnockOut.Value, 1, 15);
            if (!allowInstantOneShot && punches >= 2)
            {
                // The per-hit cap turns PunchesToKnockOut into a punch count. Example: threshold
                // 40 with 3 punches caps each hit at 40 / 2.65 ≈ 15.1, so two hits reach 30.2 and
                // the third passes 40; with 2 punches the cap is about 24.2.
                float cap = _knockoutThreshold / Mathf.Max(1.65f, punches - 0.35f);
                applied = Mathf.Min(applied, cap);
            }

            _shockExprTimer = 0.75f;
            // Every hit slows the beast to at most 0.58 ground speed, which then recovers at the
            // normal rate.
            _groundSpeed = Mathf.Min(_groundSpeed, 0.58f);

            if (applied >= 6f && UnityEngine.Random.value < 0.55f) PlayVoice(GangBeastsAssets.GetRandomHurtVoice(), 0.85f);

            // Health drains at 40% of the applied damage, or 125% when the drain is forced.
            // Example: 20 applied takes 8 health from a mortal beast. Death returns before any
            // knockout check.
            if (ModPreferences.MortalBeasts.Value || forceHealthDrain)
            {
                _health -= applied * (forceHealthDrain ? 1.25f : 0.40f);
                if (_health <= 0f) { KillBeast(); return; }
            }

            // Invincibility blocks only knockout buildup; health drain above still applies during
            // it.
            if (_actorState != FemurActorState.Unconscious && _invincibleTimer <= 0f)
            {
                _knockoutDamage += applied;
                if (_knockoutDamage >= _knockoutThreshold)
                {
                    // The length comes from the growing minimum, never below 2.2 s, and the
                    // minimum then advances for the next knockout.
                    float unTime = Mathf.Clamp(_minUnconsciousTime, 2.2f, _maxUnconsciousTime);
                    _minUnconsciousTime = Mathf.Min(_maxUnconsciousTime, _minUnconsciousTime + 1.5f);
                    EnterUnconscious(unTime);
                    if (attackerBeast != null && !attackerBeast.IsDead && !attackerBeast.IsUnconscious) attackerBeast.TriggerVictoryCheer();
                }
            }
        }

        /// <summary>
        /// Drops both grabs, resets control, starts the timer, and pops the stars out from small.
        /// In an active wave with knockouts counting as kills, it instead marks the beast defeated
        /// and schedules its despawn.
        /// </summary>
        [HideFromIl2Cpp]
        public void EnterUnconscious(float durationSeconds)
        {
            if (_actorState == FemurActorState.Dead) return;

            // Grabs are released first so the limp body does not stay jointed to whatever it held.
            ReleaseHandGrabs(Vector3.zero);
            _control?.ResetVariables();
            _actorState = FemurActorState.Unconscious;
            _unconsciousTimer = durationSeconds;
            _knockoutDamage = 0f;
            _groundSpeed = 0.10f;

            _koStarsActive = true;
            _koStarPopTimer = 0f;
            if (_koStarsRoot != null)
            {
                // Stars start at 0.15 scale, and UpdateKOStarsAndFace pops them to full size over
                // 0.24 s.
                _koStarsRoot.localScale = Vector3.one * 0.15f;
                _koStarsRoot.gameObject.SetActive(true);
            }

            // A timer of 999 keeps a defeated wave beast down until it despawns, and the despawn
            // time is kept within 1.4..8 s, or 2 s when the preference is near zero.
            if (_isWaveEnemy && WavesMinigame.IsActive && ModPreferences.WavesKOCountsAsKill.Value)
            {
                _isDefeatedInWaves = true;
                _unconsciousTimer = 999f;
                float despCfg = ModPreferences.DeadDespawnSeconds.Value;
                _despawnCountdown = despCfg > 0.1f ? Mathf.Clamp(despCfg, 1.4f, 8.0f) : 2.0f;
            }
            PlayClip(GangBeastsAssets.GetRandomKOClip(), 0.95f, UnityEngine.Random.Range(0.95f, 1.08f));
        }

        /// <summary>
        /// Death is final: it drops grabs, stops movement, hides the stars and marks the beast
        /// defeated.
        /// </summary>
        [HideFromIl2Cpp]
        public void KillBeast()
        {
            if (_actorState == FemurActorState.Dead) return;

            ReleaseHandGrabs(Vector3.zero);
            _control?.ResetVariables();
            _actorState = FemurActorState.Dead;
            _isDefeatedInWaves = true;
            _groundSpeed = 0f;
            _koStarsActive = false;
            if (_koStarsRoot != null) _koStarsRoot.gameObject.SetActive(false);

            float despCfg = ModPreferences.DeadDespawnSeconds.Value;
            // A setting of 0.1 or less leaves the countdown alone, so the corpse stays until
            // something else destroys it; otherwise it despawns after 1.2..15 s.
            if (despCfg > 0.1f) _despawnCountdown = Mathf.Clamp(despCfg, 1.2f, 15.0f);

            PlayClip(GangBeastsAssets.GetRandomKOClip(), 1.0f, 0.82f);
            PlayVoice(GangBeastsAssets.GetRandomHurtVoice(), 1.0f, force: true);
        }

        /// <summary>
        /// Joints the hand to a dynamic, non-player body it touched, records which hand holds what,
        /// restarts the shared stamina timer, and laughs once if the target is itself grabbing
        /// something.
        /// </summary>
        [HideFromIl2Cpp]
        private void TryAttachHandGrab(FemurSide side, Rigidbody handRb, Transform targetTrans, Rigidbody targetRb, Collision collision)
        {
            // Kinematic and static bodies cannot be grabbed here, and player bodies are refused
            // below.
            if (handRb == null || targetRb == null || targetRb.isKinematic) return;
            if (RagdollPlayerBridge.IsTransformPartOfPlayer(targetTrans, out _, out _)) return;

            // The joint lives on the hand's own GameObject. Linear motion is locked and rotation
            // is free, so the hand stays pinned where it touched while either body can swivel.
            var cj = handRb.gameObject.AddComponent<ConfigurableJoint>();
            cj.connectedBody = targetRb;
            cj.autoConfigureConnectedAnchor = true;
            cj.xMotion = ConfigurableJointMotion.Locked;
            cj.yMotion = ConfigurableJointMotion.Locked;
            cj.zMotion = ConfigurableJointMotion.Locked;
            cj.angularXMotion = ConfigurableJointMotion.Free;
            cj.angularYMotion = ConfigurableJointMotion.Free;
            cj.angularZMotion = ConfigurableJointMotion.Free;
            // Past 7500 force or torque the engine breaks the joint, and HasLeftGrabJoint or
            // HasRightGrabJoint then reads false.
            cj.breakForce = 7500f;
            cj.breakTorque = 7500f;
            // Collision between the hand and the held body is off, so the joint does not fight
            // contact forces.
            cj.enableCollision = false;

            if (side == FemurSide.Left)
            {
                _leftGrabJoint = cj;
                _leftGrabTargetRb = targetRb;
                _leftGrabIsWorldLedge = false;
            }
            else
            {
                _rightGrabJoint = cj;
                _rightGrabTargetRb = targetRb;
                _rightGrabIsWorldLedge = false;
            }

            // Both hands share one 5.5 s hold, and each new attach restarts it.
            _grabHoldStaminaTimer = 5.5f;

            // The laugh plays at most once until both hands are free again, which
            // UpdateGrabStamina detects and resets.
            if (!_laughedThisGrab && TryGetBeastByRigidbody(targetRb, out var grabbedBeast))
            {
                if (grabbedBeast.HasLeftGrabJoint || grabbedBeast.HasRightGrabJoint)
                {
                    _laughedThisGrab = true;
                    PlayVoice(GangBeastsAssets.GetRandomLaughVoice(), 0.95f, force: true);
                }
            }
        }

        /// <summary>
        /// Returns the left hand's beast first, so a beast held in both hands is found through the
        /// left hand.
        /// </summary>
        [HideFromIl2Cpp]
        public GangBeastBrain GetGrabbedBeast()
        {
            if (_leftGrabTargetRb != null && TryGetBeastByRigidbody(_leftGrabTargetRb, out var lhs)) return lhs;
            if (_rightGrabTargetRb != null && TryGetBeastByRigidbody(_rightGrabTargetRb, out var rhs)) return rhs;
            return null;
        }

        /// <summary>
        /// Clears targets whose joints broke, resets the laugh flag once both hands are free, and
        /// while anything is held counts down the shared stamina before tossing it away.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateGrabStamina(float fdt)
        {
            // A broken joint reads as missing, so its stale target body is dropped here before any
            // toss could reach it.
            if (!HasLeftGrabJoint) _leftGrabTargetRb = null;
            if (!HasRightGrabJoint) _rightGrabTargetRb = null;

            if (!HasLeftGrabJoint && !HasRightGrabJoint)
            {
                _laughedThisGrab = false;
                return;
            }

            _grabHoldStaminaTimer -= fdt;
            // When stamina runs out the held bodies are tossed along the control direction lifted
            // by 0.4, renormalised, then flung through ReleaseHandGrabs.
            if (_grabHoldStaminaTimer <= 0f) ReleaseHandGrabs((_control.Direction + Vector3.up * 0.4f).normalized);
        }

        private ConfigurableJoint _leftGrabJoint;
        private Rigidbody _leftGrabTargetRb;
        private bool _leftGrabIsWorldLedge;
        private ConfigurableJoint _rightGrabJoint;
        private Rigidbody _rightGrabTargetRb;
        private bool _rightGrabIsWorldLedge;
        /// <summary>
        /// Counted only in UpdateGrabStamina, which runs only while the beast is conscious.
        /// </summary>
        private float _grabHoldStaminaTimer;
        private bool _laughedThisGrab;

        /// <summary>
        /// A hand holds while its joint lives; the engine destroys a joint past its 7500 break
        /// force, and a destroyed joint reads as null here.
        /// </summary>
        [HideFromIl2Cpp] public bool HasLeftGrabJoint => _leftGrabJoint != null && _leftGrabJoint.Pointer != IntPtr.Zero;
        [HideFromIl2Cpp] public bool HasRightGrabJoint => _rightGrabJoint != null && _rightGrabJoint.Pointer != IntPtr.Zero;

        /// <summary>
        /// Destroys both joints, optionally flings the held bodies, and clears all grab fields.
        /// </summary>
        [HideFromIl2Cpp]
        public void ReleaseHandGrabs(Vector3 toss)
        {
            // Unity destroys components at the end of the frame; nulling the fields below is what
            // makes the Has checks false at once.
            if (_leftGrabJoint != null) Destroy(_leftGrabJoint);
            if (_rightGrabJoint != null) Destroy(_rightGrabJoint);

            // A non-zero toss flings each held body 7 m/s along it, capped at 12, so a body held
            // in both hands gets 14 cut to 12. Example: the carry toss (0, 0.41, 0.91) gives
            // (0, 2.9, 6.4) m/s.
            if (toss != Vector3.zero)
            {
                ApplyClampedImpulse(_leftGrabTargetRb, toss * 7f, 12f);
                ApplyClampedImpulse(_rightGrabTargetRb, toss * 7f, 12f);
            }

            // Runs after the toss because the toss needs the target bodies these lines clear.
            _leftGrabJoint = null;
            _rightGrabJoint = null;
            _leftGrabTargetRb = null;
            _rightGrabTargetRb = null;
        }

        /// <summary>
        /// The last player hand let go of this beast. A release at 2.5 m/s or more is a throw:
        /// the light airborne drag goes on, the 0.35 s launch grace keeps a foot still on the
        /// ground at release from ending it, and the beast stays handled for 3 s of flight
        /// (against the 1.65 s after a plain drop).
        /// </summary>
        [HideFromIl2Cpp]
        public void OnReleasedByPlayerVRHand(Vector3 handVelocity)
        {
            // Compares squared speeds, 6.25 against 2.5 squared, so slower releases count as plain
            // drops and keep only the 1.65 s handled window.
            if (handVelocity.sqrMagnitude < 2.5f * 2.5f) return;
            float now = Time.time;
            _throwLaunchGraceUntil = now + 0.35f;
            _playerHandledUntil = Mathf.Max(_playerHandledUntil, now + 3.0f);
            SetThrownAirborneDrag(true);
        }

        /// <summary>
        /// A punch, headbutt or kick of this beast landed. Damage is hitSpeed × 2.2 (6..30) ×
        /// PunchDamageModifier, × 1.35 for a headbutt and × 1.2 for a kick; example: a normal
        /// beast's 6 m/s punch at NormalWaves deals 13.2 and a headbutt 17.8. Each kind of victim
        /// (player, other targets) counts at most one hit per 0.3 s, so a fist held against it
        /// through stay contacts does not hit every frame.
        /// </summary>
        [HideFromIl2Cpp]
        private void ProcessOffensiveStrikeHit(GangBeastLimbSensor sensor, Transform otherTrans, Rigidbody otherRb, ContactPoint contact, float hitSpeed, bool isHeadbutting, bool isKicking)
        {
            float now = _cachedNow;
            float kindMod = isHeadbutting ? 1.35f : (isKicking ? 1.2f : 1.0f);
            float damage = Mathf.Clamp(hitSpeed * 2.2f, 6f, 30f) * _profile.PunchDamageModifier * kindMod;
            // The push runs into what was hit (the contact normal points back at this beast):
            // hitSpeed × 0.5 × PunchForceModifier, 1..12 m/s. Example: 6 m/s gives 3 m/s for a
            // normal beast and the 12 m/s cap for a BigBrute (6.5).
            Vector3 dir = contact.normal.sqrMagnitude > 0.01f ? -contact.normal.normalized : ForwardFlat;
            float pushSpeed = Mathf.Clamp(hitSpeed * 0.5f * _profile.PunchForceModifier, 1f, 12f);

            if (RagdollPlayerBridge.IsTransformPartOfPlayer(otherTrans, out _, out RigManager playerRig))
            {
                // Gang 1 fights on the player's side.
                if (_gangId == 1 || now - _lastPlayerStrikeHitTime < 0.3f) return;
                // Player hits have their own 0.3 s cooldown, separate from the one shared by
                // beasts and other targets.
                _lastPlayerStrikeHitTime = now;
                RagdollPlayerBridge.OnBeastStrikeHitPlayer(playerRig, dir, damage, pushSpeed);
            }
            else if (otherRb != null && TryGetBeastByRigidbody(otherRb, out GangBeastBrain otherBeast))
            {
                // Only a rival is hurt: another gang, a negative (gangless) gang, or a same-gang
                // beast this one targets, which it does only once provoked.
                if (otherBeast == null || otherBeast == this) return;
                bool rival = _gangId < 0 || otherBeast.GangId < 0 || _gangId != otherBeast.GangId ||
                             (_targeting != null && _targeting.TargetBeast == otherBeast);
                // Allied beasts that are not the current target take nothing, and a hit inside the
                // 0.3 s cooldown does nothing.
                if (!rival || now - _lastBeastStrikeHitTime < 0.3f) return;
                _lastBeastStrikeHitTime = now;
                // Passing this beast as attacker lets the victim retaliate against it and makes
                // this beast cheer if the hit knocks the victim out.
                otherBeast.AddFemurDamage(damage, this, false);
                ApplyClampedImpulse(otherRb, dir * pushSpeed + Vector3.up * 0.8f, 14f);
            }
            else
            {
                // A game NPC or breakable takes a blunt attack through its ImpactProperties; a
                // loose prop is pushed. Static scenery without either counts as no hit.
                var impact = otherTrans.GetComponentInParent<ImpactProperties>();
                bool looseProp = otherRb != null && !otherRb.isKinematic;
                // Beasts and other targets share one cooldown, so a hit on a prop also blocks a
                // beast hit for 0.3 s.
                if ((impact == null && !looseProp) || now - _lastBeastStrikeHitTime < 0.3f) return;
                _lastBeastStrikeHitTime = now;
                if (impact != null) SendBluntMarrowAttack(impact, sensor.SolidCollider, contact.point, dir, damage);
                if (looseProp) ApplyClampedImpulse(otherRb, dir * pushSpeed, 12f);
            }

            // The swing sound plays only for a hit that counted; every rejected case returns
            // before reaching it.
            PlayClip(GangBeastsAssets.GetRandomSwingClip(), 0.75f, UnityEngine.Random.Range(0.90f, 1.15f));
        }

        /// <summary>
        /// Changes the velocity directly, so the effect does not depend on mass, then caps the
        /// resulting speed. Example: a body at 10 m/s given another 5 m/s in the same direction
        /// with a 12 m/s cap ends at 12 m/s.
        /// </summary>
        [HideFromIl2Cpp]
        private static void ApplyClampedImpulse(Rigidbody rb, Vector3 deltaVel, float maxSpeed)
        {
            // Null, destroyed and kinematic bodies are skipped, as is any change containing NaN,
            // so a bad normal cannot corrupt the velocity.
            if (rb == null || rb.Pointer == IntPtr.Zero || rb.isKinematic) return;
            if (float.IsNaN(deltaVel.x) || float.IsNaN(deltaVel.y) || float.IsNaN(deltaVel.z)) return;

            var v = rb.velocity + deltaVel;
            // The cap applies to the whole new speed, not only the added part, so a body already
            // faster than the cap is slowed to it.
            if (v.sqrMagnitude > maxSpeed * maxSpeed) v = v.normalized * maxSpeed;
            rb.velocity = v;
        }

        /// <summary>
        /// Animates the KO stars, counts down the expression and blink timers, then at most 25
        /// times a second eases six face blend shapes toward targets chosen from state, and writes
        /// only the shapes that changed.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateKOStarsAndFace(float dt)
        {
            // The pop runs first; the shrink before waking applies only once the pop has finished.
            if (_koStarsActive && _koStarsRoot != null)
            {
                if (_koStarPopTimer < 0.24f)
                {
                    _koStarPopTimer += dt;
                    float prog = Mathf.Clamp01(_koStarPopTimer / 0.24f);
                    // The first 70% of the 0.24 s grows the stars from 0.15 to 1.18 and the rest
                    // settles to 1.0. Example: at progress 0.35 the scale is halfway, about 0.665.
                    float popScale = prog < 0.7f ? Mathf.Lerp(0.15f, 1.18f, prog / 0.7f) : Mathf.Lerp(1.18f, 1.0f, (prog - 0.7f) / 0.3f);
                    _koStarsRoot.localScale = Vector3.one * popScale;
                }
                else if (_actorState == FemurActorState.Unconscious && _unconsciousTimer > 0f && _unconsciousTimer < 0.3f)
                {
                    // The stars shrink over the last 0.3 s of the knockout: at 0.15 s left they
                    // are at half size, never below 0.08.
                    _koStarsRoot.localScale = Vector3.one * Mathf.Clamp(_unconsciousTimer / 0.3f, 0.08f, 1.0f);
                }

                // Uses the head position cached in FixedUpdate, raised 0.34 m times the beast's
                // scale so larger beasts keep the stars above the head.
                _koStarsRoot.position = HeadPosition + Vector3.up * (0.34f * _scale);
                _koStarsRoot.Rotate(12f * dt, 250f * dt, 0f, Space.Self);
                for (int i = 0; i < _koStars.Count; i++)
                {
                    var st = _koStars[i];
                    if (st != null) st.Rotate(0f, 340f * dt, 0f, Space.Self);
                }
            }

            if (_shockExprTimer > 0f) _shockExprTimer -= dt;
            if (_happyExprTimer > 0f) _happyExprTimer -= dt;

            // Blinks last 0.13 s and come every 2.0 to 5.2 s at random. The timers run even when
            // faces are not drawn, so expressions stay in step.
            _blinkDelayTimer -= dt;
            if (_blinkDelayTimer <= 0f)
            {
                _blinkActiveTimer = 0.13f;
                _blinkDelayTimer = UnityEngine.Random.Range(2.0f, 5.2f);
            }
            if (_blinkActiveTimer > 0f) _blinkActiveTimer -= dt;

            // Faces are skipped when blend shapes are off, at the minimal visual preset, or beyond
            // 14 m with distance LOD on (196 is 14 squared).
            if (!ModPreferences.EnableFacialBlendShapes.Value || ModPreferences.VisualQuality.Value == BeastVisualQuality.MaxFPSMinimal ||
                (ModPreferences.DynamicDistanceLOD.Value && _distToPlayerSq > 196f))
            {
                return;
            }

            _faceUpdateAccum += dt;
            // Writes at most every 0.04 s, and accumulated time keeps building until a head mesh
            // exists.
            if (_faceUpdateAccum < 0.04f || _headSmr == null || _headSmr.Pointer == IntPtr.Zero) return;
            float dtSmr = _faceUpdateAccum;
            _faceUpdateAccum = 0f;

            // Down beasts keep their eyes closed and squint, and lose every other expression
            // except shock.
            bool isOutOrDead = _actorState == FemurActorState.Unconscious || _actorState == FemurActorState.Dead;
            bool rocked = IsRocked;
            bool doingAttack = _control.LeftArmAction == FemurArmAction.Punching || 
                               _control.RightArmAction == FemurArmAction.Punching || 
                               _control.HeadAction == FemurHeadAction.Headbutting;

            float baBlink = isOutOrDead ? 100f : (_blinkActiveTimer > 0f ? 100f : 0f);
            float baShock = (_shockExprTimer > 0f) ? 95f : 0f;
            float baHappy = (!isOutOrDead && (_happyExprTimer > 0f || _control.LeftArmAction == FemurArmAction.Cheering)) ? 90f : 0f;
            float baNervous = (!isOutOrDead && rocked) ? 85f : 0f;
            // Anger waits while shock is showing and while the beast is rocked; attacking gives
            // full anger, and just having a target gives 65.
            float baAngry = (!isOutOrDead && !rocked && baShock < 10f && (_targeting.HasTarget || doingAttack)) ? (doingAttack ? 100f : 65f) : 0f;
            float baSquint = isOutOrDead ? 65f : (rocked ? 40f : (doingAttack ? 45f : 0f));

            // Easing by 12 times the elapsed time: a 0.04 s update moves each weight 48% of the
            // way to its target.
            float lerpSpeed = Mathf.Clamp01(dtSmr * 12f);
            _curBlink = Mathf.Lerp(_curBlink, baBlink, lerpSpeed);
            _curShock = Mathf.Lerp(_curShock, baShock, lerpSpeed);
            _curHappy = Mathf.Lerp(_curHappy, baHappy, lerpSpeed);
            _curNervous = Mathf.Lerp(_curNervous, baNervous, lerpSpeed);
            _curAngry = Mathf.Lerp(_curAngry, baAngry, lerpSpeed);
            _curSquint = Mathf.Lerp(_curSquint, baSquint, lerpSpeed);

            SetShapeWeightDelta(GangBeastsAssets.BlendBlink, _curBlink, ref _sentBlink);
            SetShapeWeightDelta(GangBeastsAssets.BlendShock, _curShock, ref _sentShock);
            SetShapeWeightDelta(GangBeastsAssets.BlendHappy, _curHappy, ref _sentHappy);
            SetShapeWeightDelta(GangBeastsAssets.BlendNervous, _curNervous, ref _sentNervous);
            SetShapeWeightDelta(GangBeastsAssets.BlendAngry, _curAngry, ref _sentAngry);
            SetShapeWeightDelta(GangBeastsAssets.BlendSquint, _curSquint, ref _sentSquint);
        }

        /// <summary>
        /// Sends a blend weight only when it moved at least 1.5 from the last value sent, snapping
        /// below 1 to 0 and above 99 to 100. Example: last sent 50 and a new 51 skips the write;
        /// 0.6 is sent as 0.
        /// </summary>
        [HideFromIl2Cpp]
        private void SetShapeWeightDelta(int idx, float weight, ref float lastSent)
        {
            if (idx < 0) return;
            float cleanWeight = weight < 1.0f ? 0f : (weight > 99.0f ? 100f : weight);
            if (Mathf.Abs(cleanWeight - lastSent) >= 1.5f)
            {
                lastSent = cleanWeight;
                _headSmr.SetBlendShapeWeight(idx, cleanWeight);
            }
        }

        /// <summary>
        /// Every clip in this class goes through here; volume is the preference times the scale,
        /// kept within 0..1.5, and near-silent results are skipped.
        /// </summary>
        [HideFromIl2Cpp]
        private void PlayClip(AudioClip clip, float volumeScale, float pitch)
        {
            if (clip == null || _audioSource == null || _audioSource.Pointer == IntPtr.Zero) return;
            // Example: a volume preference of 0.8 with scale 0.65 plays at 0.52.
            float vol = Mathf.Clamp(ModPreferences.SoundVolume.Value * volumeScale, 0f, 1.5f);
            if (vol <= 0.01f) return;
            _audioSource.pitch = pitch;
            _audioSource.PlayOneShot(clip, vol);
        }

        /// <summary>
        /// Voice lines share a 0.85 s cooldown. Forced lines bypass it but still restart it, so a
        /// forced laugh also holds back the next unforced voice.
        /// </summary>
        [HideFromIl2Cpp]
        private void PlayVoice(AudioClip clip, float volumeScale, bool force = false)
        {
            // Anti-spam: single cached read
            float now = Time.time;
            // Reads Time.time directly because voice calls also come from handlers that can run
            // outside this beast's own step.
            if (!force && now - _lastVoiceTime < 0.85f) return;
            _lastVoiceTime = now;

            // Pitch follows body size: Tiny speaks higher, BigBrute and BossTitan lower, then a
            // ±6% random variation is applied.
            float basePitch = _archetype switch
            {
                BeastArchetype.Tiny => 1.32f,
                BeastArchetype.BigBrute => 0.78f,
                BeastArchetype.BossTitan => 0.68f,
                _ => 1.0f
            };
            PlayClip(clip, volumeScale, basePitch * UnityEngine.Random.Range(0.94f, 1.06f));
        }
    }
}
