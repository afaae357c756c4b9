// Stand-in for LemonUI's menus: items, check boxes, lists and submenus, driven by the frontend controls and printed as text.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;

namespace LemonUI.Menus
{
    public class NativeItem
    {
        public NativeItem(string title, string description = "") { Title = title; Description = description; }

        public string Title { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public event EventHandler Activated;

        internal virtual void Activate(NativeMenu menu) => Activated?.Invoke(this, EventArgs.Empty);
        internal virtual void Step(int direction) { }
        internal virtual string Text => Title;
    }

    public class NativeCheckboxItem : NativeItem
    {
        public NativeCheckboxItem(string title, string description = "", bool check = false) : base(title, description) { Checked = check; }

        public bool Checked { get; set; }
        public event EventHandler CheckboxChanged;

        internal override void Activate(NativeMenu menu)
        {
            Checked = !Checked;
            CheckboxChanged?.Invoke(this, EventArgs.Empty);
            base.Activate(menu);
        }

        internal override string Text => "[" + (Checked ? "x" : " ") + "] " + Title;
    }

    public class ItemChangedEventArgs<T> : EventArgs
    {
        public ItemChangedEventArgs(T item, int index, int direction) { Object = item; Index = index; Direction = direction; }

        public T Object { get; }
        public int Index { get; }
        public int Direction { get; }
    }

    public class NativeListItem<T> : NativeItem
    {
        int index;

        public NativeListItem(string title, string description, params T[] objs) : base(title, description) { Items = objs.ToList(); }

        public List<T> Items { get; set; }
        public int SelectedIndex { get => index; set => index = Math.Max(0, Math.Min(Items.Count - 1, value)); }

        public T SelectedItem
        {
            get => Items.Count == 0 ? default(T) : Items[index];
            set { int i = Items.IndexOf(value); if (i >= 0) index = i; }
        }

        public event EventHandler<ItemChangedEventArgs<T>> ItemChanged;

        internal override void Step(int direction)
        {
            if (Items.Count == 0) return;
            index = (index + direction + Items.Count) % Items.Count;
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>(Items[index], index, direction));
        }

        internal override string Text => Title + " < " + SelectedItem + " >";
    }

    public class NativeSubmenuItem : NativeItem
    {
        public NativeSubmenuItem(NativeMenu menu, NativeMenu parent, string endLabel) : base(menu.Title, menu.Subtitle)
        {
            Menu = menu;
            Menu.Parent = parent;
            AltTitle = endLabel;
        }

        public NativeMenu Menu { get; }
        public string AltTitle { get; set; }

        internal override void Activate(NativeMenu menu)
        {
            menu.Visible = false;
            Menu.Visible = true;
            base.Activate(menu);
        }

        internal override string Text => Title + " > " + AltTitle;
    }

    public class NativeMenu
    {
        int selected;

        public NativeMenu(string title, string subtitle = "") { Title = title; Subtitle = subtitle; }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public bool Visible { get; set; }
        public NativeMenu Parent { get; set; }
        public List<NativeItem> Items { get; } = new List<NativeItem>();
        public int SelectedIndex { get => Items.Count == 0 ? -1 : Math.Min(selected, Items.Count - 1); set => selected = Math.Max(0, value); }
        public NativeItem SelectedItem => SelectedIndex < 0 ? null : Items[SelectedIndex];

        public void Add(NativeItem item) => Items.Add(item);

        /// <summary>Moves through the items and acts on them from this frame's frontend controls.</summary>
        internal void Process()
        {
            if (Game.IsControlJustPressed(Control.FrontendUp) && Items.Count > 0) selected = (SelectedIndex + Items.Count - 1) % Items.Count;
            if (Game.IsControlJustPressed(Control.FrontendDown) && Items.Count > 0) selected = (SelectedIndex + 1) % Items.Count;
            var item = SelectedItem;
            if (item != null && item.Enabled)
            {
                if (Game.IsControlJustPressed(Control.FrontendLeft)) item.Step(-1);
                if (Game.IsControlJustPressed(Control.FrontendRight)) item.Step(1);
                if (Game.IsControlJustPressed(Control.FrontendAccept)) { item.Activate(this); return; }
            }
            if (Game.IsControlJustPressed(Control.FrontendCancel))
            {
                Visible = false;
                if (Parent != null) Parent.Visible = true;
            }
        }

        internal string Render()
            => Title + (string.IsNullOrEmpty(Subtitle) ? "" : " - " + Subtitle) + Environment.NewLine
               + string.Concat(Items.Select((item, i) => (i == SelectedIndex ? " > " : "   ") + item.Text + (item.Enabled ? "" : " (disabled)") + Environment.NewLine));
    }
}

namespace LemonUI
{
    using LemonUI.Menus;

    public class ObjectPool
    {
        readonly List<NativeMenu> menus = new List<NativeMenu>();
        string printed = "";

        public void Add(NativeMenu menu) { if (!menus.Contains(menu)) menus.Add(menu); }

        public bool AreAnyVisible => menus.Any(m => m.Visible);

        public void HideAll() { foreach (var m in menus) m.Visible = false; }

        /// <summary>Lets the visible menu take this frame's controls, then prints it when it looks different.</summary>
        public void Process()
        {
            // Only the first visible menu in the pool takes controls, and it is printed as console
            // text only when it changed, whereas LemonUI processes every menu in the pool and
            // draws the visible ones on screen each frame.
            menus.FirstOrDefault(m => m.Visible)?.Process();
            var shown = menus.FirstOrDefault(m => m.Visible)?.Render() ?? "";
            if (shown == printed) return;
            printed = shown;
            Console.WriteLine(shown.Length == 0 ? "[menu] closed" : "[menu] " + shown.TrimEnd());
        }
    }
}
