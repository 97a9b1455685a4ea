using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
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
        public const string GripObjectName = "BeastBoxGrip";

        /// <summary>Fallback when the "Interactable" layer name cannot be resolved.</summary>
        private const int DefaultInteractableLayer = 15;

        private const float ReleasePassLingerSeconds = 0.25f;

        public const int SolidRayMask = -2081194553;

        /// <summary>
        /// Pose names are matched case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, HandPose> _poseCache = new Dictionary<string, HandPose>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _missingPoses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the native pointer of the limb rigidbody.
        /// </summary>
        private static readonly Dictionary<IntPtr, GangBeastBrain> _limbRbToBeast = new Dictionary<IntPtr, GangBeastBrain>();
        private static readonly HandCollisionPass[] _passes =
        {
            new HandCollisionPass(),
            new HandCollisionPass(),
        };

        private sealed class HandCollisionPass
        {
            public IntPtr HeldGripPtr;
            public Rigidbody HeldLimbBody;
            public GangBeastBrain HeldBeast;
            public float ReleaseEndTime = -1f;
            public readonly List<Collider> HandSolids = new List<Collider>(12);
            public readonly List<Collider> BeastSolids = new List<Collider>(24);
        }

        public static int GetPrimaryHoldingHandSide(GangBeastBrain beast)
        {
            // Returns -1 for no hand, 0 for left, 1 for right. Passes that are lingering in
            // release (ReleaseEndTime ≥ 0) do not count.
            if (!_anyActiveHold || beast == null || beast.Pointer == IntPtr.Zero) return -1;
            bool leftHoldingBeast = _passes[0].ReleaseEndTime < 0f
                && _passes[0].HeldBeast != null
                && _passes[0].HeldBeast.Pointer == beast.Pointer;
            bool rightHoldingBeast = _passes[1].ReleaseEndTime < 0f
                && _passes[1].HeldBeast != null
                && _passes[1].HeldBeast.Pointer == beast.Pointer;
            // Two hands on the same beast means neither is primary, so -1 is returned as for no
            // hold.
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

        private static void EndPass(HandCollisionPass pass)
        {
            // Collisions are restored while HeldLimbBody is still set. Clearing it first would
            // skip the restore. HeldGripPtr is left untouched here.
            if (pass.HeldLimbBody != null)
                SetCollisionIgnore(pass, false);
            pass.HeldLimbBody = null;
            pass.HeldBeast = null;
            pass.ReleaseEndTime = -1f;
            pass.HandSolids.Clear();
            pass.BeastSolids.Clear();
        }

        public static void OnLevelUnloaded()
        {
            // Each pass is reset directly instead of through EndPass, so no collision ignore is
            // undone. HeldGripPtr is zeroed here too.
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

        public static Il2CppSLZ.Marrow.BoxGrip AttachLimbGrip(
            Rigidbody limbRb,
            Il2CppSLZ.Marrow.Interaction.MarrowEntity entity,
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

            Vector3 center;
            Vector3 size;
            ComputeColliderLocalBox(solidCollider, out center, out size);

            // The grip box is the collider box grown by 32%, with no side under 0.135. For
            // example, a 0.1-radius sphere gives 0.2 × 1.32 = 0.264 per side.
            Vector3 box = Vector3.Max(size * 1.32f, new Vector3(0.135f, 0.135f, 0.135f));

            int interactableLayer = LayerMask.NameToLayer("Interactable");
            if (interactableLayer < 0)
                interactableLayer = DefaultInteractableLayer;

            GameObject gripGo = new GameObject(GripObjectName);
            // The object stays inactive while its components are added and configured, so they
            // only wake once fully set up. It is activated at the end.
            gripGo.SetActive(false);
            gripGo.layer = interactableLayer;
            gripGo.transform.SetParent(limbRb.transform, false);
            gripGo.transform.localPosition = center;
            gripGo.transform.localRotation = Quaternion.identity;
            gripGo.transform.localScale = Vector3.one;

            BoxCollider box_col = gripGo.AddComponent<BoxCollider>();
            // A trigger lets the enlarged grip volume register hands without physically pushing
            // against anything.
            box_col.isTrigger = true;
            box_col.center = Vector3.zero;
            box_col.size = box;

            BoxGrip grip = gripGo.AddComponent<BoxGrip>();

            grip._marrowEntity = entity;
            grip.targetTransform = gripGo.transform;
            grip.isThrowable = true;
            grip.ignoreGripTargetOnAttach = false;
            grip.primaryMovementAxis = Vector3.forward;
            grip.secondaryMovementAxis = Vector3.up;
            grip.gripOptions = InteractionOptions.AllJointMovements;
            grip.priority = highPriority ? 1.35f : 1.00f;

            // With infinite break force, the grip cannot be torn off by force.
            grip.minBreakForce = float.PositiveInfinity;
            grip.maxBreakForce = float.PositiveInfinity;
            grip.defaultGripDistance = float.PositiveInfinity;
            grip.rotationLimit = 180f;
            grip.rotationPriorityBuffer = 20f;
            grip.targetFlipOnPrimaryAxis = true;
            grip.targetFlipOnTertiaryAxis = false;

            grip.sandwichSize = 0.120f;
            float minGripDim = Mathf.Min(box.x, Mathf.Min(box.y, box.z));
            // Edge padding is a quarter of the thinnest grip side, kept within 0.01–0.03. Every
            // side is at least 0.135, so this always gives 0.03 (0.135 × 0.25 = 0.034, clamped).
            grip.edgePadding = Mathf.Clamp(minGripDim * ReleasePassLingerSeconds, 0.01f, 0.03f);

            HandPose facePose = ResolveHandPose("BoxFaceGrip");
            // A missing edge, corner or sandwich pose falls back to the face pose. Edge and corner
            // grabs are enabled only when a pose resolves.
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
            // Face grabs stay enabled even when no face pose resolves. The default hand pose is
            // then left as is.
            grip.canBeFaceGrabbed = true;
            if (facePose != null)
                grip.handPose = facePose;

            // A value of -1 sets every flag, enabling all faces, edges and corners.
            grip.enabledFaces = (BoxGrip.Faces)(-1);
            grip.enabledEdges = (BoxGrip.Edges)(-1);
            grip.enabledCorners = (BoxGrip.Corners)(-1);
            grip.forceGrabFace = BoxGrip.Faces.Bottom;
            grip.forceGrabTop = BoxGrip.Faces.Top;

            grip._boxCollider = box_col;
            // Grip's on-box query uses (position - _boxCenter) vs _boxExtents; must align with the trigger.
            grip._boxCenter = Vector3.zero;
            grip._boxSize = box;
            grip._boxExtents = box * 0.5f;
            // The bounds scale with the entity, using a factor of at least 0.1, so a zero or tiny
            // scale does not collapse them.
            grip._bounds = new Bounds(Vector3.zero, box * Mathf.Max(0.1f, entityScale));

            // The grip has no direct colliders. The limb's solid collider is registered as its
            // only additional collider.
            grip.gripColliders = new Il2CppReferenceArray<Collider>(0L);
            Il2CppReferenceArray<Collider> additional = new Il2CppReferenceArray<Collider>(1L);
            additional[0] = solidCollider;
            grip.additionalGripColliders = additional;

            Il2CppSLZ.Marrow.ForcePullGrip pull = gripGo.AddComponent<Il2CppSLZ.Marrow.ForcePullGrip>();
            pull._grip = grip;
            pull.maxSpeed = float.PositiveInfinity;

            // The curve is flat zero across -180..180 degrees, so twisting is never amplified.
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
        public static void FinalizeHostGrips(List<ValueTuple<Il2CppSLZ.Marrow.InteractableHost, Transform>> hostEntries)
        {
            if (hostEntries == null)
                return;
            for (int i = 0; i < hostEntries.Count; i++)
            {
                (InteractableHost h, Transform gripParent) = hostEntries[i];
                // Entries whose managed wrapper or native pointer is gone are skipped.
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

        private static void ComputeColliderLocalBox(Collider solidCollider, out Vector3 center, out Vector3 size)
        {
            CapsuleCollider cc = solidCollider.TryCast<CapsuleCollider>();
            if (cc != null)
            {
                center = cc.center;
                float r = cc.radius;
                // Half-length is never less than the radius, so a capsule shorter than its
                // diameter still spans the full sphere. Radius 0.05, height 0.3, direction 1 gives
                // size (0.1, 0.3, 0.1).
                float half = Mathf.Max(cc.height * 0.5f, r);
                Vector3 radial = new Vector3(r, r, r);
                // Capsule direction 0 is the x axis and 1 is y. Any other value is treated as z.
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

            // Colliders that are not capsule, sphere or box fall back to a 0.12 cube centred on
            // the body.
            center = Vector3.zero;
            size = new Vector3(0.12f, 0.12f, 0.12f);
        }

        // ── per-frame tracker ─────────────────────────────────────────────────────

        /// <summary>
        /// Two passes (VR hands) update every frame: pass 0 for the left hand, pass 1 for the right hand.
        /// </summary>
        public static void OnUpdate()
        {
            try
            {
                // Each hand gets its own pass and the other hand's pass, in the fixed order left
                // (0) then right (1).
                TrackHand(BoneLib.Player.LeftHand, _passes[0], _passes[1], 0);
                TrackHand(BoneLib.Player.RightHand, _passes[1], _passes[0], 1);
                // Recomputed only after both hands are tracked, so the pre-filter reflects this
                // frame's holds.
                _anyActiveHold =
                    (_passes[0].ReleaseEndTime < 0f && _passes[0].HeldBeast != null) ||
                    (_passes[1].ReleaseEndTime < 0f && _passes[1].HeldBeast != null);
            }
            catch { }
        }
    }
}
