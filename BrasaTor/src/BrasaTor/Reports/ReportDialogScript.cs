/*
 * Drives the report window from start to finish. OnWidgetInitialized finds the widgets, wires the
 * buttons, builds the form and starts Collect. Update then polls the collection's task each frame
 * until it finishes, fills the mod list and renders the first preview. Every edit runs Describe,
 * Preview and ShowPage, which rebuild and page the text that will be sent. Send packs the report
 * and hands it to ReportSender.Submit, whose callback Sent reports the outcome. _data stays null
 * until the collection is done, and it gates both the preview and sending; _sending and _finished
 * stop repeat sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Assets.Scripts.UI;
using Assets.Scripts.UI.Controls;
using Jundroo.Juicy.Widgets;

namespace BrasaTor.Reports
{
    // The "Report a problem" window: collects the report in the background (ReportCollector), shows the readable
    // copy of what will be sent page by page, takes what happened and which mod, sends it (ReportSender) and says
    // how that went. Not modal, like the panel it opens from.
    public class ReportDialogScript : PanelDialogScript
    {
        public const string LayoutPath = "Mods/BrasaTor/Report";

        // Set by Plugin.OpenReportDialog before every open: the report is about the last crash.
        public static bool OpenAsCrash { get; set; }

        /// <summary>
        /// The ids here must match the FindWidget lookups in OnWidgetInitialized, so renaming one
        /// means changing both places.
        /// </summary>
        private const string Layout = @"<Xml>
   <Stylesheets>
      <Stylesheet path=""Xml/Styles"" />
      <Stylesheet>
         <Styles>
            <Style class=""valdaren-report"" width=""760"" maxHeightPercent=""90"" />
         </Styles>
      </Stylesheet>
   </Stylesheets>
   <Widgets>
      <Instance id=""valdaren-report"" templateId=""dialog"" class=""valdaren-report"" contentPadding=""20 20 20 20"" script=""BrasaTor.Reports.ReportDialogScript"" title=""Report a problem"" backerVisible=""false"" buttonRowVisible=""false"" spacerVisible=""false"">
         <Section sectionId=""title-buttons"">
            <Button id=""report-close"" class=""btn btn-danger"" width=""35"" height=""35"" anchor=""MiddleRight"">
               <Image sprite=""Sprites/Common/IconButtonClose"" />
            </Button>
         </Section>
         <Section sectionId=""content"">
            <Empty height=""56"" minHeight=""56"">
               <Text id=""report-intro"" class=""label-text"" alignment=""TopLeft"" wordWrapping=""true"" autoSize=""true"" fontSizeMin=""12"" fontSizeMax=""17"" />
            </Empty>
            <VerticalLayout id=""report-form"" class=""vertical-layout"" padding=""0"" spacing=""@HalfSpacing"" />
            <Row height=""34"" minHeight=""34"" spacing=""12"">
               <Text id=""report-page"" class=""label-text"" colSpan=""6"" alignment=""Left"" autoSize=""true"" fontSizeMin=""12"" fontSizeMax=""17"" />
               <Button id=""report-page-previous"" class=""btn btn-default"" colSpan=""3"">
                  <Text text=""Previous page"" fontSize=""16"" />
               </Button>
               <Button id=""report-page-next"" class=""btn btn-default"" colSpan=""3"">
                  <Text text=""Next page"" fontSize=""16"" />
               </Button>
            </Row>
            <ScrollView height=""320"" verticalScrollbarVisibility=""AutoHideAndExpandViewport"">
               <Text id=""report-preview"" class=""label-text"" alignment=""TopLeft"" wordWrapping=""true"" fontSize=""14"" />
            </ScrollView>
            <Empty height=""48"" minHeight=""48"">
               <Text id=""report-status"" class=""label-text"" alignment=""TopLeft"" wordWrapping=""true"" autoSize=""true"" fontSizeMin=""12"" fontSizeMax=""17"" />
            </Empty>
            <Row height=""48"" minHeight=""48"" spacing=""12"">
               <Button id=""report-send"" class=""btn btn-primary"" colSpan=""6"">
                  <Text text=""Send"" />
               </Button>
               <Button id=""report-cancel"" class=""btn btn-default"" colSpan=""6"">
                  <Text id=""report-cancel-text"" text=""Cancel"" />
               </Button>
            </Row>
         </Section>
      </Instance>
   </Widgets>
</Xml>";

        private const string Intro = "Tell us what went wrong. Below is everything that will be sent: the log, your Valdaren mod settings and the game's context, with personal folder names and IDs removed. Reports are deleted after 90 days.";

        /// <summary>
        /// Holds the player's part of the report, the chosen mod and the cleaned description, which
        /// Pack and ToText combine with _data.
        /// </summary>
        private readonly ReportForm _form = new ReportForm();
        /// <summary>
        /// Null when no collection is running or the last one failed, which stops Update from
        /// polling.
        /// </summary>
        private ReportCollector.Collection _collection;
        /// <summary>
        /// Null until the collection's task has completed; Update's non-null check makes it pick up
        /// each collection only once.
        /// </summary>
        private ReportData _data;
        private CrashInfo _crash;
        /// <summary>
        /// Raw text as typed; Describe cleans it again on each call, so the scrubber applies once a
        /// collection exists.
        /// </summary>
        private string _typed = "";
        /// <summary>
        /// _page survives each rebuild of _pages, so the reader stays on the same page while
        /// typing.
        /// </summary>
        private List<string> _pages = new List<string>();
        private int _page;
        /// <summary>
        /// _finished is set once the report is sent or queued; after that the Send button is
        /// hidden.
        /// </summary>
        private bool _sending, _finished;
        private TextWidget _status, _preview, _pageText, _cancelText;
        private Widget _send;
        private SpinnerControl _mod;

        public override bool IsModal => false;

        internal static XElement BuildLayout() => XElement.Parse(Layout);

        public override void OnWidgetInitialized(Widget widget)
        {
            base.OnWidgetInitialized(widget);
            widget.FindWidget<TextWidget>("report-intro").Text = Intro;
            _status = widget.FindWidget<TextWidget>("report-status");
            _preview = widget.FindWidget<TextWidget>("report-preview");
            _pageText = widget.FindWidget<TextWidget>("report-page");
            _cancelText = widget.FindWidget<TextWidget>("report-cancel-text");
            _send = widget.FindWidget("report-send");
            _send.Clicked += _ => Send();
            widget.FindWidget("report-close").Clicked += _ => Close();
            widget.FindWidget("report-cancel").Clicked += _ => Close();
            // The lambdas read _page when clicked, and ShowPage clamps it, so Previous on the
            // first page stays there.
            widget.FindWidget("report-page-previous").Clicked += _ => ShowPage(_page - 1);
            widget.FindWidget("report-page-next").Clicked += _ => ShowPage(_page + 1);

            var builder = new MenuBuilder(widget.FindWidget("report-form")) { Scope = "Report" };
            // A crash still waiting to be sent can be the subject of any report, not only one opened from its notice.
            CrashInfo pending = CrashOffer.Pending;
            // The toggle is offered only when a crash is pending. It starts at OpenAsCrash, and
            // switching it restarts collection with the new choice.
            if (pending != null)
                builder.Toggle("About the crash of " + pending.TimeText.Replace('T', ' ').TrimEnd('Z') + " UTC",
                    "Send the log of the session that crashed instead of this session's.", OpenAsCrash, Collect);
            builder.TextInput("What happened",
                $"What you did, what you expected and what happened instead ({ReportBuilder.MinDescription} to {ReportBuilder.MaxDescription} characters).",
                "", text => { _typed = text ?? ""; Describe(); return _typed; });
            // Starts with only Unsure; Update fills in the real mod folders once collection is
            // done.
            _mod = builder.Spinner("Which mod", "The Valdaren mod you think it comes from, if you know.",
                new[] { ReportBuilder.Unsure }, ReportBuilder.Unsure, mod => { _form.Mod = mod; Preview(); });
            // If OpenAsCrash is set but no crash is pending, Collect falls back to this session's
            // log.
            Collect(OpenAsCrash);
        }

        // Starts collecting the report: about the pending crash, or about this session.
        private void Collect(bool aboutCrash)
        {
            // aboutCrash with no pending crash still gives a null _crash, so the report is about
            // this session.
            _crash = aboutCrash ? CrashOffer.Pending : null;
            // Clearing _data and the pages makes Update pick up the new collection and stops
            // Preview until it has. A replaced collection's task is no longer looked at.
            _data = null;
            _pages.Clear();
            _preview.Text = "";
            _pageText.Text = "";
            try
            {
                // Failures thrown here are caught below; failures inside the background task show
                // up later as the task's status in Update.
                _collection = ReportCollector.Start(_crash);
                Status(_crash != null ? "Collecting the log of the session that crashed…" : "Collecting the log and your Valdaren mod settings…");
            }
            catch (Exception ex)
            {
                _collection = null;
                Plugin.Log.LogError($"Report: couldn't collect the report: {ex}");
                Status("Couldn't collect the report. See the BepInEx log.");
            }
        }

        // Picks up the collected report once its background work is done.
        protected void Update()
        {
            // Returns when nothing is running, the result was already taken, or the task is still
            // working.
            if (_collection == null || _data != null || !_collection.Task.IsCompleted)
                return;
            // A faulted or cancelled task; a cancelled one has no Exception, hence the
            // null-conditional.
            if (_collection.Task.Status != TaskStatus.RanToCompletion)
            {
                Plugin.Log.LogError($"Report: couldn't collect the report: {_collection.Task.Exception?.GetBaseException()}");
                Status("Couldn't collect the report. See the BepInEx log.");
                // Dropping the collection stops the error from being logged every frame.
                _collection = null;
                return;
            }
            _data = _collection.Task.Result;
            _mod.Values.Clear();
            _mod.Values.Add(ReportBuilder.Unsure);
            // Unsure comes first, then distinct non-empty folders: folders A, "", A, B give
            // Unsure, A, B.
            _mod.Values.AddRange(_collection.Mods.Select(m => m.Folder).Where(f => !string.IsNullOrEmpty(f)).Distinct());
            // The log's suspect is preselected only if it is one of the listed folders; otherwise
            // the choice is Unsure.
            _form.Mod = _data.SuspectedMod != null && _mod.Values.Contains(_data.SuspectedMod) ? _data.SuspectedMod : ReportBuilder.Unsure;
            _mod.Value = _form.Mod;
            // Cleans any text typed during collection and renders the first preview.
            Describe();
            Status(_data.SuspectedMod != null
                ? $"Ready. The log points at {_data.SuspectedMod}; change Which mod if you know better."
                : "Ready. Say what happened, then Send.");
        }

        // The description as it will be sent (trimmed, cut, personal data removed), and the preview with it.
        private void Describe()
        {
            // The scrubber is null before a collection starts or after it fails.
            _form.Description = ReportBuilder.CleanDescription(_typed, _collection?.Scrubber);
            Preview();
        }

        private void Preview()
        {
            if (_data == null)
                return;
            // The whole report text is rebuilt and split again on each keystroke or mod change.
            _pages = ReportBuilder.Pages(ReportBuilder.ToText(_data, _form));
            ShowPage(_page);
        }

        private void ShowPage(int page)
        {
            if (_pages.Count == 0)
                return;
            // Clamped into range: with 3 pages, -1 becomes 0 and 5 becomes 2.
            _page = Math.Max(0, Math.Min(page, _pages.Count - 1));
            _preview.Text = _pages[_page];
            _pageText.Text = $"What will be sent: page {_page + 1} of {_pages.Count}";
        }

        private void Send()
        {
            if (_sending || _finished)
                return;
            if (_data == null)
            {
                Status("Still collecting the report; a moment, please.");
                return;
            }
            // Cleans the latest text so that what is validated and packed matches what the preview
            // shows.
            Describe();
            if (!ReportBuilder.DescriptionValid(_form.Description))
            {
                Status($"Please say what happened, in {ReportBuilder.MinDescription} to {ReportBuilder.MaxDescription} characters.");
                return;
            }
            byte[] body;
            // A pack failure returns before _sending is set, so the player can try again.
            try { body = ReportBuilder.Pack(_data, _form); }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Report: couldn't pack the report: {ex}");
                Status("Couldn't pack the report. See the BepInEx log.");
                return;
            }
            _sending = true;
            // The coroutine runs on the plugin, so Sent may be called after this window has
            // closed.
            Status("Sending…");
            // On the plugin, so closing the window doesn't cut the send (or its queueing) short.
            Plugin.Instance.StartCoroutine(ReportSender.Submit(body, _crash, Sent));
        }

        private void Sent(ReportBuilder.Outcome outcome, string detail)
        {
            // Cleared before the IsClosed check, so the flag never stays set.
            _sending = false;
            // Submit has already logged or queued the report, so a closed window has nothing left
            // to do.
            if (IsClosed)
                return;
            switch (outcome)
            {
                case ReportBuilder.Outcome.Sent:
                    _finished = true;
                    Status($"Sent, thank you. The report's id is {detail}; mention it if you write to us about this.");
                    break;
                // Rate limiting and rejection leave _finished false, so Send stays available for
                // another try.
                case ReportBuilder.Outcome.RateLimited:
                    Status($"The server is taking too many reports just now{(string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")")}. Please try again in a while.");
                    break;
                case ReportBuilder.Outcome.Rejected:
                    Status($"The server didn't take the report: {detail}.");
                    break;
                // Covers Retry, which Submit has already queued, and any other outcome.
                default:
                    _finished = true;
                    Status($"Couldn't reach the server ({detail ?? "no answer"}). The report is kept and sent the next time the game starts.");
                    break;
            }
            if (_finished)
            {
                // Once the report is done, the only way left is out, so Cancel is relabelled
                // Close.
                _send.Visible = false;
                _cancelText.Text = "Close";
            }
        }

        private void Status(string text) => _status.Text = text;
    }
}
