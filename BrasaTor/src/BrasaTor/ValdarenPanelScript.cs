using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts.Flight;
using Assets.Scripts.UI;
using Jundroo.Common.UI;
using Jundroo.Juicy;
using Jundroo.Juicy.Widgets;
using UnityEngine;

namespace BrasaTor
{
    /// <summary>
    /// The Valdaren Mod Menu dialog. Each tab is a button above a shared content
    /// area that the selected tab fills, and the tab's rows are refreshed while
    /// the panel is open. The panel isn't modal, hides along with the flight UI
    /// and closes when the in-flight designer opens.
    /// </summary>
    public class ValdarenPanelScript : PanelDialogScript
    {
        /// <summary>
        /// BuildLayout spreads the tabs evenly over as few rows as this limit allows.
        /// </summary>
        const int TabsPerRow = 4;

        const string LayoutTemplate = @"<Xml>
   <Stylesheets>
      <Stylesheet path=""Xml/Styles"" />
      <Stylesheet>
         <Styles>
            <Style class=""valdaren-dialog"" width=""680"" maxHeightPercent=""90"" />
            <Style class=""disabled Toggle"" opacity=""0.25"" />
         </Styles>
      </Stylesheet>
   </Stylesheets>
   <Widgets>
      <Instance id=""valdaren-dialog"" templateId=""dialog"" class=""valdaren-dialog"" contentPadding=""7 7 7 7"" anchor=""TopRight"" position=""-25 -25"" script=""BrasaTor.ValdarenPanelScript"" title=""Valdaren Mod Menu"" backerVisible=""false"" buttonRowVisible=""false"" spacerVisible=""false"">
         <Section sectionId=""title-buttons"">
            <Button id=""valdaren-report-button"" class=""btn btn-default"" color=""#9C86D9"" width=""200"" height=""35"" anchor=""MiddleRight"" position=""-45 0"" tooltip=""Something not working? Send the log to the Valdaren Mods team."" tooltipPosition=""Below"">
               <Text text=""Report a problem"" fontSize=""18"" />
            </Button>
            <Button id=""valdaren-close-button"" class=""btn btn-danger"" width=""35"" height=""35"" anchor=""MiddleRight"">
               <Image sprite=""Sprites/Common/IconButtonClose"" />
            </Button>
         </Section>
         <Section sectionId=""content"">
            <Row height=""34"" minHeight=""34"" spacing=""12"">
               <Text id=""valdaren-update-text"" class=""label-text"" colSpan=""9"" alignment=""Left"" autoSize=""true"" fontSizeMin=""12"" fontSizeMax=""17"" />
               <Button id=""valdaren-update-button"" class=""btn btn-default"" colSpan=""3"" startVisible=""false"" tooltip=""Which Valdaren mods have a newer version, and a link to their download page."" tooltipPosition=""Below"">
                  <Text text=""Details"" fontSize=""16"" />
               </Button>
            </Row>
            <VerticalLayout id=""valdaren-tabs"" class=""vertical-layout"" padding=""0"" spacing=""@HalfSpacing"" />
            <ScrollView fitContentHeight=""true"" verticalScrollbarVisibility=""AutoHideAndExpandViewport"">
               <VerticalLayout id=""valdaren-content"" class=""vertical-layout"" padding=""@HalfSpacing @Spacing @HalfSpacing @HalfSpacing"" spacing=""@Spacing"" />
            </ScrollView>
         </Section>
      </Instance>
   </Widgets>
</Xml>";

        /// <summary>
        /// Static, so a reopened panel starts on the tab shown last, matched by name.
        /// </summary>
        static string _lastTab;
        // The tab list is found once when the layout is built; OnWidgetInitialized
        // picks it up from this field.
        static List<MenuTab> _pendingTabs;

        readonly List<(MenuTab, ButtonWidget)> _tabs = new List<(MenuTab, ButtonWidget)>();
        Widget _content;
        TextWidget _updateText;
        Widget _updateButton;
        /// <summary>
        /// Starts true because a new panel is shown, so no CanvasGroup is added until the flight UI
        /// first hides.
        /// </summary>
        bool _visible = true;

        MenuTab _current;
        MenuBuilder _builder;
        InFlightDesignerScene _designer;
        /// <summary>
        /// Compared against unscaled time, so refreshes go on while game time is paused or scaled.
        /// </summary>
        float _nextRefresh;

