// Stand-in for the game's foldable section header (Assets.Scripts.UI.HeaderScript): a click folds or unfolds the
// widgets that follow it up to the next header.
using System;
using Jundroo.Juicy.Widgets;
using Jundroo.Common.UI;

namespace Assets.Scripts.UI
{
    public class CollapsedStateChangedEventArgs : EventArgs
    {
        public CollapsedStateChangedEventArgs(bool collapsed) { IsCollapsed = collapsed; }
        public bool IsCollapsed { get; }
    }

    public class HeaderScript : WidgetScript
    {
        bool _collapsed, _applied;

        public string LabelText
        {
            get { return Widget.FindWidget<TextWidget>("label").Text; }
            set { Widget.FindWidget<TextWidget>("label").Text = value; }
        }

        // Applied when the header starts, once the rows after it exist.
        public bool StartCollapsed { get; set; }
        public bool IsCollapsed => _collapsed;

        public event EventHandler<CollapsedStateChangedEventArgs> CollapsedStateChanged;

        public override void OnWidgetInitialized(Widget widget)
        {
            base.OnWidgetInitialized(widget);
            widget.FindWidget("toggle").Clicked += _ => SetCollapsed(!(_applied ? _collapsed : StartCollapsed), true);
        }

        void Start()
        {
            if (!_applied) SetCollapsed(StartCollapsed, false);
        }

        void SetCollapsed(bool collapsed, bool raise)
        {
            _collapsed = collapsed;
            _applied = true;
            Widget.EnableClass("collapsed", collapsed);
            var parent = Widget.Parent;
            if (parent != null)
                for (int i = Widget.Index + 1; i < parent.Widgets.Count; i++)
                {
                    Widget next = parent.Widgets[i];
                    if (next.GetComponent<HeaderScript>() != null) break;
                    next.Visible = !collapsed;
                }
            if (raise) CollapsedStateChanged?.Invoke(this, new CollapsedStateChangedEventArgs(collapsed));
        }
    }
}
