// Stand-in for the game's craft parts (PartScript): a part's health, in hit points, which damage takes away.
using UnityEngine;

namespace Assets.Scripts.Craft.Parts
{
    public partial class PartScript
    {
        public float Health { get; private set; } = 100f;

        public void TakeDamage(float amount)
        {
            if (amount > 0f) Health = Mathf.Max(0f, Health - amount);
        }
    }
}
