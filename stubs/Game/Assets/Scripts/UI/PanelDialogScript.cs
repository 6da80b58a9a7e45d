// Stand-in for the game's dialogs (Assets.Scripts.UI: PanelDialogScript, UserInterface): a dialog is a layout's root
// widget with its script; the user interface opens dialogs from layouts and knows which are open.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Jundroo.Common.UI;
using Jundroo.Juicy;
using Jundroo.Juicy.Widgets;
using UnityEngine;

namespace Assets.Scripts.UI
{
    public class PanelDialogScript : WidgetScript
    {
        bool _closed;

        public virtual bool IsModal => true;

        public bool IsClosed => _closed || this == null;

        public event Action<PanelDialogScript> Closed;

        public void Close()
        {
            if (IsClosed) return;
            _closed = true;
            Closed?.Invoke(this);
            Destroy(gameObject);
        }
    }

    public partial class UserInterface : MonoBehaviour
    {
        readonly List<PanelDialogScript> _dialogs = new List<PanelDialogScript>();
        WidgetContext _context;

        WidgetContext Context => _context ?? (_context = new WidgetContext(Game.Instance.ResourceLoader));

        // The open dialogs, the newest last.
        public IReadOnlyList<PanelDialogScript> Dialogs
        {
            get
            {
                _dialogs.RemoveAll(d => d.IsClosed);
                return _dialogs;
            }
        }

        // Shown ones: the flight menu, for one, is hidden while the flight runs.
        public bool AnyDialogsOpen => Dialogs.Any(d => d.gameObject.activeInHierarchy);

        // Builds the layout at path (through the game's ResourceLoader) and returns its script of type T.
        public T CreateDialog<T>(string path) where T : PanelDialogScript
        {
            XElement layout = Game.Instance.ResourceLoader.LoadXml(path) ?? throw new ArgumentException("no layout " + path);
            Stylesheet sheet = Stylesheet.FromLayout(layout.Element("Stylesheets"), Game.Instance.ResourceLoader);
            var roots = layout.Element("Widgets").Elements().Select(e => Context.CreateWidget(e, null, sheet)).ToList();
            T dialog = roots.Select(w => w.GetComponent<T>()).FirstOrDefault(d => d != null);
            if (dialog == null)
            {
                foreach (Widget w in roots) w.Destroy();
                throw new InvalidOperationException("the layout " + path + " has no " + typeof(T).Name);
            }
            _dialogs.Add(dialog);
            return dialog;
        }
    }
}
