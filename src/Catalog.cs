using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppInterop.Runtime;

namespace BoneMenu
{
    /// <summary>
    /// One crate found by a scan. Crate is set only for spawnables and is null for avatars.
    /// </summary>
    public class CatalogEntry
    {
        public string Title;
        public string Barcode;
        public string Category;
        public bool Redacted;

        // Filled in at scan time so spawning one never has to re-find it.
        public SpawnableCrate Crate;
    }

    // Reads barcodes in small slices across frames: one pass over a warehouse
    // with thousands of crates was a visible hitch.
    public static class Catalog
    {
        public static List<CatalogEntry> Avatars = new List<CatalogEntry>();
        public static List<CatalogEntry> Spawnables = new List<CatalogEntry>();

        // Bumps every time the lists change, so the display knows when to rebuild.
        public static int Version;

        // True while a pass over the warehouse is still running.
        public static bool Scanning;

        // Set when a new read is wanted; the next tick starts it.
        public static bool Dirty;

        /// <summary>
        /// At 40 crates a tick, a warehouse of 4000 crates takes 100 ticks to read.
        /// </summary>
        private const int CratesPerFrame = 40;

        private static Il2CppSystem.Collections.Generic.List<Crate> _crates;
        private static int _index;
        private static List<CatalogEntry> _newAvatars;
        private static List<CatalogEntry> _newSpawnables;

        // Starts a fresh read on a later tick; the old lists stay until it finishes.
        public static void RequestScan()
        {
            // Clearing Scanning drops any pass in progress together with its partial lists. The
            // published lists stay until a new pass finishes.
            Scanning = false;
            _crates = null;
            _newAvatars = null;
            _newSpawnables = null;
            Dirty = true;
        }

        public static void InvalidateView()
        {
            // Makes the display rebuild without reading the warehouse again.
            Version++;
        }

        public static void Tick()
        {
            try
            {
                // A running pass keeps using its own crate list and does not check the warehouse
                // again.
                if (Scanning)
                {
                    ScanStep();
                    return;
                }
                var wh = AssetWarehouse.Instance;
                // With no warehouse yet, Dirty stays set and the request waits.
                if (wh == null) return;
                if (Dirty) Start(wh);
            }
            catch (Exception e)
            {
                // A failure ends the pass and drops the request. Nothing retries until RequestScan
                // is called again.
                Scanning = false;
                Dirty = false;
                Melon<Main>.Logger.Error("Reading the barcodes failed: " + e);
            }
        }

        private static void Start(AssetWarehouse wh)
        {
            // Cleared first and set again only for an empty warehouse, so the read is retried
            // every tick until crates exist.
            Dirty = false;
            // Nothing registered yet.
            if (wh.CrateCount() <= 0)
            {
                Dirty = true;// ask again once crates exist
                return;
            }
            _crates = wh.GetCrates();
            _index = 0;
            _newAvatars = new List<CatalogEntry>();
            _newSpawnables = new List<CatalogEntry>();
            Scanning = true;
            Melon<Main>.Logger.Msg("[debug] reading barcodes: " + _crates.Count + " crates to check");
        }

        private static void ScanStep()
        {
            int end = Math.Min(_index + CratesPerFrame, _crates.Count);
            while (_index < end)
            {
                var crate = _crates[_index];
                // Advanced before any continue, so a skipped crate is never visited twice.
                _index++;
                if (crate == null) continue;

                // Redacted crates are kept, flagged on the entry.
                bool redacted = crate.Redacted;
                bool isAvatar = crate.TryCast<AvatarCrate>() != null;
                // Avatar is tested first, so a crate that casts to both types is listed only as an
                // avatar.
                bool isSpawnable = !isAvatar && crate.TryCast<SpawnableCrate>() != null;
                if (!isAvatar && !isSpawnable) continue;

                string barcode = crate.Barcode.ID;
                if (string.IsNullOrEmpty(barcode)) continue;

                string title = crate.Title;
                if (string.IsNullOrWhiteSpace(title))
                {
                    // Blank title: fall back to the last barcode segment.
                    int dot = barcode.LastIndexOf('.');
                    // Example: "a.b.Gun" gives "Gun". "a.b." ends in a dot, so the whole barcode
                    // is used.
                    title = dot >= 0 && dot < barcode.Length - 1 ? barcode.Substring(dot + 1) : barcode;
                }
                string category = "Other";
                // If the pallet read throws, the category stays "Other".
                try
                {
                    Pallet pal = crate.Pallet;
                    if (pal != null && !string.IsNullOrWhiteSpace(pal.Title))
                        category = pal.Title.Trim();
                }
                catch { }
                var entry = new CatalogEntry
                {
                    Title = title.Trim(),
                    Barcode = barcode,
                    Category = category,
                    Redacted = redacted,
                    Crate = isSpawnable ? crate.TryCast<SpawnableCrate>() : null
                };
                if (isAvatar) _newAvatars.Add(entry);
                else _newSpawnables.Add(entry);
            }

            // Crates are left over, so the next tick continues from _index.
            if (_index < _crates.Count) return;

            // Finish.
            Comparison<CatalogEntry> sort = (a, b) =>
                string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            _newAvatars.Sort(sort);
            _newSpawnables.Sort(sort);

            // The lists are replaced whole and never changed afterwards, so a reader holding the
            // old list keeps a complete one.
            Avatars = _newAvatars;
            Spawnables = _newSpawnables;
            // Bumped after the swap, so a display that rebuilds on a new Version sees the new
            // lists.
            Version++;
            Scanning = false;
            _crates = null;
            Melon<Main>.Logger.Msg("Barcodes read: " + Avatars.Count + " avatars, " + Spawnables.Count + " spawnables.");
        }
    }
}