        public override bool IsModal => false;

        public override void OnWidgetInitialized(Widget widget)
        {
            base.OnWidgetInitialized(widget);

            widget.FindWidget("valdaren-close-button").Clicked += w => Close();
            widget.FindWidget("valdaren-report-button").Clicked += w => Plugin.OpenReportDialog(false);
            _content = widget.FindWidget("valdaren-content");

            // The update line sits under the header.
            _updateText = widget.FindWidget<TextWidget>("valdaren-update-text");
            _updateButton = widget.FindWidget("valdaren-update-button");
            if (_updateButton != null)
            {
                _updateButton.Clicked += w => Updates.UpdateChecker.ShowNotice();
            }
            RefreshUpdateLine();

            // The tab buttons were given numbered ids when the layout was built.
            var tabs = _pendingTabs ?? MenuTab.Discover().ToList();
            // Cleared so a later panel can't pair its buttons with a stale list. Button
            // valdaren-tab-i must belong to index i of the list BuildLayout used.
            _pendingTabs = null;
            for (var i = 0; i < tabs.Count; i++)
            {
                var button = widget.FindWidget<ButtonWidget>($"valdaren-tab-{i}");
                // A missing button drops its tab, so _tabs can be shorter than tabs.
                if (button == null)
                {
                    continue;
                }
                var tab = tabs[i];
                button.Clicked += w => Select(tab);
                _tabs.Add((tab, button));
            }

            if (_tabs.Count == 0)
            {
                // With no tab buttons there is nothing to select, so the content area shows a
                // message instead.
                Plugin.Log.LogError("Valdaren Mod Menu: no tab buttons were found in the panel layout.");
                _builder = new MenuBuilder(_content);
                _builder.Text("No tabs could be shown.", "See the BepInEx log.");
            }
            else
            {
                // _lastTab is null on the first open, or may name a tab no longer found. Either
                // way the first tab is used.
                var start = _tabs.Select(t => t.Item1).FirstOrDefault(t => t.Name == _lastTab) ?? _tabs[0].Item1;
                Select(start);
            }

            // The menu closes when the in-flight designer opens.
            _designer = FlightSceneScript.Instance?.Designer;
            if (_designer != null)
            {
                // Removed again in OnDestroy, so the designer's event stops calling into a
                // destroyed panel.
                _designer.VisibilityChanged += OnDesignerVisibilityChanged;
            }
        }

        /// <summary>
        /// Builds the panel's layout from the template, putting the tab-name buttons
        /// in rows of at most TabsPerRow in place of the "valdaren-tabs" layout.
        /// </summary>
        internal static XElement BuildLayout()
        {
            _pendingTabs = MenuTab.Discover().ToList();

            var root = XElement.Parse(LayoutTemplate);
            // Throws if the template loses the valdaren-tabs layout.
            var tabsLayout = root.Descendants("VerticalLayout")
                                 .First(e => (string)e.Attribute("id") == "valdaren-tabs");

            var count = _pendingTabs.Count;
            // Rounds up, with at least one row: 5 tabs give 2 rows, and 0 tabs give one empty row.
            var rows = System.Math.Max(1, (count + TabsPerRow - 1) / TabsPerRow);
            // Evens out the rows: 5 tabs in 2 rows give 3 per row (3 + 2, not 4 + 1), and 7 tabs
            // give 4 + 3.
            var perRow = (count + rows - 1) / rows;

            for (var r = 0; r < rows; r++)
            {
                var row = new XElement("HorizontalLayout",
                    new XAttribute("class", "horizontal-layout"),
                    new XAttribute("spacing", "@HalfSpacing"));
                // The last row may be shorter and holds whatever is left.
                for (var i = r * perRow; i < System.Math.Min(count, (r + 1) * perRow); i++)
                {
                    row.Add(new XElement("Button",
                        new XAttribute("id", $"valdaren-tab-{i}"),
                        new XAttribute("class", "btn btn-default"),
                        new XElement("Text", new XAttribute("text", _pendingTabs[i].Name))));
                }
                // Each row is wrapped in an Empty with a fixed height.
                tabsLayout.AddBeforeSelf(new XElement("Empty",
                    new XAttribute("height", "@RowHeight"),
                    new XAttribute("minHeight", "@RowHeight"),
                    row));
            }
            // The rows were inserted before the placeholder, in order, so removing it leaves them
            // in its place.
            tabsLayout.Remove();

            return root;
        }

