/*
 * Builds a BoneLib page under the root page with two display-only lines (status and barcode count)
 * and toggles and buttons that either write Prefs or call the callbacks the caller passes to
 * Create. The status, catalog and spawn-gun elements are kept in static fields so the setters can
 * change them later, and each setter returns at once if Create has not run yet. SetStatus skips
 * text it has already shown, and every update catches and logs its own exceptions instead of
 * throwing.
 */
using BoneLib.BoneMenu;
using UnityEngine;
using MelonLoader;

// The BoneMenu page: status line, catalog count, and controls that never
// change as you navigate, so they cannot drift.
namespace BoneMenu
{
    public static class BoneLibPage
    {
        private static readonly Color Blue = new Color(0.2f, 0.55f, 1f, 1f);
        private static readonly Color Green = new Color(0.3f, 1f, 0.4f, 1f);
        private static readonly Color Yellow = new Color(1f, 0.9f, 0.2f, 1f);

        private static FunctionElement _status;
        private static FunctionElement _catalog;
        private static BoolElement _spawnGunStickScroll;
        private static string _lastText;

        public static void Create(ChestBall ball, System.Action toggleMenuNow, System.Action<bool> setMenuEnabled, System.Action resetFont)
        {
            var page = Page.Root.CreatePage("telvania", Blue, 0, true);
            _status = page.CreateFunction("Status: loaded, waiting for a level", Yellow, delegate { });
            // Cleared on each Create so the first SetStatus on the new page always writes, even if
            // its text matches what the old page last showed.
            _lastText = null;
            _catalog = page.CreateFunction("Barcodes: not read yet", Blue, delegate { });
            page.CreateBool("Chest ball", Color.cyan, ball.Enabled, (bool v) => { ball.Enabled = v; });
            page.CreateBool("Menu enabled", Green, Prefs.MenuEnabled, (bool v) => { setMenuEnabled(v); });
            // The element is kept so SyncSpawnGunStickScroll can move the toggle when the setting
            // is changed somewhere else.
            _spawnGunStickScroll = page.CreateBool("Spawn gun stick scroll", Yellow, Prefs.SpawnGunThumbstickScroll, (bool v) => {
                Prefs.SpawnGunThumbstickScroll = v;
                Prefs.Save();
            });
            page.CreateFunction("Open / close menu now", Color.white, delegate { toggleMenuNow(); });
            page.CreateFunction("Reset Font", Yellow, delegate { resetFont(); });
        }

        // Push a changed value to the native menu bool.
        public static void SyncSpawnGunStickScroll(bool enabled)
        {
            if (_spawnGunStickScroll == null) return;
            try
            {
                // An equal value returns without writing to the element.
                if (_spawnGunStickScroll.Value != enabled)
                {
                    _spawnGunStickScroll.Value = enabled;
                }
            }
            catch (System.Exception e)
            {
                Melon<Main>.Logger.Warning("Could not sync the spawn-gun stick setting: " + e.Message);
            }
        }

        // The barcode read only finishes once crates have streamed in over
        // several frames. The display calls this again when it finishes.
        public static void SetCatalog(string text)
        {
            if (_catalog == null) return;
            try
            {
                _catalog.ElementName = text;
            }
            catch (System.Exception e)
            {
                Melon<Main>.Logger.Warning("Could not update the barcode line: " + e.Message);
            }
        }

        public static void SetStatus(string text, bool good)
        {
            // Equal text returns before the colour step as well, so calling again with the same
            // text but a different good flag leaves the old colour.
            if (_status == null || text == _lastText) return;
            _lastText = text;
            try
            {
                _status.ElementName = text;
                _status.ElementColor = good ? Green : Yellow;
            }
            catch (System.Exception e)
            {
                Melon<Main>.Logger.Warning("Could not update the BoneLib status line: " + e.Message);
            }
        }
    }
}
