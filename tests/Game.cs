using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Example;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.StandIn;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    // Drives the mod as a player would, through the example's loader and the stand-in level.
    public static class Game
    {
        public static Main Mod;

        public static Main Start()
        {
            MelonLogger.ClearLines();
            Mod = (Main)Host.Start();
            Host.Frames(3);
            return Mod;
        }

        public static void Frames(int count = 1) => Host.Frames(count);

        public static bool Logged(string text) => MelonLogger.Lines.Any(l => l.Contains(text));

        public static void AssertLogged(string text) => Assert.True(Logged(text), "log lacks: " + text);

        public static RigManager Rig => GameHost.Rig;

        public static MenuSet Menu => (MenuSet)Get(Mod, "_menu");

        // The mod's BoneLib page and a user's press on one of its elements.
        public static Page Page => Page.Root.Elements.OfType<PageLinkElement>().Single().LinkedPage;

        public static Element Element(string prefix) => Page.Elements.First(e => e.ElementName.StartsWith(prefix));

        public static void Select(string prefix) => Element(prefix).OnElementSelected();

        public static void TouchChest(bool left = false)
        {
            GameHost.MoveHand(left, ChestTrigger.UpperBodyPoint(Rig.physicsRig));
            Frames(1);
            GameHost.MoveHand(left, ChestTrigger.UpperBodyPoint(Rig.physicsRig) + Vector3.forward * 0.4f);
            Frames(1);
        }

        public static object Get(object target, string field)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        // Every open floating menu (the single or three-panel layout, the tablet screen).
        public static IEnumerable<FloatingMenu> OpenMenus()
        {
            var menus = ((IEnumerable)Get(Menu, "_menus")).Cast<FloatingMenu>().Append((FloatingMenu)Get(Menu, "_tabletMenu"));
            return menus.Where(m => m.IsOpen);
        }

        public static string Label(object button) => (string)Get(Get(button, "Text") ?? new object(), "_current");

        // The visible, active menu button whose label is the text (else starts with it).
        public static (FloatingMenu menu, object button) Button(string label)
        {
            var all = OpenMenus().SelectMany(m => ((IEnumerable)Get(m, "_buttons")).Cast<object>()
                .Where(b => (bool)Get(b, "Visible") && (bool)Get(b, "Active") && Get(b, "Text") != null)
                .Select(b => (m, b))).ToList();
            var found = all.FirstOrDefault(p => Label(p.b) == label);
            if (found.b == null) found = all.FirstOrDefault(p => Label(p.b).StartsWith(label));
            Assert.True(found.b != null, "no button " + label + " among: " + string.Join(" | ", all.Select(p => Label(p.b))));
            return found;
        }

        public static Vector3 OnButton(FloatingMenu menu, object button, float z)
        {
            var root = (GameObject)Get(menu, "_root");
            return root.transform.TransformPoint(new Vector3((float)Get(button, "X"), (float)Get(button, "Y"), z));
        }

        // Puts the index fingertip of a hand at a world point.
        public static void TipTo(bool left, Vector3 world)
        {
            Fingertips.GetIndexTip(Rig, left, out Vector3 tip);
            Hand hand = left ? GameHost.LeftHand : GameHost.RightHand;
            hand.transform.position += world - tip;
        }

        // A fingertip poke through a menu button: in front of its plate, then through it.
        public static void Press(string label, bool left = false, int after = 20)
        {
            var (menu, button) = Button(label);
            Vector3 front = OnButton(menu, button, -0.05f);
            TipTo(left, front);
            Frames(1);
            TipTo(left, OnButton(menu, button, 0.02f));
            Frames(1);
            TipTo(left, front);
            Frames(after);
        }

        public static string Avatar => Rig.AvatarCrate.Barcode.ID;

        public static void OpenMenu()
        {
            Select("Open / close menu now");
            Frames(2);
            Assert.True(Menu.IsOpen);
        }
    }
}
