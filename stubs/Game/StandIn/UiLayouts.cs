// The stand-in game's own XML layouts, by resource path: the shared stylesheet with the dialog and control templates,
// and the in-flight menu. A template's "{name}" attributes take the values it is made with; "section" marks where an
// instance's sections go; on a control row, "primary" and "input" name the child that a click or typing on the row's
// label reaches.
using System.Collections.Generic;

namespace StandIn
{
    public static class UiLayouts
    {
        public static readonly Dictionary<string, string> All = new Dictionary<string, string>
        {
            ["Xml/Styles"] = @"<Stylesheet>
  <Styles>
    <Style class=""btn"" height=""40"" />
    <Style class=""label-text"" fontSize=""18"" />
  </Styles>
  <Templates>
    <Template id=""dialog"">
      <Panel class=""dialog"" title=""{title}"">
        <Row id=""dialog-title-bar"">
          <Text id=""dialog-title"" text=""{title}"" />
          <Panel id=""dialog-title-buttons"" section=""title-buttons"" />
        </Row>
        <VerticalLayout id=""dialog-content"" section=""content"" />
      </Panel>
    </Template>
    <Template id=""control-header"">
      <Panel class=""control-header"" script=""Assets.Scripts.UI.HeaderScript"" primary=""toggle"">
        <Button id=""toggle"" class=""header-arrow"" />
        <Text id=""label"" text=""{label}"" />
      </Panel>
    </Template>
    <Template id=""control-text"">
      <Row class=""control-text"">
        <Text id=""label"" text=""{label}"" tooltip=""{tooltip}"" />
        <Text id=""value"" />
      </Row>
    </Template>
    <Template id=""control-toggle"">
      <Row class=""control-toggle"" primary=""toggle"">
        <Text id=""label"" text=""{label}"" tooltip=""{tooltip}"" />
        <Toggle id=""toggle"" />
      </Row>
    </Template>
    <Template id=""control-slider"">
      <Row class=""control-slider"" input=""slider"">
        <Text id=""label"" text=""{label}"" tooltip=""{tooltip}"" />
        <Slider id=""slider"" />
        <Text id=""value"" />
      </Row>
    </Template>
    <Template id=""control-spinner-button"">
      <Row class=""control-spinner"" primary=""spinner"" input=""spinner"">
        <Text id=""label"" text=""{label}"" tooltip=""{tooltip}"" />
        <Spinner id=""spinner"" />
      </Row>
    </Template>
    <Template id=""control-text-input-label"">
      <Row class=""control-text-input"" input=""input"">
        <Text id=""label"" text=""{label}"" tooltip=""{tooltip}"" />
        <TextInput id=""input"" />
      </Row>
    </Template>
    <Template id=""control-button-label"">
      <Row class=""control-button"" primary=""button"">
        <Text id=""label"" text=""{label}"" tooltip=""{tooltip}"" />
        <Button id=""button"" class=""btn btn-default""><Text id=""value"" /></Button>
      </Row>
    </Template>
  </Templates>
</Stylesheet>",
            ["Ui/Xml/Flight/MenuPanel"] = @"<Xml>
  <Stylesheets>
    <Stylesheet path=""Xml/Styles"" />
  </Stylesheets>
  <Widgets>
    <VerticalLayout id=""flight-menu"" class=""menu-panel"" script=""Assets.Scripts.Flight.UI.Panels.MenuPanelScript"">
      <Text id=""menu-title"" class=""label-text"" text=""Menu"" />
      <Button id=""menu-resume"" class=""btn btn-primary""><Text text=""Resume"" /></Button>
      <Button id=""menu-bug-report"" class=""btn btn-default""><Text text=""Submit Bug Report"" /></Button>
    </VerticalLayout>
  </Widgets>
</Xml>",
        };
    }
}
