/*
 * Gives beast limbs grabbable box grips and tracks, every frame, which VR hand holds which beast.
 * AttachLimbGrip builds a trigger BoxCollider and a BoxGrip sized from a limb's solid collider,
 * and FinalizeHostGrips is called once all grips of a beast exist. OnUpdate runs TrackHand for the
 * left and then the right hand. When a hand grabs an object with the grip's name, the hand's pass
 * records the limb, the beast and both sets of colliders, turns off collisions between them and
 * tells the beast. On release the pass lingers before collisions come back; the counting queries
 * read only passes that are not lingering, and OnLevelUnloaded clears all shared static state.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace GangBeastsAI
{
    /// <summary>
    /// Grab targets on beast limbs use "BeastBoxGrip" box grips sized from the limb's solid collider.
    /// </summary>
    public static partial class BeastGrips
    {
        /// <summary>
        /// TrackHand recognises a held object as a beast grip only by this name, so the name given
        /// here and the one checked there always agree.
        /// </summary>
        public const string GripObjectName = "BeastBoxGrip";

        /// <summary>Fallback when the "Interactable" layer name cannot be resolved.</summary>
        private const int DefaultInteractableLayer = 15;

        /// <summary>
        /// On release ReleaseEndTime is set to Time.time plus this, so a hand let go at t = 10 s
        /// keeps ignoring the beast until at least 10.25 s.
        /// </summary>
        private const float ReleasePassLingerSeconds = 0.25f;

        public const int SolidRayMask = -2081194553;

        /// <summary>
        /// Keys compare case-insensitively, like the name match inside ResolveHandPose.
        /// </summary>
        private static readonly Dictionary<string, HandPose> _poseCache = new Dictionary<string, HandPose>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names searched for without a match; a name in this set returns null without another
        /// search.
        /// </summary>
        private static readonly HashSet<string> _missingPoses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a limb rigidbody's pointer to its beast; filled by TrackHand, and a stale entry is
        /// dropped when it is next looked up.
        /// </summary>
        private static readonly Dictionary<IntPtr, GangBeastBrain> _limbRbToBeast = new Dictionary<IntPtr, GangBeastBrain>();
        /// <summary>
        /// Index 0 is the left hand and index 1 the right; the side argument of TrackHand and the
        /// result of GetPrimaryHoldingHandSide use the same order.
        /// </summary>
        private static readonly HandCollisionPass[] _passes =
        {
            new HandCollisionPass(),
            new HandCollisionPass(),
        };

        /// <summary>
        /// Hold state for one hand. ReleaseEndTime below zero means holding, or idle when HeldBeast
        /// is null; zero or above means the hand let go and the pass is lingering.
        /// </summary>
        private sealed class HandCollisionPass
        {
            /// <summary>
            /// Pointer of whatever the hand last attached to, beast grip or not, so an unchanged
            /// hold is not examined again each frame.
            /// </summary>
            public IntPtr HeldGripPtr;
            public Rigidbody HeldLimbBody;
            public GangBeastBrain HeldBeast;
            public float ReleaseEndTime = -1f;
            /// <summary>
            /// Hand and beast collider lists are kept until EndPass so the same pairs that were
            /// ignored can be restored.
            /// </summary>
            public readonly List<Collider> HandSolids = new List<Collider>(12);
            public readonly List<Collider> BeastSolids = new List<Collider>(24);
        }

        /// <summary>
        /// Returns 0 or 1 when exactly one hand actively holds the beast, and -1 when neither or
        /// both do, or when the beast is null or destroyed; lingering passes do not count.
        /// </summary>
        public static int GetPrimaryHoldingHandSide(GangBeastBrain beast)
        {
            if (!_anyActiveHold || beast == null || beast.Pointer == IntPtr.Zero) return -1;
            bool leftHoldingBeast = _passes[0].ReleaseEndTime < 0f
                && _passes[0].HeldBeast != null
                && _passes[0].HeldBeast.Pointer == beast.Pointer;
            bool rightHoldingBeast = _passes[1].ReleaseEndTime < 0f
                && _passes[1].HeldBeast != null
                && _passes[1].HeldBeast.Pointer == beast.Pointer;
            if (leftHoldingBeast && rightHoldingBeast) return -1;
            if (leftHoldingBeast) return 0;
            if (rightHoldingBeast) return 1;
            return -1;
        }

        /// <summary>
        /// Counts player hands currently holding this beast. The secondary
        /// out parameter reports whether a head/torso grip is among them.
        /// </summary>
        public static int CountPlayerHandsHolding(GangBeastBrain beast, out bool holdingUpperOrTorso) =>
            CountPlayerHandsHolding(beast, out holdingUpperOrTorso, out _);

        /// <summary>
        /// As above, and also whether a thigh, leg or foot grip is among them. Lingering passes
        /// do not count. Example: left hand on the head, right on a foot gives 2, true, true.
        /// </summary>
        public static int CountPlayerHandsHolding(GangBeastBrain beast, out bool holdingUpperOrTorso, out bool holdingLegOrFoot)
        {
            holdingUpperOrTorso = false;
            holdingLegOrFoot = false;
            // _anyActiveHold is recomputed at the end of OnUpdate, so when it is false no pass can
            // match and the loop is skipped.
            if (!_anyActiveHold || beast == null || beast.Pointer == IntPtr.Zero) return 0;
            int count = 0;
            for (int i = 0; i < _passes.Length; i++)
            {
                HandCollisionPass pass = _passes[i];
                // Skips a lingering pass, an empty pass, or one holding a different beast,
                // compared by native pointer.
                if (pass.ReleaseEndTime >= 0f || pass.HeldBeast == null || pass.HeldBeast.Pointer != beast.Pointer)
                    continue;
                count++;
                // Both flags can end up true when the two hands hold different body parts.
                if (beast.IsTorsoOrHeadBody(pass.HeldLimbBody)) holdingUpperOrTorso = true;
                if (beast.IsLegOrFootBody(pass.HeldLimbBody)) holdingLegOrFoot = true;
            }
            return count;
        }

        /// <summary>
        /// Pairs every hand solid with every beast solid, so the work is the product of both
        /// counts: 12 hand and 24 beast colliders give 288 calls. Null entries, such as destroyed
        /// colliders, are skipped.
        /// </summary>
        private static void SetCollisionIgnore(HandCollisionPass pass, bool ignore)
        {
            for (int h = 0; h < pass.HandSolids.Count; h++)
            {
                Collider handCol = pass.HandSolids[h];
                if (handCol == null) continue;
                for (int b = 0; b < pass.BeastSolids.Count; b++)
                {
                    Collider beastCol = pass.BeastSolids[b];
                    if (beastCol != null)
                        Physics.IgnoreCollision(handCol, beastCol, ignore);
                }
            }
        }

        /// <summary>
        /// Finds a loaded HandPose by name. Each name is searched once: a hit is cached, a miss
        /// remembered.
        /// </summary>
        private static HandPose ResolveHandPose(string poseName)
        {
            // A cached pose that has since been destroyed compares equal to null, so the lookup
            // falls through and searches again.
            if (_poseCache.TryGetValue(poseName, out HandPose cached) && cached != null) return cached;
            if (_missingPoses.Contains(poseName)) return null;
            // Takes the first loaded pose whose name matches, ignoring case.
            foreach (HandPose pose in Resources.FindObjectsOfTypeAll<HandPose>())
            {
                if (pose != null && string.Equals(pose.name, poseName, StringComparison.OrdinalIgnoreCase))
                {
                    _poseCache[poseName] = pose;
                    return pose;
                }
            }
            _missingPoses.Add(poseName);
            return null;
        }

        /// <summary>
        /// Restores collisions only while a limb is recorded, then resets the pass to idle;
        /// HeldGripPtr is kept, so the object still attached to the hand is not treated as a new
        /// grab.
        /// </summary>
        private static void EndPass(HandCollisionPass pass)
        {
            if (pass.HeldLimbBody != null)
                SetCollisionIgnore(pass, false);
            pass.HeldLimbBody = null;
            pass.HeldBeast = null;
            pass.ReleaseEndTime = -1f;
            pass.HandSolids.Clear();
            pass.BeastSolids.Clear();
        }

        /// <summary>
        /// Resets every pass without restoring collisions, and unlike EndPass also clears
        /// HeldGripPtr.
        /// </summary>
        public static void OnLevelUnloaded()
        {
            _anyActiveHold = false;
            _limbRbToBeast.Clear();
            for (int i = 0; i < _passes.Length; i++)
            {
                HandCollisionPass pass = _passes[i];
                pass.HeldGripPtr = IntPtr.Zero;
                pass.HeldLimbBody = null;
                pass.HeldBeast = null;
                pass.ReleaseEndTime = -1f;
                pass.HandSolids.Clear();
                pass.BeastSolids.Clear();
            }
        }

        // Fast pre-filter: skip the far loops entirely when no hand is currently holding any beast.
        private static bool _anyActiveHold;

        /// <summary>
        /// Returns null, with gripTransform null, if any required argument is null. Otherwise it
        /// links the host to the entity and body, builds the grip object inactive under the limb,
        /// adds and configures its trigger and grip, and activates it only once every field is set.
        /// </summary>
        public static BoxGrip AttachLimbGrip(
            Rigidbody limbRb,
            MarrowEntity entity,
            MarrowBody marrowBody,
            InteractableHost host,
            Collider solidCollider,
            float entityScale,
            bool highPriority,
            out Transform gripTransform)
        {
            gripTransform = null;
            if (limbRb == null || entity == null || marrowBody == null || host == null || solidCollider == null)
                return null;

            host.marrowEntity = entity;
            host._marrowBody = marrowBody;
            host.ignoreBodyOnGrab = false;

            ComputeColliderLocalBox(solidCollider, out Vector3 center, out Vector3 size);

            // The box is 1.32 times the collider's local size, at least 0.135 per axis; a Y
            // capsule of radius 0.05 and height 0.4 has size (0.1, 0.4, 0.1), giving (0.135,
            // 0.528, 0.135).
            Vector3 box = Vector3.Max(size * 1.32f, new Vector3(0.135f, 0.135f, 0.135f));

            // NameToLayer returns -1 for an unknown layer name, which selects the fallback.
            int interactableLayer = LayerMask.NameToLayer("Interactable");
            if (interactableLayer < 0)
                interactableLayer = DefaultInteractableLayer;

            GameObject gripGo = new GameObject(GripObjectName);
            gripGo.SetActive(false);
            gripGo.layer = interactableLayer;
            // worldPositionStays is false, so the local position, rotation and scale set next are
            // read in the limb transform's space.
            gripGo.transform.SetParent(limbRb.transform, false);
            gripGo.transform.localPosition = center;
            gripGo.transform.localRotation = Quaternion.identity;
            gripGo.transform.localScale = Vector3.one;

            BoxCollider boxCol = gripGo.AddComponent<BoxCollider>();
            boxCol.isTrigger = true;
            boxCol.center = Vector3.zero;
            boxCol.size = box;

            BoxGrip grip = gripGo.AddComponent<BoxGrip>();

            grip._marrowEntity = entity;
            grip.targetTransform = gripGo.transform;
            grip.isThrowable = true;
            grip.ignoreGripTargetOnAttach = false;
            grip.primaryMovementAxis = Vector3.forward;
            grip.secondaryMovementAxis = Vector3.up;
            grip.gripOptions = InteractionOptions.AllJointMovements;
            // A high-priority grip gets 1.35 against 1.00 for the rest.
            grip.priority = highPriority ? 1.35f : 1.00f;

            // Break forces and default grip distance are set unbounded, so neither force nor
            // distance limits the hold.
            grip.minBreakForce = float.PositiveInfinity;
            grip.maxBreakForce = float.PositiveInfinity;
            grip.defaultGripDistance = float.PositiveInfinity;
            grip.rotationLimit = 180f;
            grip.rotationPriorityBuffer = 20f;
            grip.targetFlipOnPrimaryAxis = true;
            grip.targetFlipOnTertiaryAxis = false;

            grip.sandwichSize = 0.120f;
            // Padding is a quarter of the smallest box side, held to 0.01 to 0.03; the 0.135
            // minimum side gives 0.03375, clamped to 0.03, and only sides under 0.12 fall below
            // that.
            float minGripDim = Mathf.Min(box.x, Mathf.Min(box.y, box.z));
            grip.edgePadding = Mathf.Clamp(minGripDim * 0.25f, 0.01f, 0.03f);

            // The face pose stands in for missing edge, corner and sandwich poses. If even it is
            // missing, edge and corner grabs turn off, face grabs stay on, and handPose keeps its
            // previous value.
            HandPose facePose = ResolveHandPose("BoxFaceGrip");
            HandPose edgePose = ResolveHandPose("BoxEdgeGrip") ?? facePose;
            HandPose cornerPose = ResolveHandPose("BoxCornerGrip") ?? facePose;
            HandPose sandwichPose = ResolveHandPose("BoxSandwichGrip") ?? facePose;
            grip.sandwichHandPose = sandwichPose;
            grip.canBeSandwichedGrabbed = false;
            grip.edgeHandPose = edgePose;
            grip.edgeHandPoseRadius = 0.05f;
            grip.canBeEdgeGrabbed = edgePose != null;
            grip.cornerHandPose = cornerPose;
            grip.cornerHandPoseRadius = 0.05f;
            grip.canBeCornerGrabbed = cornerPose != null;

            grip.faceHandPose = facePose;
            grip.faceHandPoseRadius = 1.0f;
            grip.canBeFaceGrabbed = true;
            if (facePose != null)
                grip.handPose = facePose;

            // Casting -1 sets every bit of each flags enum, so all faces, edges and corners are
            // enabled.
            grip.enabledFaces = (BoxGrip.Faces)(-1);
            grip.enabledEdges = (BoxGrip.Edges)(-1);
            grip.enabledCorners = (BoxGrip.Corners)(-1);
            grip.forceGrabFace = BoxGrip.Faces.Bottom;
            grip.forceGrabTop = BoxGrip.Faces.Top;

            grip._boxCollider = boxCol;
            // Grip's on-box query uses (position - _boxCenter) vs _boxExtents; must align with the trigger.
            grip._boxCenter = Vector3.zero;
            grip._boxSize = box;
            grip._boxExtents = box * 0.5f;
            // Bounds scale with entityScale, floored at 0.1 so a tiny or zero scale still gives a
            // non-empty box.
            grip._bounds = new Bounds(Vector3.zero, box * Mathf.Max(0.1f, entityScale));

            // No direct grip colliders; the limb's solid collider is passed as the single
            // additional one.
            grip.gripColliders = new Il2CppReferenceArray<Collider>(0L);
            Il2CppReferenceArray<Collider> additional = new Il2CppReferenceArray<Collider>(1L);
            additional[0] = solidCollider;
            grip.additionalGripColliders = additional;

            // The pull component points back at this grip and has no speed cap.
            ForcePullGrip pull = gripGo.AddComponent<ForcePullGrip>();
            pull._grip = grip;
            pull.maxSpeed = float.PositiveInfinity;

            // A curve that is zero from -180 to 180 degrees.
            var twistCurve = new AnimationCurve();
            twistCurve.AddKey(-180f, 0f);
            twistCurve.AddKey(0f, 0f);
            twistCurve.AddKey(180f, 0f);
            grip.handleAmplifyCurve = twistCurve;

            gripGo.SetActive(true);

            gripTransform = gripGo.transform;
            return grip;
        }

        /// <summary>
        /// Call once after all per-case grips are on the beast so <see cref="InteractableHost.DecorateHostOnChildGrips"/>
        /// sees siblings.
        /// </summary>
        public static void FinalizeHostGrips(List<(InteractableHost, Transform)> hostEntries)
        {
            // Null or destroyed hosts and parents are skipped, and an exception from one host is
            // logged without stopping the rest.
            if (hostEntries == null)
                return;
            for (int i = 0; i < hostEntries.Count; i++)
            {
                (InteractableHost h, Transform gripParent) = hostEntries[i];
                if (h == null || h.Pointer == IntPtr.Zero || gripParent == null || gripParent.Pointer == IntPtr.Zero)
                    continue;
                try
                {
                    // Only decorate hosts whose grip list has not been built yet.
                    if (h._grips == null || h._grips.Count == 0)
                        h.DecorateHostOnChildGrips(gripParent);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning($"[GangBeastsAI] DecorateHostOnChildGrips warning: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Gives the collider's local center and full size. A capsule is the radius on two axes and
        /// half its height, but never less than the radius, on its direction axis (0 X, 1 Y, else
        /// Z), all doubled. A sphere is a cube of its diameter, a box is taken as it is, and any
        /// other type gives a 0.12 cube at the origin.
        /// </summary>
        private static void ComputeColliderLocalBox(Collider solidCollider, out Vector3 center, out Vector3 size)
        {
            // TryCast returns null when the collider is not of that type, so the checks fall
            // through in order.
            CapsuleCollider cc = solidCollider.TryCast<CapsuleCollider>();
            if (cc != null)
            {
                center = cc.center;
                float r = cc.radius;
                float half = Mathf.Max(cc.height * 0.5f, r);
                Vector3 radial = new Vector3(r, r, r);
                if (cc.direction == 0)
                    radial.x = half;
                else if (cc.direction == 1)
                    radial.y = half;
                else
                    radial.z = half;
                size = radial * 2f;
                return;
            }

            SphereCollider sc = solidCollider.TryCast<SphereCollider>();
            if (sc != null)
            {
                center = sc.center;
                size = Vector3.one * (sc.radius * 2f);
                return;
            }

            BoxCollider bc = solidCollider.TryCast<BoxCollider>();
            if (bc != null)
            {
                center = bc.center;
                size = bc.size;
                return;
            }

            center = Vector3.zero;
            size = new Vector3(0.12f, 0.12f, 0.12f);
        }

        // ── per-frame tracker ─────────────────────────────────────────────────────

        /// <summary>
        /// Two passes (VR hands) update every frame: pass 0 for the left hand, pass 1 for the right hand.
        /// </summary>
        public static void OnUpdate()
        {
            // Any exception in a frame is swallowed, so a failed update leaves the passes as they
            // were and the next frame tries again.
            try
            {
                // The left hand is tracked first, so when the right hand runs, the left pass
                // already holds this frame's state.
                TrackHand(BoneLib.Player.LeftHand, _passes[0], _passes[1], 0);
                TrackHand(BoneLib.Player.RightHand, _passes[1], _passes[0], 1);
                // Holding counts only for non-lingering passes; this flag gates the two counting
                // queries.
                _anyActiveHold =
                    (_passes[0].ReleaseEndTime < 0f && _passes[0].HeldBeast != null) ||
                    (_passes[1].ReleaseEndTime < 0f && _passes[1].HeldBeast != null);
            }
            catch { }
        }

        private static void TrackHand(Hand hand, HandCollisionPass pass, HandCollisionPass otherPass, int side)
        {
            float now = Time.time;

            // A destroyed beast or limb ends the pass at once, held or lingering.
            if ((object)pass.HeldBeast != null || (object)pass.HeldLimbBody != null)
            {
                if (pass.HeldBeast == null || pass.HeldBeast.Pointer == IntPtr.Zero ||
                    pass.HeldLimbBody == null || pass.HeldLimbBody.Pointer == IntPtr.Zero)
                    EndPass(pass);
            }

            // A null or destroyed hand is treated as holding nothing.
            GameObject held = (hand != null && hand.Pointer != IntPtr.Zero) ? hand.m_CurrentAttachedGO : null;
            IntPtr heldPtr = held != null ? held.Pointer : IntPtr.Zero;

            if (heldPtr != IntPtr.Zero)
            {
                // The same hold goes on (a beast grip, or anything else that was checked once).
                if (heldPtr == pass.HeldGripPtr && pass.ReleaseEndTime < 0f) return;

                // A new hold: a lingering pass ends first.
                if (pass.HeldLimbBody != null) EndPass(pass);
                // Recorded before the name check, so a non-beast object is rejected once and then
                // returns early above.
                pass.HeldGripPtr = heldPtr;
                if (held.name != GripObjectName || held.transform.parent == null) return;
                Rigidbody limbRb = held.transform.parent.GetComponent<Rigidbody>();
                if (limbRb == null) return;

                // The limb's beast is cached by the limb's pointer; an entry whose beast was
                // destroyed is dropped and looked up again.
                IntPtr limbPtr = limbRb.Pointer;
                if (!_limbRbToBeast.TryGetValue(limbPtr, out GangBeastBrain beast) || beast == null || beast.Pointer == IntPtr.Zero)
                {
                    _limbRbToBeast.Remove(limbPtr);
                    if (!GangBeastBrain.TryGetBeastByRigidbody(limbRb, out beast) || beast == null) return;
                    _limbRbToBeast[limbPtr] = beast;
                }

                pass.HeldLimbBody = limbRb;
                pass.HeldBeast = beast;
                pass.ReleaseEndTime = -1f;
                pass.HandSolids.Clear();
                // Only non-trigger colliders go into HandSolids, the ones that would push against
                // the beast.
                foreach (Collider col in hand.GetComponentsInChildren<Collider>())
                    if (col != null && !col.isTrigger) pass.HandSolids.Add(col);
                pass.BeastSolids.Clear();
                // The beast's solid colliders are copied at grab time; later changes to the
                // beast's list do not reach this pass.
                pass.BeastSolids.AddRange(beast.SolidColliders);
                SetCollisionIgnore(pass, true);
                // Collisions are already off when the beast is notified.
                beast.OnGrabbedByPlayerVRHand(limbRb);
                return;
            }

            // An empty hand clears the pointer, so grabbing even the same object again later
            // counts as a new hold.
            pass.HeldGripPtr = IntPtr.Zero;
            if (pass.HeldLimbBody == null) return;

            if (pass.ReleaseEndTime < 0f)
            {
                // The hand let go: collisions stay ignored for 0.25 s so the beast can leave the
                // hand. The beast hears of it (a fast release is a throw) unless the other hand
                // still holds it (read from that hand itself, as both may let go in one frame).
                pass.ReleaseEndTime = now + ReleasePassLingerSeconds;
                // The other hand is read directly, since its pass may already have been updated
                // this frame or not yet.
                Hand otherHand = side == 0 ? BoneLib.Player.RightHand : BoneLib.Player.LeftHand;
                GameObject otherHeld = otherHand != null ? otherHand.m_CurrentAttachedGO : null;
                bool otherStillHolds = otherPass.ReleaseEndTime < 0f && otherPass.HeldBeast == pass.HeldBeast &&
                                       otherHeld != null && otherHeld.Pointer == otherPass.HeldGripPtr;
                if (!otherStillHolds)
                {
                    Rigidbody handRb = hand != null && hand.Pointer != IntPtr.Zero ? hand.GetComponent<Rigidbody>() : null;
                    // Passes the hand rigidbody's velocity, or zero when the hand or its body is
                    // gone.
                    pass.HeldBeast.OnReleasedByPlayerVRHand(handRb != null ? handRb.velocity : Vector3.zero);
                }
                return;
            }

            // The linger ends, unless the other hand still holds the same beast: then this hand's
            // collisions with it stay ignored until that hand lets go too.
            if (now >= pass.ReleaseEndTime &&
                !(otherPass.ReleaseEndTime < 0f && otherPass.HeldBeast != null && otherPass.HeldBeast == pass.HeldBeast))
                EndPass(pass);
        }
    }
}
