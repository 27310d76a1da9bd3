/*
 * Reads controller buttons and thumbsticks for the abilities and collects the player's physics-rig
 * rigidbodies into a list the caller owns. Button reads swap sides first when the left-handed
 * preference is set, so abilities can always ask for the right-hand layout. Every input read
 * swallows exceptions and reports false or zero rather than throwing.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace BoneMenu
{
    /// <summary>Buttons the gesture abilities read.</summary>
    public enum JetpackButton { RightA, RightB, LeftX, LeftY }

    /// <summary>
    /// Input and body helpers shared by the gesture abilities.
    /// </summary>
    public static class AbilityInput
    {
        /// <summary>
        /// The button is mirrored before the switch, so a left-handed player asking for RightA is
        /// actually reading the left controller's A button. The left controller's X and Y are read
        /// through GetAButton and GetBButton.
        /// </summary>
        public static bool IsHeld(JetpackButton button)
        {
            try
            {
                if (Prefs.LeftHanded) button = Mirror(button);
                switch (button)
                {
                    case JetpackButton.RightA: return BoneLib.Player.RightController != null && BoneLib.Player.RightController.GetAButton();
                    case JetpackButton.RightB: return BoneLib.Player.RightController != null && BoneLib.Player.RightController.GetBButton();
                    case JetpackButton.LeftX:  return BoneLib.Player.LeftController  != null && BoneLib.Player.LeftController.GetAButton();
                    case JetpackButton.LeftY:  return BoneLib.Player.LeftController  != null && BoneLib.Player.LeftController.GetBButton();
                }
            }
            catch { }
            // Reached when a controller read throws, or when the enum value matches no case.
            return false;
        }

        /// <summary>
        /// Unlike IsHeld, the side is not mirrored here, so callers choose the stick directly.
        /// </summary>
        public static Vector2 Thumbstick(bool left)
        {
            try
            {
                BaseController c = left ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
                return c != null ? c.GetThumbStickAxis() : Vector2.zero;
            }
            catch { return Vector2.zero; }
        }

        /// <summary>
        /// Each side is mirrored by IsHeld, but B and Y simply swap with each other, so left-handed
        /// mode gives the same result.
        /// </summary>
        public static bool TopFaceButtonsHeld() =>
            IsHeld(JetpackButton.RightB) && IsHeld(JetpackButton.LeftY);

        private static JetpackButton Mirror(JetpackButton button)
        {
            switch (button)
            {
                case JetpackButton.RightA: return JetpackButton.LeftX;
                case JetpackButton.RightB: return JetpackButton.LeftY;
                case JetpackButton.LeftX:  return JetpackButton.RightA;
                case JetpackButton.LeftY:  return JetpackButton.RightB;
            }
            return button;
        }

        /// <summary>
        /// The list is cleared first, so a null rig, physics rig or selfRbs leaves it empty rather
        /// than holding the previous rig's bodies. Null entries are skipped.
        /// </summary>
        public static void CacheBody(RigManager rig, List<Rigidbody> bodies)
        {
            bodies.Clear();
            PhysicsRig physics = rig != null ? rig.physicsRig : null;
            if (physics == null || physics.selfRbs == null) return;

            var e = physics.selfRbs.GetEnumerator();
            while (e.MoveNext())
            {
                Rigidbody rb = e.Current;
                if (rb != null) bodies.Add(rb);
            }
        }
    }
}
