using MelonLoader;
using UnityEngine;
using LabFusion;
using Il2CppSLZ.Marrow;

// Sizes the menu and gun label to the player.
//
// LabFusion.Player.LocalAvatar gives the height the player set for their
// avatar. The RigManager avatar height is the fallback in case LabFusion
// gives no usable value.
//
// The factor smooths toward height / 1.76, clamped. Reads fail soft.
namespace BoneMenu
{
    public static class BodyScale
    {
        public static float Factor = 1f;
        private static float _target = 1f;
        private static float _lastLogged = 1f;

        public static void Update(RigManager rig, float dt)
        {
            if (!Settings.ScaleMenuWithHeight)
            {
                // With scaling off the factor jumps straight to 1, with no smoothing.
                Factor = 1f;
                return;
            }
            try
            {
                float fusionH = 0f;
                try { fusionH = LabFusion.Player.LocalAvatar.AvatarHeight; } catch { }

                float gameH = rig != null && rig.avatar != null ? rig.avatar.height : 0f;

                float h = fusionH;
                // A LabFusion height under 0.1 m, or a failed read left at 0, counts as no
                // reading, so the game avatar height is used instead.
                if (h < 0.1f) h = gameH;

                // If neither source gives at least 0.1 m, _target keeps its last value, so the
                // menu holds its size instead of snapping back to 1.
                if (h >= 0.1f)
                {
                    // Example: 1.76 m gives 1.0 and 0.88 m gives 0.5. Anything above 10.56 m
                    // clamps to 6.
                    _target = Mathf.Clamp(h / Settings.ReferenceHeight, 0.25f, 6f);
                }

                // Frame-rate independent smoothing toward the target.
                Factor = Mathf.Lerp(Factor, _target, 1f - Mathf.Exp(-6f * dt));

                // Log when the target moves, so the height reading is visible.
                if (Mathf.Abs(_target - _lastLogged) > 0.05f)
                {
                    _lastLogged = _target;
                    Melon<Main>.Logger.Msg("[debug] body size: LabFusion height " + h.ToString("F2")
                        + " m, game avatar height " + gameH.ToString("F2") + " m, menu factor " + _target.ToString("F2"));
                }
            }
            catch { }
        }
    }
}
