/*
 * Marks the local player as running this mod by setting a metadata key on the local player ID. Any
 * remote player whose ID carries that key with value "1" gets a floating text label above their
 * head. Tick must run every frame: it republishes the marker at most every three seconds, moves
 * each label above its head and turns it toward the main camera, then destroys labels of players
 * not found this frame. With the ShowModTags preference off, the marker is removed and every label
 * is destroyed; with no server, only the labels are cleared. Labels are keyed by each player's
 * small ID.
 */
using System;
using System.Collections.Generic;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    public static class ModPresenceTags
    {
        private const string MetadataKey = "telvania.presence";
        private static readonly Dictionary<byte, UiText> Labels = new Dictionary<byte, UiText>();
        /// <summary>
        /// Seen and Stale are cleared and refilled on every Tick.
        /// </summary>
        private static readonly HashSet<byte> Seen = new HashSet<byte>();
        private static readonly List<byte> Stale = new List<byte>();
        private static float _nextMetadataUpdate;
        /// <summary>
        /// This lets RemoveLocalMarker skip its work when no marker was ever written.
        /// </summary>
        private static bool _localMarkerPublished;

        public static void Tick()
        {
            if (!Prefs.ShowModTags)
            {
                RemoveLocalMarker();
                ClearLabels();
                return;
            }
            if (!NetworkInfo.HasServer) { ClearLabels(); return; }

            // The next time is set before the attempt, so a failure also waits. Example: at
            // Time.time 10.0 the marker is written and the next try is at 13.0.
            if (Time.time >= _nextMetadataUpdate)
            {
                _nextMetadataUpdate = Time.time + 3f;
                try
                {
                    var id = PlayerIDManager.LocalID;
                    if (id != null && id.IsValid && id.Metadata != null && id.Metadata.Metadata != null)
                    {
                        id.Metadata.Metadata.TrySetMetadata(MetadataKey, "1");
                        _localMarkerPublished = true;
                    }
                }
                catch (Exception e) { MelonLogger.Warning("Could not publish Alpha Clip presence: " + e.Message); }
            }

            Seen.Clear();
            Camera cam = null;
            // A null camera only skips the label rotation.
            try { cam = Camera.main; } catch { }

            try
            {
                foreach (var p in NetworkPlayer.Players)
                {
                    if (p == null || p.PlayerID == null || p.PlayerID.IsMe || !p.PlayerID.IsValid) continue;
                    byte id = p.PlayerID.SmallID;
                    // A player is added to Seen before the mod check. Players without the mod lose
                    // their label just below, so the stale pass only handles players who have
                    // left.
                    Seen.Add(id);
                    string value;
                    bool hasMod = p.PlayerID.Metadata != null && p.PlayerID.Metadata.Metadata != null &&
                                  p.PlayerID.Metadata.Metadata.TryGetMetadata(MetadataKey, out value) && value == "1";
                    if (!hasMod || p.RigRefs == null || !p.RigRefs.IsValid || p.RigRefs.Head == null)
                    {
                        RemoveLabel(id);
                        continue;
                    }
                    UiText label;
                    // A label is rebuilt if its entry or its GameObject is gone, for example after
                    // a scene change destroyed it.
                    if (!Labels.TryGetValue(id, out label) || label == null || label.Go == null)
                    {
                        label = UiText.Create(p.RigRefs.Head, "ALPHA CLIP", 0f, 0.28f, 0.42f, 0.075f, 0f, 3050, Color.white);
                        // The label is detached while keeping its world position and its scale is
                        // reset; after that, its position is set every frame from the head.
                        label.Go.transform.SetParent(null, true);
                        label.Go.transform.localScale = Vector3.one;
                        label.Go.name = "AlphaClipPresence_" + id;
                        Labels[id] = label;
                    }
                    var head = p.RigRefs.Head;
                    label.Go.transform.position = head.position + Vector3.up * 0.28f;
                    if (cam != null)
                    {
                        var toCam = cam.transform.position - label.Go.transform.position;
                        // This guard avoids normalizing a near-zero vector when the camera is at
                        // the label. The extra 180° turn about the vertical axis reverses the look
                        // rotation, which points toward the camera.
                        if (toCam.sqrMagnitude > 0.001f)
                            label.Go.transform.rotation = Quaternion.LookRotation(toCam.normalized, cam.transform.up) * Quaternion.Euler(0f, 180f, 0f);
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Could not update Alpha Clip presence tags: " + e.Message); }

            // Stale IDs are collected first because Labels cannot be changed while it is being
            // enumerated. If the loop above threw partway, players it had not reached are missing
            // from Seen, so their labels are removed here.
            Stale.Clear();
            foreach (var kv in Labels)
                if (!Seen.Contains(kv.Key)) Stale.Add(kv.Key);
            for (int i = 0; i < Stale.Count; i++) RemoveLabel(Stale[i]);
        }

        public static void ApplyPrivacy()
        {
            // Resetting the timer makes the next Tick republish the marker at once.
            _nextMetadataUpdate = 0f;
            if (!Prefs.ShowModTags)
            {
                RemoveLocalMarker();
                ClearLabels();
            }
        }

        public static void OnSceneChanged()
        {
            ClearLabels();
            _nextMetadataUpdate = 0f;
        }

        private static void RemoveLocalMarker()
        {
            if (!_localMarkerPublished) return;
            try
            {
                var id = PlayerIDManager.LocalID;
                if (id != null && id.IsValid && id.Metadata != null && id.Metadata.Metadata != null)
                    id.Metadata.Metadata.TryRemoveMetadata(MetadataKey);
            }
            catch { }
            // The flag is cleared even when removal threw or the local ID was invalid.
            _localMarkerPublished = false;
        }

        private static void RemoveLabel(byte id)
        {
            UiText label;
            if (!Labels.TryGetValue(id, out label)) return;
            // The entry is removed before the GameObject is destroyed, so a missing or already
            // destroyed label still leaves the dictionary.
            Labels.Remove(id);
            if (label != null && label.Go != null) UnityEngine.Object.Destroy(label.Go);
        }

        private static void ClearLabels()
        {
            if (Labels.Count == 0) return;
            foreach (var label in Labels.Values)
                if (label != null && label.Go != null) UnityEngine.Object.Destroy(label.Go);
            Labels.Clear();
        }
    }
}
