// Stand-in for the game's Marrow SDK (player rig, hands, controllers, grips, hosts, bodies, combat,
// NPC brains). This is not the game's code: it holds only the members this project calls, written
// from the callers. Mostly data holders that the host fills in; no physics, no rendering.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour { public PhysicsRig physicsRig; }

    // The player's health, a component on the RigManager's GameObject; TAKEDAMAGE lowers curr_Health.
    public class Health : MonoBehaviour
    {
        public float curr_Health = 100f;
        public void TAKEDAMAGE(float damage) => curr_Health -= damage;
    }

    public class PhysTorso { public Rigidbody rbPelvis; public bool shutdown; }
    public class PhysLeg { public void ShutdownLimb() { } }

    // The rig's state lives in two flags: a shut-down torso (full ragdoll) and ball locomotion (off while
    // ragdolled, including the legs-only style that leaves the torso running).
    public class PhysicsRig : MonoBehaviour
    {
        public PhysTorso torso = new PhysTorso();
        public bool ballLocoEnabled = true;
        public Transform m_head, m_pelvis;
        public GameObject feet, knee;
        public PhysLeg legLf = new PhysLeg(), legRt = new PhysLeg();

        public void ShutdownRig() => torso.shutdown = true;
        public void RagdollRig() { }
        public void DisableBallLoco() => ballLocoEnabled = false;
        public void PhysicalLegs() { }
        public void TurnOnRig() => torso.shutdown = false;
        public void UnRagdollRig() => ballLocoEnabled = true;
    }

    // m_CurrentAttachedGO: the GameObject the hand holds (set by the host on grab, null when empty).
    public class Hand : MonoBehaviour { public GameObject m_CurrentAttachedGO; }

    // The host sets the button flags for one frame.
    public class BaseController : MonoBehaviour
    {
        public bool aButtonDown, thumbStickDown;
        public bool GetAButtonDown() => aButtonDown;
        public bool GetThumbStickDown() => thumbStickDown;
        public void HapticAction(float secondsFromNow, float frequency, float durationMs, float amplitude) => Console.WriteLine($"[Haptic] {name} amplitude {amplitude:0.###} frequency {frequency:0.###} for {durationMs:0} ms");
    }

    public class PopUpMenuView { public bool m_IsCursorShown; }
    public class UIRig : MonoBehaviour { public PopUpMenuView popUpMenu = new PopUpMenuView(); }

    public enum InteractionOptions { None = 0, AllJointMovements = 1 }

    public class HandPose : ScriptableObject { }

    public class Grip : MonoBehaviour
    {
        public MarrowEntity _marrowEntity;
        public Transform targetTransform;
        public bool isThrowable, ignoreGripTargetOnAttach, targetFlipOnPrimaryAxis, targetFlipOnTertiaryAxis;
        public Vector3 primaryMovementAxis, secondaryMovementAxis;
        public InteractionOptions gripOptions;
        public float priority, minBreakForce, maxBreakForce, defaultGripDistance, rotationLimit, rotationPriorityBuffer;
        public HandPose handPose;
        public Il2CppReferenceArray<Collider> gripColliders, additionalGripColliders;
        public AnimationCurve handleAmplifyCurve;
    }

    public class BoxGrip : Grip
    {
        [Flags] public enum Faces { Top = 1, Bottom = 2 }
        [Flags] public enum Edges { }
        [Flags] public enum Corners { }

        public float sandwichSize, edgePadding, edgeHandPoseRadius, cornerHandPoseRadius, faceHandPoseRadius;
        public HandPose sandwichHandPose, edgeHandPose, cornerHandPose, faceHandPose;
        public bool canBeSandwichedGrabbed, canBeEdgeGrabbed, canBeCornerGrabbed, canBeFaceGrabbed;
        public Faces enabledFaces, forceGrabFace, forceGrabTop;
        public Edges enabledEdges;
        public Corners enabledCorners;
        public BoxCollider _boxCollider;
        public Vector3 _boxCenter, _boxSize, _boxExtents;
        public Bounds _bounds;
    }

    public class ForcePullGrip : MonoBehaviour { public Grip _grip; public float maxSpeed; }

    public class InteractableHost : MonoBehaviour
    {
        public MarrowEntity marrowEntity;
        public MarrowBody _marrowBody;
        public bool ignoreBodyOnGrab;
        public List<Grip> _grips;
        // Lists the Grip components under that transform as this host's grips.
        public void DecorateHostOnChildGrips(Transform gripParent) => _grips = new List<Grip>(gripParent.GetComponentsInChildren<Grip>());
    }

    public class ImpactProperties : MonoBehaviour
    {
        // Not inlined, so a Harmony postfix on it runs. The game's own handling of the hit is one console line here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) => Console.WriteLine($"[Game] {name} received {attack.attackType} attack of {attack.damage:0.##}");
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }

    public class RigidbodyInfo { public Vector3 inertiaTensor; }

    public class MarrowBody : MonoBehaviour
    {
        public Rigidbody _rigidbody;
        public RigidbodyInfo _defaultRigidbodyInfo = new RigidbodyInfo(), _cachedRigidbodyInfo = new RigidbodyInfo();
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    // Flags: 2 is a blunt hit; 1, 8, 16 and 32 (mask 57) are the big hits.
    [Flags] public enum AttackType { None = 0, Piercing = 1, Blunt = 2, Fire = 8, Explosive = 16, Electric = 32 }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage;
        public Vector3 normal, origin, direction;
        public bool backFacing;
        public int OrderInPool;
        public Collider collider;
        public Data.AttackType attackType;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour { public bool isDead; public PuppetMasta.PuppetMaster puppetMaster; }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class Muscle { public MarrowBody marrowBody; }

    public class PuppetMaster : MonoBehaviour
    {
        public enum State { Alive, Dead, Frozen }
        public State state;
        public Transform targetRoot;
        public Muscle[] muscles;
    }
}