        /// <summary>
        /// Re-selects the current tab so it rebuilds its rows.
        /// </summary>
        internal void Rebuild()
        {
            var current = _current;
            // Clearing _current gets past Select's same-tab check, so the tab is torn down and
            // built again. A null _current makes this do nothing.
            _current = null;
            Select(current);
        }

        void Select(MenuTab tab)
        {
            // Clicking the current tab's button rebuilds nothing.
            if (tab == null || tab == _current)
            {
                return;
            }

            // A rebind left waiting on a button must not land in the new tab, and
            // the tab being left is told it closed.
            _builder?.CancelRebind();
            _current?.Closed();

            // A copy is walked, so destroying a child can't change the collection being iterated.
            foreach (var child in _content.Widgets.ToList())
            {
                child.Destroy();
            }

            _current = tab;
            _lastTab = tab.Name;

            foreach (var (t, button) in _tabs)
            {
                // Only the selected tab's button is highlighted.
                button.EnableClass("btn-primary", t == tab);
            }

            _builder = new MenuBuilder(_content) { Scope = tab.Name };
            try
            {
                tab.Build(_builder, this);
                tab.Refresh();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Couldn't build the {tab.Name} tab: {e}");
                // The tab may have moved the builder into a nested layout, so the error text is
                // put back at the top of the content.
                _builder.Parent = _content;
                _builder.Text("Something went wrong building this tab.", "See the BepInEx log.");
            }

            // Build already ended with a Refresh, so the periodic one waits half a second.
            _nextRefresh = Time.unscaledTime + 0.5f;
        }

        protected void Update()
        {
            UpdateVisibility();
            // The builder is driven every frame, and the refreshes below only every half second.
            _builder?.Update();

            // Twice a second the current tab refreshes its rows, and the update
            // line picks up a result that arrives after the panel opened.
            if (Time.unscaledTime >= _nextRefresh)
            {
                RefreshUpdateLine();
            }
            if (_current != null && Time.unscaledTime >= _nextRefresh)
            {
                // Moved forward before Refresh runs, so a Refresh that throws is retried half a
                // second later, not every frame. A Refresh that rebuilds the tab sets this again
                // in Select.
                _nextRefresh = Time.unscaledTime + 0.5f;
                try
                {
                    _current.Refresh();
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"{_current.Name} tab refresh failed: {e.Message}");
                }
            }
        }

        void RefreshUpdateLine()
        {
            try
            {
                if (_updateText != null)
                {
                    _updateText.Text = Updates.UpdateChecker.StatusLine;
                }
                var wanted = Updates.UpdateChecker.Status == Updates.UpdateStatus.UpdateAvailable;
                // Visible is only written when it differs from the wanted state.
                if (_updateButton != null && _updateButton.Visible != wanted)
                {
                    _updateButton.Visible = wanted;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Update line refresh failed: {e.Message}");
            }
        }

        protected void OnDestroy()
        {
            // Cancel the rebind first, then Closed, in the same order Select uses when leaving a
            // tab.
            _builder?.CancelRebind();
            if (_designer != null)
            {
                _designer.VisibilityChanged -= OnDesignerVisibilityChanged;
            }
            _current?.Closed();
            _current = null;
        }

        void OnDesignerVisibilityChanged(object sender, System.EventArgs e)
        {
            // The event fires when the designer shows and when it hides. Only showing it closes
            // the panel.
            if (_designer != null && _designer.Active)
            {
                Close();
            }
        }

        /// <summary>
        /// Hides the panel while the flight UI is hidden. The widget stays alive,
        /// which keeps its position and its current tab.
        /// </summary>
        void UpdateVisibility()
        {
            var flightUi = FlightSceneScript.Instance?.FlightUI;
            // With no flight scene or flight UI, the panel counts as visible.
            var visible = flightUi == null || flightUi.Visible;
            if (_visible == visible)
            {
                return;
            }
            _visible = visible;

            // Added on the first change and reused after that.
            var group = Widget.gameObject.GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = Widget.gameObject.AddComponent<CanvasGroup>();
            }
            // A zero alpha alone would still take clicks. Turning off interactable and
            // blocksRaycasts lets them pass through the hidden panel.
            group.alpha = visible ? 1f : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }

    }
}
