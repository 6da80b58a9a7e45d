// The stand-in map's Daland harbour (for 011 Sea Traffic): a quay standing in the water off the west shore, with the
// game's moored ferry alongside, a lighthouse at its north end and a container crane on the shore behind it.
using UnityEngine;

namespace StandIn
{
    internal static partial class MapContent
    {
        static void BuildHarbour()
        {
            Block("Daland Harbour", new Vector3(8480f, 1f, 686f), new Vector3(20f, 2f, 400f));
            Block("Daland Lighthouse", new Vector3(8480f, 15f, 910f), new Vector3(6f, 30f, 6f));
            Block("Daland Crane", new Vector3(8620f, 22.5f, 560f), new Vector3(30f, 45f, 40f));
            Ship("Ferry", new Vector3(8450f, 0f, 540f), 80f, 16f);
        }

        static void Block(string name, Vector3 centre, Vector3 size)
        {
            var block = new GameObject(name);
            block.transform.position = centre;
            block.AddComponent<BoxCollider>().size = size;
        }
    }
}
