/*
 * Switches a holstered item's colliders to a non-blocking state and back. Store gathers grip-owned
 * colliders from the item and its parents and from every grip under the body, then walks all
 * colliders under the body. Grip-owned solid colliders become triggers and other solid ones are
 * disabled. The two arrays it returns are the only record of those changes, since Store and
 * Restore share no state, so the caller must keep them and pass them to Restore.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneMenu;

/// <summary>
/// Keeps a holstered item from obstructing reaches while it can still be grabbed.
/// Solid colliders are disabled, and only those that were enabled are remembered for
/// restoration; grip-owned solid colliders are turned into triggers instead; colliders
/// already in trigger mode are left alone.
/// </summary>
internal static class HolsterColliders
{
    public static void Store(Rigidbody body, GameObject item, out Collider[] disabled, out Collider[] madeTrigger)
    {
        System.Collections.Generic.List<Collider> disabledColliders = new System.Collections.Generic.List<Collider>();
        System.Collections.Generic.List<Collider> triggerColliders = new System.Collections.Generic.List<Collider>();
        disabled = null;
        madeTrigger = null;
        // With a null body both outputs stay null, which Restore treats as nothing to undo.
        if (body == null) return;

        // A set, so a collider listed by several grips is counted once.
        System.Collections.Generic.HashSet<Collider> gripOwned = new System.Collections.Generic.HashSet<Collider>();
        CollectGrips(item, true, gripOwned);
        // The item is searched upward and the body downward, so grips on either side of the
        // hierarchy are found.
        CollectGrips(body.gameObject, false, gripOwned);

        try
        {
            // Inactive children are included, so their colliders are changed too.
            foreach (Collider collider in body.gameObject.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null) continue;
                if (gripOwned.Contains(collider))
                {
                    if (!collider.isTrigger)
                    {
                        // Recorded only after the assignment succeeds, so Restore never flips a
                        // collider that was not changed here.
                        try { collider.isTrigger = true; triggerColliders.Add(collider); }
                        catch { }
                    }
                    continue;
                }

                // Colliders already in trigger mode stay exactly as the item had them.
                if (collider.isTrigger) continue;
                // Colliders that were already disabled are not recorded, so Restore will not
                // switch on a collider the item had turned off itself.
                if (collider.enabled) disabledColliders.Add(collider);
                try { collider.enabled = false; } catch { }
            }
        }
        catch { }

        // If the walk throws partway, the arrays still hold every change made before the failure,
        // so Restore can undo them.
        disabled = disabledColliders.ToArray();
        madeTrigger = triggerColliders.ToArray();
    }

    public static void Restore(Collider[] disabled, Collider[] madeTrigger)
    {
        // Either array may be null or contain destroyed colliders, and both cases are skipped.
        if (madeTrigger != null)
        {
            for (int i = 0; i < madeTrigger.Length; i++)
            {
                try { if (madeTrigger[i] != null) madeTrigger[i].isTrigger = false; }
                catch { }
            }
        }
        if (disabled != null)
        {
            for (int i = 0; i < disabled.Length; i++)
            {
                try { if (disabled[i] != null) disabled[i].enabled = true; }
                catch { }
            }
        }
    }

    private static void CollectGrips(GameObject root, bool includeParents, System.Collections.Generic.HashSet<Collider> result)
    {
        if (root == null) return;
        try
        {
            Grip[] grips = includeParents ? root.GetComponentsInParent<Grip>(true) : root.GetComponentsInChildren<Grip>(true);
            if (grips == null) return;
            foreach (Grip grip in grips) AddGrip(grip, result);
        }
        catch { }
    }

    private static void AddGrip(Grip grip, System.Collections.Generic.HashSet<Collider> result)
    {
        if (grip == null) return;
        bool added = false;
        try
        {
            Il2CppReferenceArray<Collider> colliders = grip.gripColliders;
            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null) continue;
                    result.Add(collider);
                    added = true;
                }
            }
            Il2CppReferenceArray<Collider> extras = grip.additionalGripColliders;
            if (extras != null)
            {
                for (int i = 0; i < extras.Length; i++)
                {
                    Collider collider = extras[i];
                    if (collider == null) continue;
                    result.Add(collider);
                    added = true;
                }
            }
            // With no colliders assigned, fall back to the grip's own collider.
            if (!added)
            {
                // Reached only when neither array contributed a non-null collider. The grip's own
                // object is checked before its children.
                Collider own = grip.GetComponent<Collider>();
                if (own == null) own = grip.GetComponentInChildren<Collider>(true);
                if (own != null) result.Add(own);
            }
        }
        catch { }
    }
}
