// Stand-in for the game's in-flight menu (Assets.Scripts.Flight.UI.Panels.MenuPanelScript, shown while the flight is
// paused; its Submit Bug Report button opens the game's own report) and its play-test panel's bug button
// (Assets.Scripts.UI.PlaytestPanelScript).
using System.Runtime.CompilerServices;
using Assets.Scripts.UI;
using Jundroo.Juicy.Widgets;
using UnityEngine;

namespace Assets.Scripts.Flight.UI.Panels
{
    public class MenuPanelScript : PanelDialogScript
    {
        public const string LayoutPath = "Ui/Xml/Flight/MenuPanel";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnWidgetInitialized(Widget widget)
        {
            base.OnWidgetInitialized(widget);
            widget.FindWidget("menu-resume").Clicked += _ => PauseManager.SetPaused(false);
            widget.FindWidget("menu-bug-report").Clicked += _ => PlaytestPanelScript.OnSubmitBugButtonClicked();
        }
    }
}

namespace Assets.Scripts.UI
{
    public class PlaytestPanelScript : PanelDialogScript
    {
        // How often the game's own bug report was opened.
        public static int BugReportsOpened { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSubmitBugButtonClicked()
        {
            BugReportsOpened++;
            Debug.Log("Submit Bug Report: the game's bug report opened.");
        }
    }
}
