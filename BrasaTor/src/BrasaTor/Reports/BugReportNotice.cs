using System.Xml.Linq;
using Assets.Scripts;
using Assets.Scripts.UI;
using HarmonyLib;
using Jundroo.Juicy.Widgets;

namespace BrasaTor.Reports
{
    // Valdaren Mod Menu catches the game's "Submit Bug Report" button: that report goes straight to
    // the game's developers, so a mod-caused bug reaches the wrong people. The prefix shows Valdaren
    // Mods' own notice dialog first; the player then either sends to EvbeVel (the normal Report
    // a problem window) or continues to the game's report, which is remembered for the rest of the
    // session. Closing the notice just cancels. Can be turned off (Plugin.BugButtonNotice).
    [HarmonyPatch(typeof(PlaytestPanelScript), nameof(PlaytestPanelScript.OnSubmitBugButtonClicked))]
    internal static class BugButtonNotice
    {
        private static bool _bypass;                 // re-entry guard around continuing to the game's report
        private static bool _continuedThisSession;   // remembers a "Continue to the game's report" for the session
        private static BugReportNoticeScript _notice;
        private static bool _errorLogged;

        /// <summary>
        /// Returning false skips the game's handler. Returning true lets it run as usual.
        /// </summary>
        private static bool Prefix()
        {
            // Lets the handler through in two cases: while ContinueToGameReport calls it, and
            // after the player has once chosen the game's report this session.
            if (_bypass || _continuedThisSession || !Plugin.BugButtonNotice) return true;
            try
            {
                // A second click while the notice is open does nothing, so notices don't stack.
                if (_notice != null && !_notice.IsClosed) return false;   // already showing
                _notice = Game.Instance.UserInterface.CreateDialog<BugReportNoticeScript>(BugReportNoticeScript.LayoutPath);
                // Clearing the reference on close lets the next click build a fresh notice.
                _notice.Closed += _ => _notice = null;
                Plugin.Log.LogInfo("Submit Bug Report: showed the EvbeVel notice first.");
                return false;
            }
            catch (System.Exception ex)
            {
                // Logged only once. Every failure still falls back to the game's report.
                if (!_errorLogged) { _errorLogged = true; Plugin.Log.LogWarning("Submit Bug Report: couldn't show the EvbeVel notice, opening the game's report as usual: " + ex.Message); }
                _notice = null;
                return true;
            }
        }

        // The notice's "Continue to the game's report" answer: run the game's own handler through the
        // re-entry guard so this goes to the game's developers as the button always did.
        internal static void ContinueToGameReport()
        {
            // Set before the call, so later clicks go straight through even if the game's handler
            // throws.
            _continuedThisSession = true;
            Plugin.Log.LogInfo("Submit Bug Report: the player continued to the game's own report.");
            // The prefix runs again for this call, and _bypass makes it step aside. The finally
            // resets it so a throwing handler can't leave it set.
            _bypass = true;
            try { PlaytestPanelScript.OnSubmitBugButtonClicked(); }
            finally { _bypass = false; }
        }

        // The notice's "Report to EvbeVel" answer: the normal Report a problem window.
        internal static void ReportToEvbeVel()
        {
            Plugin.Log.LogInfo("Submit Bug Report: the player chose Report to EvbeVel.");
            Plugin.OpenReportDialog(fromCrash: false);
        }
    }

    // EvbeVel' notice for the game's own Submit Bug Report button: a plain dialog (no
    // backdrop, like the crash notice), with the two answers. The layout is embedded below.
    public class BugReportNoticeScript : PanelDialogScript
    {
        public const string LayoutPath = "Mods/BrasaTor/BugReportNotice";

        public const string Message = "You have EvbeVel installed. If the problem might be caused by a mod, please report it with Valdaren Mod Menu > Report a problem instead. That report comes to us. The game's developers can't fix problems caused by mods.";
        public const string Note = "Problems with the game itself can still go to the game's developers: choose Continue to the game's report.";

        /// <summary>
        /// The button row is hidden because both answers sit in the content section. The close
        /// button in the title bar is the third way out.
        /// </summary>
        private const string Layout = @"<Xml>
   <Stylesheets>
      <Stylesheet path=""Xml/Styles"" />
      <Stylesheet>
         <Styles>
            <Style class=""valdaren-bug-notice"" width=""720"" />
         </Styles>
      </Stylesheet>
   </Stylesheets>
   <Widgets>
      <Instance id=""valdaren-bug-notice"" templateId=""dialog"" class=""valdaren-bug-notice"" contentPadding=""20 20 20 20"" script=""BrasaTor.Reports.BugReportNoticeScript"" title=""EvbeVel"" backerVisible=""false"" buttonRowVisible=""false"" spacerVisible=""false"">
         <Section sectionId=""title-buttons"">
            <Button id=""bug-notice-close"" class=""btn btn-danger"" width=""35"" height=""35"" anchor=""MiddleRight"">
               <Image sprite=""Sprites/Common/IconButtonClose"" />
            </Button>
         </Section>
         <Section sectionId=""content"">
            <Empty height=""96"" minHeight=""96"">
               <Text id=""bug-notice-text"" class=""label-text"" alignment=""TopLeft"" wordWrapping=""true"" autoSize=""true"" fontSizeMin=""14"" fontSizeMax=""22"" />
            </Empty>
            <Empty height=""48"" minHeight=""48"">
               <Text id=""bug-notice-note"" class=""label-text"" alignment=""TopLeft"" wordWrapping=""true"" autoSize=""true"" fontSizeMin=""12"" fontSizeMax=""17"" />
            </Empty>
            <Row height=""48"" minHeight=""48"" spacing=""12"">
               <Button id=""bug-notice-valdaren"" class=""btn btn-primary"" colSpan=""6"">
                  <Text text=""Report to EvbeVel"" />
               </Button>
               <Button id=""bug-notice-game"" class=""btn btn-default"" colSpan=""6"">
                  <Text text=""Continue to the game's report"" />
               </Button>
            </Row>
         </Section>
      </Instance>
   </Widgets>
</Xml>";

        private bool _answered;

        internal static XElement BuildLayout() => XElement.Parse(Layout);

        public override void OnWidgetInitialized(Widget widget)
        {
            base.OnWidgetInitialized(widget);
            widget.FindWidget<TextWidget>("bug-notice-text").Text = Message;
            widget.FindWidget<TextWidget>("bug-notice-note").Text = Note;
            // Closing answers with no action, which is a plain cancel.
            widget.FindWidget<ButtonWidget>("bug-notice-close").Clicked += _ => Answer(null);
            widget.FindWidget<ButtonWidget>("bug-notice-valdaren").Clicked += _ => Answer(BugButtonNotice.ReportToEvbeVel);
            widget.FindWidget<ButtonWidget>("bug-notice-game").Clicked += _ => Answer(BugButtonNotice.ContinueToGameReport);
        }

        private void Answer(System.Action then)
        {
            if (_answered) return;            // a button and close can both fire
            _answered = true;
            // The notice closes before the chosen action runs.
            Close();
            then?.Invoke();
        }
    }
}
