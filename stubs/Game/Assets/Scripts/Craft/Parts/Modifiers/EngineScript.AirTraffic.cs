// Stand-in for the game's craft engine interface (ICraftEngine): what makes a craft go forwards; every engine is one.
namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public interface ICraftEngine
    {
    }

    public abstract partial class EngineScript : ICraftEngine
    {
    }
}
