using System;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace BoneMenu;

/// <summary>
/// Fast-draw detection and taking for a holstered item.
///
/// Detection picks the closest free hand that is squeezing its grip near one of the
/// item's grips; taking hands the item to that hand through Grip.Snatch.
/// </summary>
internal static class HolsterDraw
{
    /// <summary>
    /// A hand's grip value must be at least this for the hand to count as squeezing.
    /// </summary>
    public const float GripThreshold = 0.55f;

    /// <summary>Every grip in the item's root/child hierarchy, or null if it has none.</summary>
    public static Grip[] Collect(GameObject item)
    {
        if (item == null) return null;
        System.Collections.Generic.List<Grip> found = new System.Collections.Generic.List<Grip>();
        // Both searches include the item itself. Add drops the duplicate.
        try { Add(item.GetComponentsInParent<Grip>(true), found); } catch { }
        try { Add(item.GetComponentsInChildren<Grip>(true), found); } catch { }
        // Returns null rather than an empty array when nothing is found.
        return found.Count > 0 ? found.ToArray() : null;
    }

    /// <summary>
    /// The closest free, grip-pressed hand within range of a holster grip.
    /// </summary>
    public static Hand FindHand(Hand left, Hand right, Grip[] grips, bool allowLeft, bool allowRight, float range, out Grip chosenGrip)
    {
        chosenGrip = null;
        Hand best = null;
        // Starting at range means grips farther than range never win. A grip at exactly range
        // still qualifies.
        float bestDistance = range;
        if (allowLeft) Consider(left, true, grips, ref best, ref chosenGrip, ref bestDistance);
        // The right hand is considered second and wins only if it is at least as close. On an
        // exact tie it replaces the left.
        if (allowRight) Consider(right, false, grips, ref best, ref chosenGrip, ref bestDistance);
        return best;
    }

    /// <summary>Forces the item into whichever hand the pull came from; true on success only.</summary>
    public static bool TrySnatch(Hand hand, Grip grip)
    {
        if (hand == null || grip == null) return false;
        try
        {
            // A hand already holding something is refused here too, since time may have passed
            // since FindHand.
            if (hand.HasAttachedObject()) return false;
            grip.Snatch(hand, false);
            return true;
        }
        catch (Exception ex)
        {
            Melon<Main>.Logger.Warning("Holster draw could not take the item: " + ex.Message);
            return false;
        }
    }

    private static void Consider(Hand hand, bool left, Grip[] grips, ref Hand best, ref Grip bestGrip, ref float bestDistance)
    {
        if (hand == null) return;
        // If the attachment check throws, the hand is treated as busy.
        try { if (hand.HasAttachedObject()) return; } catch { return; }
        if (AbilityHands.Grip(left) < GripThreshold) return;
        Transform palm = AbilityHands.Palm(hand);
        if (palm == null) return;
        float distance;
        Grip grip = NearestGrip(grips, palm.position, out distance);
        if (grip == null || distance > bestDistance) return;
        bestDistance = distance;
        bestGrip = grip;
        best = hand;
    }

    private static Grip NearestGrip(Grip[] grips, Vector3 handPoint, out float distance)
    {
        Grip best = null;
        distance = float.MaxValue;
        if (grips == null) return null;
        for (int i = 0; i < grips.Length; i++)
        {
            Grip grip = grips[i];
            if (grip == null) continue;
            Vector3 gripPoint;
            try { gripPoint = grip.transform.position; } catch { continue; }
            float d = Vector3.Distance(handPoint, gripPoint);
            // On equal distances the earlier grip in the array is kept.
            if (d >= distance) continue;
            distance = d;
            best = grip;
        }
        return best;
    }

    private static void Add(Grip[] grips, System.Collections.Generic.List<Grip> found)
    {
        if (grips == null) return;
        for (int i = 0; i < grips.Length; i++)
        {
            Grip grip = grips[i];
            if (grip != null && !found.Contains(grip)) found.Add(grip);
        }
    }
}
