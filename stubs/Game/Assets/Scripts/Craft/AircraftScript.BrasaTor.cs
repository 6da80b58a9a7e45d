// Stand-in for a craft's part list (AircraftScript.Parts, PartData): one entry per part script on the craft.
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Craft.Parts;

namespace Assets.Scripts.Craft
{
    public partial class AircraftScript
    {
        public List<PartData> Parts => GetComponentsInChildren<PartScript>().Select(p => p.Part).ToList();
    }
}

namespace Assets.Scripts.Craft.Parts
{
    public partial class PartData
    {
        public PartData(string name) { Name = name; }
        public string Name { get; }
    }
}
