// Stand-in for the optional third-party RagdollPlayer mod. This is not that mod's code: it holds only
// the members this project calls (the two static rig calls the mod's bridge finds by reflection),
// written from the callers. It ragdolls and stands up the stand-in rig through the PhysicsRig calls.
using System;
using Il2CppSLZ.Marrow;

namespace RagdollPlayer
{
    public static class RagdollPlayerMod
    {
        public static void RagdollRig(RigManager rig)
        {
            rig.physicsRig.ShutdownRig();
            rig.physicsRig.RagdollRig();
            Console.WriteLine("[RagdollPlayer] RagdollRig: player ragdolled");
        }

        public static void UnragdollRig(RigManager rig)
        {
            rig.physicsRig.TurnOnRig();
            rig.physicsRig.UnRagdollRig();
            Console.WriteLine("[RagdollPlayer] UnragdollRig: player stood up");
        }
    }
}
