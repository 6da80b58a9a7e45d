using System;
using System.Xml.Linq;
using Jundroo.Juicy.Widgets;

namespace Valdaren.Shared;

/// <summary>Buttons for the game's in-flight pause menu (Esc).</summary>
internal static class FlightMenu
{
    /// <summary>The default button colour.</summary>
    public const string Lavender = "#9C86D9";

    /// <summary>The id of the mod menu button.</summary>
    public const string BrasaTorButtonId = "valdaren-mod-menu-button";

    /// <summary>Adds a button to the menu, or returns null when one with that id is already
    /// there. With <paramref name="below"/> set, the button goes right after that sibling.</summary>
    public static ButtonWidget AddButton(Widget menu, string id, string text, string tooltip,
                                         Action onClick, string color = Lavender, string below = null)
    {
        // Repeated calls with the same id return null instead of stacking duplicates, so callers
        // must not assume a button came back.
        if (menu.FindWidget(id) != null) return null;
        var xml = new XElement("Button",
            new XAttribute("id", id), new XAttribute("class", "btn btn-default menu-tooltip"),
            new XAttribute("color", color), new XAttribute("tooltip", tooltip),
            new XElement("Text", new XAttribute("text", text)));
        var button = (ButtonWidget)menu.Context.CreateWidget(xml, menu, menu.Stylesheet);
        // The click argument is dropped; onClick runs on every click.
        button.Clicked += _ => onClick();
        if (below != null)
        {
            var sibling = menu.FindWidget(below);
            // Moved only when the sibling exists under the same parent; otherwise the button stays
            // where CreateWidget put it.
            if (sibling != null && sibling.Parent == button.Parent && button.Index != sibling.Index + 1)
                button.SetIndex(sibling.Index + 1);
        }
        return button;
    }
}
