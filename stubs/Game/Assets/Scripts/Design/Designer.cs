// Stand-in for the craft designer's undo: each step keeps the whole craft's XML.
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using UnityEngine;

namespace Assets.Scripts.Design
{
    public class Designer : MonoBehaviour
    {
        public UndoHistory<UndoStep> UndoHistory { get; } = new UndoHistory<UndoStep>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task CreateUndoStepAsync(string name, string description, XElement craftXml)
        {
            UndoHistory.Add(new UndoStep(Encoding.UTF8.GetBytes(craftXml.ToString(SaveOptions.DisableFormatting))));
            return Task.CompletedTask;
        }
    }
}
