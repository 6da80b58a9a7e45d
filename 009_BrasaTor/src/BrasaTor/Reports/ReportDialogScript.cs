using System.Xml.Linq;
using Assets.Scripts.UI;
using Jundroo.Juicy.Widgets;

namespace BrasaTor.Reports
{
    // The "Report a problem" window. This is its shell only: the form that collects, previews and
    // sends the report is still to be written; until then it says so and closes.
    public class ReportDialogScript : PanelDialogScript
    {
        public const string LayoutPath = "Mods/BrasaTor/Report";

        // Set by Plugin.OpenReportDialog before every open: the report is about the last crash.
        public static bool OpenAsCrash { get; set; }

        private const string Layout = @"<Xml>
   <Stylesheets>
      <Stylesheet path=""Xml/Styles"" />
   </Stylesheets>
   <Widgets>
      <Instance id=""valdaren-report"" templateId=""dialog"" contentPadding=""20 20 20 20"" script=""BrasaTor.Reports.ReportDialogScript"" title=""Report a problem"" backerVisible=""false"" buttonRowVisible=""false"" spacerVisible=""false"">
         <Section sectionId=""title-buttons"">
            <Button id=""report-close"" class=""btn btn-danger"" width=""35"" height=""35"" anchor=""MiddleRight"">
               <Image sprite=""Sprites/Common/IconButtonClose"" />
            </Button>
         </Section>
         <Section sectionId=""content"">
            <Text id=""report-text"" class=""label-text"" alignment=""TopLeft"" wordWrapping=""true"" />
         </Section>
      </Instance>
   </Widgets>
</Xml>";

        public override bool IsModal => false;

        internal static XElement BuildLayout() => XElement.Parse(Layout);

        public override void OnWidgetInitialized(Widget widget)
        {
            base.OnWidgetInitialized(widget);
            widget.FindWidget<TextWidget>("report-text").Text = OpenAsCrash
                ? "Sending the last crash isn't available in this build yet."
                : "Reporting a problem isn't available in this build yet.";
            widget.FindWidget<ButtonWidget>("report-close").Clicked += _ => Close();
        }
    }
}
