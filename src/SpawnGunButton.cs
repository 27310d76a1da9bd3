using BoneLib;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    /// Sorts presses of the Y button into tap, hold or chord. Poll() works
    /// once per frame, so any number of callers may call it in the same frame.
    public static class SpawnGunButton
    {
        private static bool _wasDown;
        private static bool _hold;
        private static bool _chord;
        private static float _downAt;
        private static bool _tapPending;
        private static bool _tapConsumed;   // a movement ability used this release (debug only)
        public static bool Held { get; private set; }
        public static bool HoldActive { get; private set; }

        /// True ONLY on the frame a press ended as a tap (short, gun active,
        /// menu closed). Every other release (hold, chord, gun off, menu
        /// open) leaves it false. Cleared at the start of each poll.
        public static bool TapThisFrame { get; private set; }

        // duration of the last Y press that ended, whatever its type — analysis
        public static float LastPressDuration { get; private set; }

        /// Marks this frame's tap as used by a movement ability and logs who used it.
        public static void ConsumeTap(string consumer)
        {
            if (!TapThisFrame) return;
            _tapConsumed = true;
            Melon<Main>.Logger.Msg("[debug] Y gesture consumed by " + consumer + " (" + LastPressDuration.ToString("F3") + "s tap).");
        }

        // frame of the last poll; later calls in the same frame do nothing
        private static int _polledFrame = -1;

        public static void Poll()
        {
            // Guards the per-frame state below. A second call in the same frame would clear
            // TapThisFrame before callers read it, and it would miss the edges because _wasDown
            // already equals down.
            if (_polledFrame == Time.frameCount) return;
            _polledFrame = Time.frameCount;
            // Reports the previous frame's tap before its flags are cleared, so every tap ends up
            // either consumed or logged as unused.
            if (_tapPending && !_tapConsumed)
                Melon<Main>.Logger.Msg("[debug] Y gesture: TAP had no Backflip/Dash consumer.");
            _tapPending = false;
            _tapConsumed = false;
            TapThisFrame = false;
            bool down = ReadLeftTop(), other = ReadRightTop();
            Held = down;

            // Press edge. The other button already being down at this moment makes the press a
            // chord from the start.
            if (down && !_wasDown) { _downAt = Time.time; _hold = false; _chord = other; }
            // Pressing the other button at any point during the press also turns it into a chord.
            // The chord flag stays until release.
            if (down && other) _chord = true;
            // Hold threshold is 0.3 s. A press starting at 10.00 s becomes a hold on the first
            // polled frame at or after 10.30 s.
            if (down && !_hold && Time.time - _downAt >= Settings.SpawnGunHoldSeconds) _hold = true;

            // Release edge. The duration is measured between polled frames, so it is accurate to
            // one frame.
            if (!down && _wasDown)
            {
                LastPressDuration = Time.time - _downAt;
                // Chord wins over hold, and hold wins over tap.
                string kind = _chord ? "CHORD" : _hold ? "HOLD" : "TAP";
                string reason = _chord ? "B+Y, VR headset"
                    : _hold ? (!ThighSpawnGunAbility.Active ? "spawn gun off" : (MenuSet.IsAnyOpen ? "hold while menu open" : "spawn gun hold"))
                    : (MenuSet.IsAnyOpen ? "tap suppressed by open menu" : (!ThighSpawnGunAbility.Active ? "gun off; legacy press path" : "movement tap"));
                Melon<Main>.Logger.Msg("[debug] Y gesture: " + LastPressDuration.ToString("F3") + "s -> " + kind + " (" + reason + ")");
            }

            // A tap only becomes "consumed" once something confirms it — performing
            // a movement move calls ConsumeTap. The tap is set on the release frame only.
            if (!down) { if (_wasDown && !_hold && !_chord && ThighSpawnGunAbility.Active && !MenuSet.IsAnyOpen) { TapThisFrame = true; _tapPending = true; } _hold = false; _chord = false; }
            // A chord held past the threshold also reports HoldActive.
            HoldActive = down && _hold;
            // Must stay last, because the press and release edges above compare against the
            // previous frame's value.
            _wasDown = down;
        }

        // B button (top face button) of the left controller
        private static bool ReadLeftTop()
        {
            // A failed read counts as not pressed, which can end a press early.
            try
            {
                return Player.LeftController != null && Player.LeftController.GetBButton();
            }
            catch { return false; }
        }

        // B button (top face button) of the right controller
        private static bool ReadRightTop()
        {
            try
            {
                return Player.RightController != null && Player.RightController.GetBButton();
            }
            catch { return false; }
        }
    }
}
