/*
 * Turns one limb's physics contacts into two outputs: a short-lived "on ground" flag with the last
 * support normal, and calls into the brain's collision handler. Setup must run before any
 * collision can do anything, because both callbacks read the brain it stores; while that brain is
 * null they return at once. OnCollisionEnter forwards every contact of a live beast, while
 * OnCollisionStay spaces out ground checks and forwards only for roles the brain asks about.
 * EvaluateGroundContact rejects the beast's own body, triggers, unsuitable beasts and fast-falling
 * props, then records the most upward contact normal and when it was seen.
 */
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace GangBeastsAI
{
    /// <summary>
    /// Attached per limb. Reports physical contacts to the brain.
    /// A stay-check catches sustained punches that produce no new OnCollisionEnter
    /// (object already touching the limb).
    /// </summary>
    public class GangBeastLimbSensor : MonoBehaviour
    {
        /// <summary>
        /// Read-only views of the values passed to Setup; each holds its default until Setup has
        /// run.
        /// </summary>
        [HideFromIl2Cpp] public GangBeastBrain Brain => _brain;
        [HideFromIl2Cpp] public BeastLimbRole Role => _role;
        [HideFromIl2Cpp] public FemurPartType PartType => _partType;
        [HideFromIl2Cpp] public Rigidbody Rb => _rb;
        [HideFromIl2Cpp] public Collider SolidCollider => _solidCollider;
        [HideFromIl2Cpp] public InteractableHost Host => _host;
        [HideFromIl2Cpp] public bool IsLowerSupportPart => _lowerSupportPart;

        /// <summary>
        /// True only while ground checking is on and a contact passed the floor test within the
        /// last 0.135 s of the brain's cached clock, e.g. a touch recorded at 5.000 keeps it true
        /// until 5.135. The -10 start value keeps it false before any contact, and the
        /// short-circuit means the brain is never read when checking is off.
        /// </summary>
        [HideFromIl2Cpp]
        public bool PartOnGround => _groundCheckEnabled && _brain.CachedNow - _lastGroundTouchTime <= 0.135f;

        /// <summary>
        /// Starts as straight up and is replaced only by a contact that passes the floor test, so
        /// it keeps the last accepted normal after the part leaves the ground.
        /// </summary>
        [HideFromIl2Cpp]
        public Vector3 LastGroundNormal => _lastGroundNormal;

        private GangBeastBrain _brain;
        private BeastLimbRole _role;
        private FemurPartType _partType;
        private Rigidbody _rb;
        private Collider _solidCollider;
        private InteractableHost _host;
        private bool _groundCheckEnabled;
        private bool _lowerSupportPart;
        /// <summary>
        /// Far in the past, so PartOnGround starts false and the first stay check is not held back
        /// by the spacing test.
        /// </summary>
        private float _lastGroundTouchTime = -10f;
        private Vector3 _lastGroundNormal = Vector3.up;

        /// <summary>
        /// Pointer constructor for an Il2Cpp-registered MonoBehaviour; the engine creates the
        /// object, so all configuration arrives through Setup instead.
        /// </summary>
        public GangBeastLimbSensor(System.IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Stores all wiring in one call; groundCheck enables both the ground evaluation and
        /// PartOnGround, while lowerSupportPart is only stored and exposed.
        /// </summary>
        [HideFromIl2Cpp]
        public void Setup(GangBeastBrain brain, BeastLimbRole role, FemurPartType partType,
                          Rigidbody rb, Collider solidCollider, InteractableHost host, bool groundCheck, bool lowerSupportPart)
        {
            _brain = brain;
            _role = role;
            _partType = partType;
            _rb = rb;
            _solidCollider = solidCollider;
            _host = host;
            _groundCheckEnabled = groundCheck;
            _lowerSupportPart = lowerSupportPart;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Without Setup the brain is null, so collisions are ignored until the limb is wired.
            if (_brain == null || _brain.IsDead || collision == null) return;

            float now = _brain.CachedNow;

            // Ground check — feet/lower legs colliding with world geometry.
            if (_groundCheckEnabled && !_brain.IsUnconscious)
            {
                // Skipped for an unconscious beast, so its ground flag runs out 0.135 s after the
                // last accepted touch.
                EvaluateGroundContact(collision, now);
            }

            // Forwarded whether or not the contact counted as ground; isEnter lets the brain tell
            // a fresh hit from a sustained one.
            _brain.HandleLimbCollision(this, collision, isEnter: true);
        }

        private void OnCollisionStay(Collision collision)
        {
            // Unlike enter, an unconscious beast skips stay handling entirely, both ground and
            // brain.
            if (_brain == null || _brain.IsDead || _brain.IsUnconscious || collision == null) return;
            float now = _brain.CachedNow;
            // Ground is re-checked only from 0.045 s after the last accepted touch, e.g. a touch
            // at 2.000 allows the next check from 2.045. The time moves only when a contact
            // passes, so a contact that keeps failing is evaluated on every stay callback.
            if (_groundCheckEnabled && now - _lastGroundTouchTime >= 0.045f)
            {
                EvaluateGroundContact(collision, now);
            }
            // Stay contacts reach the brain only for roles it asks about; other limbs make no
            // per-frame stay calls.
            if (!_brain.NeedsStayCollisionCheck(_role)) return;
            _brain.HandleLimbCollision(this, collision, isEnter: false);
        }

        [HideFromIl2Cpp]
        private void EvaluateGroundContact(Collision collision, float now)
        {
            Transform hit = collision.transform;
            // Anything inside this beast's own hierarchy is never ground.
            if (hit == null || hit.IsChildOf(_brain.RootTransform)) return;

            Collider other = collision.collider;
            if (other != null && other.isTrigger) return;

            int count = collision.contactCount;
            if (count <= 0) return;
            Rigidbody otherRb = collision.rigidbody;
            GangBeastBrain otherBrain = null;
            // otherBrain is meaningful only when the lookup succeeds.
            bool otherIsBeast = otherRb != null && GangBeastBrain.TryGetBeastByRigidbody(otherRb, out otherBrain);
            // Another beast is support only while it is grounded or unconscious and this beast's
            // hips are not rising faster than 1.8 units/s; hips moving up at 2.0 reject the
            // contact even on a grounded beast.
            if (otherIsBeast)
            {
                // A grounded or knocked-out beast body is a valid support surface.
                if (otherBrain == null || (!otherBrain.IsGrounded && !otherBrain.IsUnconscious) || _brain.HipsVelocity.y > 1.8f) return;
            }
            else if (otherRb != null && !otherRb.isKinematic && otherRb.velocity.y < -3.5f)
            {
                // A falling physics prop is not a support surface for a fallen beast.
                // Colliding with it should knock/drag the limb, not count as "standing up".
                return;
            }
            // A beast body passes with a normal y of 0.50, a steeper slope than world geometry
            // allows; a contact normal with y 0.55 counts on a beast but not on a world surface.
            float threshold = otherIsBeast ? 0.50f : 0.5735764f; // floors only; don't let feet count walls as ground

            Vector3 bestNormal = Vector3.zero;
            // Starting below any threshold leaves best at -1 when no contact passes, which the
            // check after the loop relies on.
            float best = -1f;
            for (int i = 0; i < count; i++)
            {
                ContactPoint cp = collision.GetContact(i);
                // Keeps the most upward-facing passing contact, e.g. passing normals with y 0.6
                // and 0.9 leave best at 0.9.
                if (cp.normal.y >= threshold && cp.normal.y > best)
                {
                    best = cp.normal.y;
                    bestNormal = cp.normal;
                }
            }
            // Only a passing contact refreshes the time and normal; a failed check leaves the
            // older values to run out.
            if (best >= threshold)
            {
                _lastGroundTouchTime = now;
                _lastGroundNormal = bestNormal;
            }
        }
    }
}
