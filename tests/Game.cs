using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Example;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.StandIn;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    // Drives the mod as a player would, through the example's loader and the stand-in level.
    public static class Game
    {
        public static Main Start()
        {
            MelonLogger.ClearLines();
            var main = (Main)Host.Start();
            Host.Frames(3);
            return main;
        }

        public static void Frames(int count = 1) => Host.Frames(count);

        public static bool Logged(string text) => MelonLogger.Lines.Any(l => l.Contains(text));

        public static void AssertLogged(string text) => Assert.True(Logged(text), "log lacks: " + text);

        public static RigManager Rig => GameHost.Rig;

        public static MenuSet Menu => MenuSet.Current;

        // The mod's BoneLib page and a user's press on one of its elements.
        public static Page Page => Page.Root.Elements.OfType<PageLinkElement>().Single().LinkedPage;

        public static Element Element(string prefix) => Page.Elements.First(e => e.ElementName.StartsWith(prefix));

        public static void Select(string prefix) => Element(prefix).OnElementSelected();

        // One chest touch: a palm on the chest for a frame, then well away for a frame.
        public static void TouchChest(bool left = false)
        {
            GameHost.MoveHand(left, ChestTrigger.UpperBodyPoint(Rig.physicsRig));
            Frames(1);
            GameHost.MoveHand(left, ChestTrigger.UpperBodyPoint(Rig.physicsRig) + new Vector3(left ? -0.5f : 0.5f, -0.15f, 0.2f));
            Frames(1);
        }

        public static T Ability<T>() where T : Ability => Abilities.All.OfType<T>().Single();

        public static T Toggle<T>() where T : Ability
        {
            T ability = Ability<T>();
            Abilities.Toggle(ability, Rig);
            return ability;
        }

        // A live, active object by name.
        public static GameObject Find(string name) =>
            UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

        public static void AddPallet(string title, params Crate[] crates)
        {
            var pallet = new Pallet { Title = title };
            pallet.Crates.AddRange(crates);
            GameHost.Warehouse.AddPallet(pallet);
        }

        // The mod's internal Loadouts, as its menu calls it.
        public static object Loadouts(string method, params object[] args) =>
            typeof(Main).Assembly.GetType("BoneMenu.Loadouts").GetMethod(method).Invoke(null, args);

        public static string B64(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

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

        // The text a UiText field of the mod's menu shows.
        public static string Text(object owner, string field) => (string)Get(Get(owner, field) ?? new object(), "_current");

        public static string Label(object button) => Text(button, "Text");

        public static FloatingMenu FirstOpen => OpenMenus().First();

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

        // A fingertip poke through a menu button: in front of its plate, then through it, then
        // back to where it started (worked out first, since a press may rebuild the panel).
        public static void Poke(FloatingMenu menu, object button, bool left = false, int after = 20)
        {
            Vector3 front = OnButton(menu, button, -0.05f);
            TipTo(left, front);
            Frames(1);
            TipTo(left, OnButton(menu, button, 0.02f));
            Frames(1);
            TipTo(left, front);
            Frames(after);
        }

        public static void Press(string label, bool left = false, int after = 20)
        {
            var (menu, button) = Button(label);
            Poke(menu, button, left, after);
        }

        public static string Avatar => Rig.AvatarCrate.Barcode.ID;

        public static void OpenMenu()
        {
            Select("Open / close menu now");
            Frames(2);
            Assert.True(Menu.IsOpen);
        }

        // A 10 cm box 3 cm to the right of the right palm: a sphere cast from the palm starts in it.
        public static void BoxBesideRightPalm()
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.transform.localScale = Vector3.one * 0.1f;
            box.transform.position = GameHost.RightHand.palmPositionTransform.position + Vector3.right * 0.08f;
        }
    }
}
