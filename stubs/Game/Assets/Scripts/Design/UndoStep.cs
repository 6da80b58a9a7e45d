// Stand-in for a designer undo step: the craft's XML as bytes.
namespace Assets.Scripts.Design
{
    public class UndoStep
    {
        public UndoStep(byte[] xmlBytes) { XmlBytes = xmlBytes; }

        public byte[] XmlBytes { get; }
    }
}
