// Stands in for BoneLib (the BoneMenu pages and elements) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public static Page Root { get; } = new Page("Root", Color.white, 0, null);

        public string Name { get; set; }
        public Color Color { get; set; }
        public int MaxElements { get; }
        public Page Parent { get; }
        public List<Element> Elements { get; } = new List<Element>();

        public Page(string name, Color color, int maxElements, Page parent)
        {
            Name = name;
            Color = color;
            MaxElements = maxElements;
            Parent = parent;
        }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, maxElements, this);
            if (createLink) Elements.Add(new PageLinkElement(name, color, page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action action)
        {
            var e = new FunctionElement(name, color, action);
            Elements.Add(e);
            return e;
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            var e = new BoolElement(name, color, startValue, callback);
            Elements.Add(e);
            return e;
        }
    }

    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }

        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public abstract void OnElementSelected();
    }

    public class PageLinkElement : Element
    {
        public Page LinkedPage { get; }

        public PageLinkElement(string name, Color color, Page page) : base(name, color) { LinkedPage = page; }

        /// <summary>
        /// Selecting a link does nothing in this stub, whereas BoneLib opens the linked page.
        /// </summary>
        public override void OnElementSelected() { }
    }

    public class FunctionElement : Element
    {
        private readonly Action _action;

        public FunctionElement(string name, Color color, Action action) : base(name, color) { _action = action; }

        public override void OnElementSelected() { _action?.Invoke(); }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public bool Value { get; set; }

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public override void OnElementSelected()
        {
            Value = !Value;
            _callback?.Invoke(Value);
        }
    }
}
