namespace Performance
{
    // The presets, cheapest last; Off leaves the game's settings untouched.
    public enum Preset { Off, Balanced, Low, Potato, Custom }

    // Cloud cost, each level cutting more; Auto keeps the game's sky preset.
    public enum CloudDetail { Auto, Reduced, Minimal, Flat }

    // Beautify post-processing: Auto keeps the game's look, Cheap trims the costly effects, Off switches it off.
    public enum PostFxDetail { Auto, Cheap, Off }

    // Water detail, each level cutting more; Off keeps the game's water.
    public enum WaterDetail { Off, Light, Reduced, Minimal }
}
