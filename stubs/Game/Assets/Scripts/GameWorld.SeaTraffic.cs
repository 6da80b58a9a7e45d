// Stand-in for the game's GameWorld, the member 011 Sea Traffic needs: the floating origin moving adds to the offset, then the game's OnFloatingOriginChanged runs.
using UnityEngine;

namespace Assets.Scripts
{
    public partial class GameWorld
    {
        internal void MoveOrigin(Vector3 shift)
        {
            FloatingOriginOffset += shift;
            OnFloatingOriginChanged();
        }
    }
}
