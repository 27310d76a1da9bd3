// Stands in for BoneLib (the player accessors) so BoneMenu builds and runs outside the game.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        private static RigManager _rig;

        public static RigManager RigManager
        {
            get
            {
                if (_rig == null) _rig = Object.FindObjectOfType<RigManager>();
                return _rig;
            }
        }

        public static PhysicsRig PhysicsRig => RigManager != null ? RigManager.physicsRig : null;
        public static ControllerRig ControllerRig => RigManager != null ? RigManager.ControllerRig : null;
        public static RemapRig RemapRig => RigManager != null ? RigManager.remapHeptaRig : null;
        public static BaseController LeftController => ControllerRig != null ? ControllerRig.leftController : null;
        public static BaseController RightController => ControllerRig != null ? ControllerRig.rightController : null;
        public static Hand LeftHand => PhysicsRig != null ? PhysicsRig.leftHand : null;
        public static Hand RightHand => PhysicsRig != null ? PhysicsRig.rightHand : null;
        public static Transform Head => PhysicsRig != null ? PhysicsRig.m_head : null;
    }
}
