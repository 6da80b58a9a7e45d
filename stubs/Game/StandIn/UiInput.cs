// Host-facing: the player's clicks and typing in the stand-in game's UI. A widget is found by its id or by its text
// among the shown widgets (the newest window first); a click or typing on a control row's label reaches the row's
// control, and on a button's text the button.
using System;
using System.Collections.Generic;
using System.Linq;
using Jundroo.Juicy.Widgets;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class UiInput
    {
        // False when no shown widget has that id or text.
        public static bool Click(string idOrText)
        {
            Widget widget = Find(idOrText);
            if (widget == null) return false;
            Target(widget, "primary").Click();
            return true;
        }

        public static bool Type(string idOrLabel, string text)
        {
            Widget widget = Find(idOrLabel);
            if (widget == null) return false;
            if (!Target(widget, "input").Type(text)) throw new ArgumentException(idOrLabel + " takes no typing");
            return true;
        }

        // The shown widgets, window by window from the newest, each in layout order.
        public static IEnumerable<Widget> Shown()
            => Object.FindObjectsByType<Widget>(FindObjectsSortMode.None)
                .Where(w => w.Parent == null)
                .OrderByDescending(w => w.GetInstanceID())
                .SelectMany(root => root.GetComponentsInChildren<Widget>());

        static Widget Find(string idOrText)
        {
            List<Widget> shown = Shown().ToList();
            return shown.FirstOrDefault(w => w.Id == idOrText)
                ?? shown.FirstOrDefault(w => w is TextWidget t && string.Equals(t.Text, idOrText, StringComparison.OrdinalIgnoreCase));
        }

        static Widget Target(Widget widget, string role)
        {
            for (Widget w = widget; w != null; w = w.Parent)
            {
                if (w.Attributes.TryGetValue(role, out string id)) return w.FindWidget(id) ?? widget;
                if (w is ButtonWidget || w is ToggleWidget || w is SliderWidget || w is SpinnerWidget || w is TextInputWidget) return w;
            }
            return widget;
        }
    }
}
