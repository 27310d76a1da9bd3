/*
 * Saves and restores up to four loadouts of items held in the player's native body holsters.
 * SaveSlot records, for each active holster that holds an item, its index in bodySlots, its
 * container name and the item's spawnable barcode, then writes every slot as one encoded string to
 * a MelonPreferences entry. Load must run first: it creates that entry and decodes it, and until
 * then Persist does nothing. ApplySlot plans a target holster for each available item, drops
 * whatever the holsters currently hold, then spawns each item at its holster and inserts it in the
 * spawn callback.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    internal static class Loadouts
    {
        /// <summary>
        /// SlotCount sets the size of Data and the number of slots that Encode writes and Decode
        /// reads.
        /// </summary>
        public const int SlotCount = 4;
        /// <summary>
        /// Every slot starts with its own empty list, so Data[slot] is never null for an index in
        /// range.
        /// </summary>
        private static readonly List<Entry>[] Data = CreateData();

        private static List<Entry>[] CreateData()
        {
            var result = new List<Entry>[SlotCount];
            for (int i = 0; i < SlotCount; i++) result[i] = new List<Entry>();
            return result;
        }

        private static MelonPreferences_Category _category;
        private static MelonPreferences_Entry<string> _saved;
        public static int SelectedSlot;
        /// <summary>
        /// SlotIndex is the holster's position in bodySlots at save time, and SlotName is the
        /// container name FindSlot uses to find it again.
        /// </summary>
        private sealed class Entry { public int SlotIndex; public string SlotName; public string Barcode; }

        public static void Load()
        {
            // Later calls return early, so saved data is decoded only once per session.
            if (_saved != null) return;
            _category = MelonPreferences.CreateCategory("telvania_loadouts");
            // The default is an empty string, which Decode turns into four empty slots.
            _saved = _category.CreateEntry("SavedLoadouts", "");
            Decode(_saved.Value);
        }

        /// <summary>
        /// An out-of-range slot reports 0 items instead of throwing.
        /// </summary>
        public static int Count(int slot) => slot >= 0 && slot < SlotCount ? Data[slot].Count : 0;

        public static bool SaveSlot(int slot, RigManager rig)
        {
            if (slot < 0 || slot >= SlotCount) return false;
            var slots = BodySlots(rig);
            if (slots == null)
            {
                Melon<Main>.Logger.Warning("Loadout save skipped: the player body and native holsters are not ready.");
                return false;
            }
            // The old entries are cleared only after the body check succeeds, so a failed save
            // keeps the previous loadout, while a save with no holstered items leaves the slot
            // empty.
            Data[slot].Clear();
            for (int i = 0; i < slots.Length; i++)
            {
                var container = slots[i];
                var receiver = ReceiverOf(container);
                // Inactive holsters are skipped, but i still advances, so saved indexes keep
                // matching positions in bodySlots.
                if (receiver == null || !receiver.isActiveAndEnabled) continue;
                var host = HostIn(receiver);
                string barcode = BarcodeOf(host != null ? host.gameObject : null);
                // Holstered objects without a Poolee or crate barcode cannot be respawned, so they
                // are not saved.
                if (string.IsNullOrEmpty(barcode)) continue;
                Data[slot].Add(new Entry { SlotIndex = i, SlotName = ContainerName(container, i), Barcode = barcode });
            }
            // The slot is persisted even when it ends up with zero entries.
            Persist();
            Melon<Main>.Logger.Msg("Loadout " + (slot + 1) + " saved with " + Data[slot].Count + " native holster item(s).");
            return true;
        }

        public static bool ApplySlot(int slot, RigManager rig)
        {
            if (slot < 0 || slot >= SlotCount || rig == null) return false;
            if (Data[slot].Count == 0)
            { Melon<Main>.Logger.Warning("Loadout " + (slot + 1) + " is empty."); return false; }
            var slots = BodySlots(rig);
            if (slots == null)
            {
                Melon<Main>.Logger.Warning("Loadout load skipped: the player body and native holsters are not ready.");
                return false;
            }

            // Targets are planned before anything is dropped, so a loadout with no usable items
            // returns early and leaves the current holsters untouched.
            var planned = new List<KeyValuePair<InventorySlotReceiver, Entry>>();
            for (int i = 0; i < Data[slot].Count; i++)
            {
                var entry = Data[slot][i];
                if (string.IsNullOrEmpty(entry.Barcode)) continue;
                // Items whose crate is no longer in the AssetWarehouse are skipped one by one
                // without aborting the rest.
                if (!IsAvailable(entry.Barcode))
                {
                    Melon<Main>.Logger.Warning("Loadout " + (slot + 1) + " skipped missing item: " + entry.Barcode);
                    continue;
                }
                var target = FindSlot(slots, entry);
                if (target == null)
                {
                    Melon<Main>.Logger.Warning("Loadout " + (slot + 1) + " could not find native slot: " + entry.SlotName);
                    continue;
                }
                planned.Add(new KeyValuePair<InventorySlotReceiver, Entry>(target, entry));
            }
            if (planned.Count == 0)
            {
                Melon<Main>.Logger.Warning("Loadout " + (slot + 1) + " has no available native holster items.");
                return false;
            }

            // Clear occupied holsters first; the planned receiver reference lets each spawn callback
            // target its original slot.
            for (int i = 0; i < slots.Length; i++)
            {
                // Every occupied active holster is emptied, including holsters that the loadout
                // does not refill.
                var receiver = ReceiverOf(slots[i]);
                if (receiver == null || !receiver.isActiveAndEnabled || HostIn(receiver) == null) continue;
                try { receiver.DropWeapon(); }
                catch (Exception ex) { Melon<Main>.Logger.Warning("Loadout could not drop native holster slot " + (i + 1) + ": " + ex.Message); }
            }

            // Counts spawn requests, not finished inserts, because each insert happens later in
            // its spawn callback.
            int requested = 0;
            for (int i = 0; i < planned.Count; i++)
            {
                var target = planned[i].Key;
                var entry = planned[i].Value;
                // The item spawns at the target holster's current pose, read when the request is
                // made.
                var position = target.transform.position;
                var rotation = target.transform.rotation;
                // target and entry are declared inside the loop, so each callback captures its own
                // pair rather than the last one.
                Actions.Spawn(entry.Barcode, position, rotation, null, delegate(GameObject go)
                {
                    if (go == null) return;
                    InteractableHost host = null;
                    // GetComponentInParent also accepts a host on a parent of the spawned object;
                    // a lookup exception leaves host null.
                    try { host = go.GetComponentInParent<InteractableHost>(); } catch { }
                    if (host == null)
                    {
                        Melon<Main>.Logger.Warning("Loadout item has no InteractableHost: " + entry.Barcode);
                        return;
                    }
                    try
                    {
                        // Empty the slot again before inserting the spawned item.
                        if (target.GetHost() != null) target.DropWeapon();
                        // A refused insert is only logged; the spawned item stays where it
                        // appeared.
                        if (!target.InsertInSlot(host))
                            Melon<Main>.Logger.Warning("Loadout could not insert " + entry.Barcode + " into native slot " + entry.SlotName + ".");
                    }
                    catch (Exception ex) { Melon<Main>.Logger.Warning("Loadout insert failed for " + entry.Barcode + ": " + ex.Message); }
                });
                requested++;
            }
            Melon<Main>.Logger.Msg("Loadout " + (slot + 1) + " loaded: " + requested + " native holster item(s) requested.");
            // True means at least one spawn was requested; the inserts that follow may still fail
            // and are only logged.
            return requested > 0;
        }

        /// <summary>
        /// Returns null when the rig or its inventory is missing or throws, which callers treat as
        /// the body not being ready.
        /// </summary>
        private static Il2CppReferenceArray<SlotContainer> BodySlots(RigManager rig)
        {
            try { return rig != null && rig.inventory != null ? rig.inventory.bodySlots : null; }
            catch { return null; }
        }

        /// <summary>
        /// Prefers inventorySlotReceiver and falls back to _inventorySlot when that field is null
        /// or throws.
        /// </summary>
        private static InventorySlotReceiver ReceiverOf(SlotContainer container)
        {
            if (container == null) return null;
            try { if (container.inventorySlotReceiver != null) return container.inventorySlotReceiver; }
            catch { }
            try { return container._inventorySlot; }
            catch { return null; }
        }

        private static string ContainerName(SlotContainer container, int index)
        {
            string name = "";
            try { name = container.name; }
            catch { }
            // An empty or unreadable name becomes "Slot " plus the index, for example "Slot 2" for
            // index 2; saving and FindSlot both use this, so fallback names still compare equal.
            return string.IsNullOrEmpty(name) ? "Slot " + index : name;
        }

        private static InteractableHost HostIn(InventorySlotReceiver slot)
        {
            if (slot == null) return null;
            try
            {
                // Tries the slotted weapon's interactableHost first, then casts the slot's GetHost
                // result; either failure moves on or returns null.
                var weapon = slot._slottedWeapon;
                if (weapon != null && weapon.interactableHost != null) return weapon.interactableHost;
            }
            catch { }
            try { var grip = slot.GetHost(); return grip != null ? grip.TryCast<InteractableHost>() : null; }
            catch { return null; }
        }

        /// <summary>
        /// Searches in three steps: the saved index if its name still matches, then any active
        /// holster with the same name ignoring case, then the saved index whatever its name. For
        /// example, an entry saved at index 3 as "SideLf" goes to index 1 if index 1 is now the
        /// holster named "SideLf".
        /// </summary>
        private static InventorySlotReceiver FindSlot(Il2CppReferenceArray<SlotContainer> slots, Entry entry)
        {
            if (slots == null) return null;
            if (entry.SlotIndex >= 0 && entry.SlotIndex < slots.Length)
            {
                var container = slots[entry.SlotIndex];
                var directReceiver = ReceiverOf(container);
                if (directReceiver != null && directReceiver.isActiveAndEnabled && string.Equals(ContainerName(container, entry.SlotIndex), entry.SlotName, StringComparison.OrdinalIgnoreCase))
                    return directReceiver;
            }
            for (int i = 0; i < slots.Length; i++)
            {
                var container = slots[i];
                var receiver = ReceiverOf(container);
                if (receiver == null || !receiver.isActiveAndEnabled) continue;
                if (string.Equals(ContainerName(container, i), entry.SlotName, StringComparison.OrdinalIgnoreCase)) return receiver;
            }
            if (entry.SlotIndex >= 0 && entry.SlotIndex < slots.Length)
            {
                var fallback = ReceiverOf(slots[entry.SlotIndex]);
                if (fallback != null && fallback.isActiveAndEnabled) return fallback;
            }
            return null;
        }

        /// <summary>
        /// Reads the crate barcode from a Poolee on the object or one of its parents; any missing
        /// link or exception yields "", which callers treat as no item.
        /// </summary>
        public static string BarcodeOf(GameObject go)
        {
            if (go == null) return "";
            try
            {
                var poolee = go.GetComponent<Poolee>();
                if (poolee == null) poolee = go.GetComponentInParent<Poolee>();
                if (poolee == null) return "";
                var crate = poolee.SpawnableCrate;
                if (crate == null) return "";
                return crate.Barcode.ID ?? "";
            }
            catch { return ""; }
        }

        public static bool IsAvailable(string barcode)
        {
            if (string.IsNullOrEmpty(barcode)) return false;
            try
            {
                // A missing AssetWarehouse instance or an exception counts as unavailable.
                return AssetWarehouse.Instance != null && AssetWarehouse.Instance.HasCrate(new Barcode(barcode));
            }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing before Load has created the entry; otherwise it stores the encoded string
        /// and saves all MelonPreferences.
        /// </summary>
        private static void Persist()
        {
            if (_saved == null) return;
            _saved.Value = Encode();
            MelonPreferences.Save();
        }

        /// <summary>
        /// Slots are joined with '|', entries with ';', and each entry is
        /// "index:base64(name):base64(barcode)". Base64 output never contains these separators, so
        /// names and barcodes cannot break parsing. Example: index 0, name "A", barcode "B" gives
        /// "0:QQ==:Qg==", and four empty slots give "|||".
        /// </summary>
        private static string Encode()
        {
            var slots = new string[SlotCount];
            for (int s = 0; s < SlotCount; s++)
            {
                var encoded = new List<string>(Data[s].Count);
                for (int i = 0; i < Data[s].Count; i++)
                {
                    var item = Data[s][i];
                    encoded.Add(item.SlotIndex + ":" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(item.SlotName ?? "")) + ":" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(item.Barcode ?? "")));
                }
                slots[s] = string.Join(";", encoded);
            }
            return string.Join("|", slots);
        }

        private static void Decode(string value)
        {
            // All slots are cleared first, so decoding replaces the current data instead of adding
            // to it.
            for (int i = 0; i < SlotCount; i++) Data[i].Clear();
            if (string.IsNullOrEmpty(value)) return;
            var slots = value.Split('|');
            // Segments past SlotCount are ignored, and missing trailing segments leave those slots
            // empty.
            for (int s = 0; s < SlotCount && s < slots.Length; s++)
            {
                foreach (var encoded in slots[s].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int firstColon = encoded.IndexOf(':');
                    int secondColon = firstColon >= 0 ? encoded.IndexOf(':', firstColon + 1) : -1;
                    // Skips entries with an empty index or empty name segment, a missing second
                    // colon, or an index that is not an integer.
                    if (firstColon <= 0 || secondColon <= firstColon + 1 || !int.TryParse(encoded.Substring(0, firstColon), out int parsedIndex)) continue;
                    try
                    {
                        string parsedName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Substring(firstColon + 1, secondColon - firstColon - 1)));
                        string parsedBarcode = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Substring(secondColon + 1)));
                        // Invalid Base64 is dropped by the catch below and an empty barcode is
                        // skipped, so one bad entry never stops the others from loading.
                        if (!string.IsNullOrEmpty(parsedBarcode))
                            Data[s].Add(new Entry { SlotIndex = parsedIndex, SlotName = parsedName, Barcode = parsedBarcode });
                    }
                    catch { }
                }
            }
        }
    }
}
