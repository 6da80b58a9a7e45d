/*
 * Shows a non-modal notice about the previous session's crash, with the UI layout embedded as XML.
 * When the widget is initialized, the two texts are filled in and the close button and three
 * answer buttons are wired to Answer. Answer accepts only the first answer, closes the dialog and
 * passes two flags to CrashOffer.Answer. CrashOffer opens this dialog at a quiet moment, and its
 * answer flag stops it from showing the notice again.
 */
using System.Xml.Linq;
using Assets.Scripts.UI;
using Jundroo.Juicy.Widgets;

namespace BrasaTor.Reports
{
    // A calm, background-style notice ("The game crashed last time. Send?") shown once.
    // Plain dialog (no backdrop), not modal: the player can ignore it and carry on.
    // The layout is embedded below.
    public class CrashNoticeScript : PanelDialogScript
    {
        /// <summary>
        /// CrashOffer.ShowNotice passes this path to CreateDialog to open the dialog.
        /// </summary>
        public const string LayoutPath = "Mods/BrasaTor/CrashNotice";

        public const string Message = "The game crashed last time. Send the crash to EvbeVel so it can be fixed? (No account needed)";
        public const string PrivacyText = "You'll see everything before it's sent: the log of the session that crashed and your Valdaren mod settings, with personal folder names and IDs removed. Reports are deleted after 90 days.";

        /// <summary>
        /// Each button and text id in this layout must match a FindWidget lookup in
        /// OnWidgetInitialized. The script attribute names this class by its full name. The dialog
        /// is 640 wide and anchored to the top right, 25 units in from each edge.
        /// </summary>
        private const string Layout = @"<Xml>
   <Stylesheets>
      <Stylesheet path=""Xml/Styles"" />
      <Stylesheet>
         <Styles>
            <Style class=""valdaren-crash-notice"" width=""640"" />
         </Styles>
      </Stylesheet>
   </Stylesheets>
   <Widgets>
      <Instance id=""valdaren-crash-notice"" templateId=""dialog"" class=""valdaren-crash-notice"" contentPadding=""20 20 20 20"" anchor=""TopRight"" position=""-25 -25"" script=""BrasaTor.Reports.CrashNoticeScript"" title=""Valdaren Mod Menu"" backerVisible=""false"" buttonRowVisible=""false"" spacerVisible=""false"">
         <Section sectionId=""title-buttons"">
            <Button id=""crash-notice-close"" class=""btn btn-danger"" width=""35"" height=""35"" anchor=""MiddleRight"">
               <Image sprite=""Sprites/Common/IconButtonClose"" />
            </Button>
         </Section>
         <Section sectionId=""content"">
            <Empty height=""64"" minHeight=""64"">
               <Text id=""crash-notice-text"" class=""label-text"" alignment=""TopLeft"" wordWrapping=""true"" autoSize=""true"" fontSizeMin=""14"" fontSizeMax=""22"" />
            </Empty>
            <Empty height=""56"" minHeight=""56"">
               <Text id=""crash-notice-privacy"" class=""label-text"" alignment=""TopLeft"" wordWrapping=""true"" autoSize=""true"" fontSizeMin=""12"" fontSizeMax=""17"" />
            </Empty>
            <Row height=""48"" minHeight=""48"" spacing=""12"">
               <Button id=""crash-notice-review"" class=""btn btn-primary"" colSpan=""5"">
                  <Text text=""Review and send"" />
               </Button>
               <Button id=""crash-notice-later"" class=""btn btn-default"" colSpan=""3"">
                  <Text text=""Not now"" />
               </Button>
               <Button id=""crash-notice-never"" class=""btn btn-default"" colSpan=""4"">
                  <Text text=""Don't ask again"" />
               </Button>
            </Row>
         </Section>
      </Instance>
   </Widgets>
</Xml>";

        /// <summary>
        /// This flag belongs to each instance, so each dialog answers only once. CrashOffer keeps a
        /// separate flag that stops further notices.
        /// </summary>
        private bool _answered;

        // Unmodal: the menu stays clickable around it
        public override bool IsModal => false;

        /// <summary>
        /// Parses the embedded XML each time it is called. A malformed layout would throw here.
        /// </summary>
        internal static XElement BuildLayout() => XElement.Parse(Layout);

        public override void OnWidgetInitialized(Widget widget)
        {
            base.OnWidgetInitialized(widget);
            widget.FindWidget<TextWidget>("crash-notice-text").Text = Message;
            widget.FindWidget<TextWidget>("crash-notice-privacy").Text = PrivacyText;
            // Closing the dialog counts the same as "Not now": no review, and the setting is left
            // as it is.
            widget.FindWidget<ButtonWidget>("crash-notice-close").Clicked += _ => Answer(review: false, never: false);
            widget.FindWidget<ButtonWidget>("crash-notice-review").Clicked += _ => Answer(review: true, never: false);
            widget.FindWidget<ButtonWidget>("crash-notice-later").Clicked += _ => Answer(review: false, never: false);
            // "Don't ask again" makes CrashOffer.Answer set Plugin.OfferCrashReports to false,
            // which also ends CrashOffer's showing loop.
            widget.FindWidget<ButtonWidget>("crash-notice-never").Clicked += _ => Answer(review: false, never: true);
        }

        private void Answer(bool review, bool never)
        {
            if (_answered) return;            // a button and close can both fire
            _answered = true;
            // The dialog is closed before the answer is passed on. CrashOffer.Answer then opens
            // the report dialog when review is true.
            Close();
            CrashOffer.Answer(review, never);
        }
    }
}
