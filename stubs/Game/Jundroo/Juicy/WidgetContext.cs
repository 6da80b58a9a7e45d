// Stand-in for the game's UI builder (Jundroo.Juicy): widgets from XML elements and from the templates of a
// stylesheet, with their ids, classes, styles and scripts. A script named by a layout is resolved through the game's
// ResourceLoader.GetScriptType and gets OnWidgetInitialized once its widgets are built.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts;
using Jundroo.Common.UI;
using Jundroo.Juicy.Widgets;
using UnityEngine;

namespace Jundroo.Common.UI
{
    // The base of the scripts a layout attaches to its widgets.
    public abstract class WidgetScript : MonoBehaviour
    {
        public Widget Widget { get; private set; }

        public virtual void OnWidgetInitialized(Widget widget) { Widget = widget; }
    }
}

namespace Jundroo.Juicy
{

    // Styles by class, the templates, and the sheets a layout refers to by path.
    public sealed class Stylesheet
    {
        readonly List<(string[] Match, XElement Style)> _styles = new List<(string[], XElement)>();
        readonly Dictionary<string, XElement> _templates = new Dictionary<string, XElement>();

        // A layout's <Stylesheets>: sheets by path (the game's resources) and inline ones.
        public static Stylesheet FromLayout(XElement stylesheets, ResourceLoader loader)
        {
            var sheet = new Stylesheet();
            foreach (XElement s in stylesheets?.Elements("Stylesheet") ?? Enumerable.Empty<XElement>())
            {
                string path = (string)s.Attribute("path");
                sheet.Add(path != null ? loader.LoadXml(path) ?? throw new ArgumentException("no stylesheet " + path) : s);
            }
            return sheet;
        }

        void Add(XElement sheet)
        {
            foreach (XElement style in sheet.Elements("Styles").Elements("Style"))
                _styles.Add((((string)style.Attribute("class") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), style));
            foreach (XElement template in sheet.Elements("Templates").Elements("Template"))
                _templates[(string)template.Attribute("id")] = template;
        }

        internal XElement Template(string id)
            => _templates.TryGetValue(id, out XElement t) ? t : throw new ArgumentException("no template " + id);

        // Style attributes for a widget of that element and those classes; the element's own attributes win.
        internal IEnumerable<XAttribute> StylesFor(string element, ICollection<string> classes)
            => _styles.Where(s => s.Match.Length > 0 && s.Match.All(m => m == element || classes.Contains(m)))
                      .SelectMany(s => s.Style.Attributes().Where(a => a.Name != "class"));
    }

    public sealed class WidgetContext
    {
        static readonly Dictionary<string, Type> Kinds = new Dictionary<string, Type>
        {
            ["Button"] = typeof(ButtonWidget), ["Text"] = typeof(TextWidget), ["Toggle"] = typeof(ToggleWidget),
            ["Slider"] = typeof(SliderWidget), ["Spinner"] = typeof(SpinnerWidget), ["TextInput"] = typeof(TextInputWidget),
        };

        readonly ResourceLoader _loader;

        public WidgetContext(ResourceLoader loader) { _loader = loader; }

        public Widget CreateWidget(XElement xml, Widget parent, Stylesheet stylesheet)
        {
            var scripts = new List<(WidgetScript, Widget)>();
            Widget widget = Build(xml, parent, stylesheet, scripts);
            foreach (var (script, owner) in scripts) script.OnWidgetInitialized(owner);
            return widget;
        }

        public Widget CreateWidgetFromTemplate(string templateId, Widget parent, List<XAttribute> parameters)
            => CreateWidget(Expand(parent.Stylesheet.Template(templateId), parameters), parent, parent.Stylesheet);

        // A template's single child, with each "{name}" in its attributes replaced by that parameter (or nothing).
        static XElement Expand(XElement template, IEnumerable<XAttribute> parameters)
        {
            var values = parameters.ToDictionary(p => p.Name.LocalName, p => p.Value);
            var copy = new XElement(template.Elements().First());
            foreach (XAttribute a in copy.DescendantsAndSelf().SelectMany(e => e.Attributes()).ToList())
                foreach (var v in values.Keys.Concat(new[] { "label", "tooltip", "title" }).Distinct())
                    a.Value = a.Value.Replace("{" + v + "}", values.TryGetValue(v, out string s) ? s : "");
            return copy;
        }

        Widget Build(XElement xml, Widget parent, Stylesheet sheet, List<(WidgetScript, Widget)> scripts)
        {
            if (xml.Name == "Instance")
            {
                // A template instance: the template's widgets, with the instance's sections put in its placeholders.
                XElement expanded = Expand(sheet.Template((string)xml.Attribute("templateId")), xml.Attributes());
                foreach (XAttribute a in xml.Attributes()) expanded.SetAttributeValue(a.Name, a.Value);
                Widget root = Build(expanded, parent, sheet, scripts);
                foreach (XElement section in xml.Elements("Section"))
                {
                    Widget holder = root.GetComponentsInChildren<Widget>(true)
                        .FirstOrDefault(w => w.Attributes.TryGetValue("section", out string id) && id == (string)section.Attribute("sectionId"))
                        ?? throw new ArgumentException("no section " + (string)section.Attribute("sectionId"));
                    foreach (XElement child in section.Elements()) Build(child, holder, sheet, scripts);
                }
                return root;
            }

            string element = xml.Name.LocalName;
            var go = new GameObject((string)xml.Attribute("id") ?? element);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            Type kind = Kinds.TryGetValue(element, out Type k) ? k : typeof(Widget);
            if (kind == typeof(SliderWidget)) go.AddComponent<UnityEngine.UI.Slider>();
            var widget = (Widget)go.AddComponent(kind);
            widget.Context = this;
            widget.Stylesheet = sheet;
            widget.Id = (string)xml.Attribute("id");
            foreach (string c in ((string)xml.Attribute("class") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                widget.Classes.Add(c);
            foreach (XAttribute a in sheet.StylesFor(element, widget.Classes)) widget.Attributes[a.Name.LocalName] = a.Value;
            foreach (XAttribute a in xml.Attributes()) widget.Attributes[a.Name.LocalName] = a.Value;
            if (widget is TextWidget text) text.Text = (string)xml.Attribute("text") ?? "";
            if ((string)xml.Attribute("startVisible") == "false") widget.Visible = false;

            foreach (XElement child in xml.Elements()) Build(child, widget, sheet, scripts);

            string scriptName = (string)xml.Attribute("script");
            if (scriptName != null)
            {
                Type type = _loader.GetScriptType(scriptName) ?? throw new ArgumentException("no script type " + scriptName);
                scripts.Add(((WidgetScript)go.AddComponent(type), widget));
            }
            return widget;
        }
    }
}
