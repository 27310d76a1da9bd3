using Il2CppSLZ.Marrow;
using LabFusion.Player;
using MelonLoader;

namespace BoneMenu;

/// <summary>
/// After a level restart the game resets your avatar to one of its own. Lets you
/// put yours back: either the last avatar you wore, or the first one seen.
/// </summary>
public static class AvatarMemory
{
    public static bool KeepOnRestart = true;

    /// <summary>The first avatar seen.</summary>
    private static string _original;

    /// <summary>The avatar in use, without the fix's own swaps.</summary>
    private static string _last;

    /// <summary>What the fix last put on, so an avatar chosen by hand isn't undone.</summary>
    private static string _appliedByUs;

    private static RigManager _rig;
    /// <summary>
    /// Negative means no restore is pending.
    /// </summary>
    private static float _restoreAt = -1f;

    private static bool _retried;

    private static float _quietUntil;
    private static float _nextPoll;

    /// <summary>
    /// Ticked every frame. A new rig means the level was (re)loaded: the avatar is
    /// restored after a delay, then once more, and the current avatar is polled
    /// afterwards.
    /// </summary>
    public static void Tick(RigManager rig)
    {
        if (rig == null) return;
        var now = UnityEngine.Time.time;
        if (rig != _rig)
        {
            _rig = rig;
            // Example: a rig seen at t=10 restores at 12.5, again at 15.5, and polling resumes at
            // 17.5.
            _restoreAt = now + Settings.AvatarRestoreDelay;
            _retried = false;
            // Polling stays off until both restores have run, so the game's reset avatar is never
            // recorded as the last one worn.
            _quietUntil = float.MaxValue;
        }

        if (_restoreAt >= 0f && now >= _restoreAt)
        {
            _restoreAt = -1f;
            Restore();
            if (!_retried)
            {
                _retried = true;
                _restoreAt = now + 3f;
                return;
            }
            _quietUntil = now + 2f;
            return;
        }

        if (now < _quietUntil) return;
        if (now < _nextPoll) return;
        _nextPoll = now + 0.5f;

        var current = Current();
        if (string.IsNullOrEmpty(current)) return;
        if (_original == null) _original = current;
        // Skipping the fix's own swap keeps _last on avatars chosen elsewhere. Once another avatar
        // is worn the marker is cleared, so picking the restored one again by hand is recorded.
        if (current != _appliedByUs) { _last = current; _appliedByUs = null; }
    }

    private static void Restore()
    {
        var current = Current();
        if (string.IsNullOrEmpty(current)) return;

        if (_original == null)
        {
            _original = current;
            _last = current;
            return;
        }

        // Another mod sets its own avatar.
        try
        {
            // If reading the override fails, the error is ignored and the restore goes ahead.
            if (!string.IsNullOrWhiteSpace(LocalAvatar.AvatarOverride)) return;
        }
        catch { }

        var target = KeepOnRestart ? _last : _original;
        if (string.IsNullOrEmpty(target) || target == current) return;

        // Set before the swap, so the next poll doesn't take it for an avatar picked by hand.
        _appliedByUs = target;
        Melon<Main>.Logger.Msg(
            $"[debug] level restarted: game gave you {current}, switching you to {target}"
            + (KeepOnRestart ? " (keep)" : " (original)"));
        Actions.SwapAvatar(target);
    }

    private static string Current()
    {
        try { return LocalAvatar.AvatarBarcode; } catch { return null; }
    }
}
