// Stand-in for the game's craft lights and inputs (Assets.Scripts.Craft.Parts.Modifiers): a light part's data with its
// blink program, the beacon and plain light modifiers carrying it, and an input controller's input name.
using System.Collections.Generic;

namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public class BeaconLightData
    {
        // Seconds on and off, alternating, starting with on.
        private List<float> _blinkProgram = new List<float>();

        public float Intensity { get; set; } = 1f;

        public float GetDurationForBlinkProgramStep(int step)
            => _blinkProgram.Count == 0 ? float.MaxValue : _blinkProgram[step % _blinkProgram.Count];

        internal List<float> BlinkProgram => _blinkProgram;
    }

    public class BeaconLightScript : PartModifierScript
    {
        public BeaconLightData BeaconLight { get; internal set; } = new BeaconLightData();
    }

    public class LightScript : PartModifierScript
    {
        public BeaconLightData BeaconLight { get; internal set; } = new BeaconLightData();
    }

    public class InputControllerData
    {
        public string Input { get; internal set; }
    }
}
