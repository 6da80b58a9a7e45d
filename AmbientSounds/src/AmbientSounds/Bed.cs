namespace AmbientSounds
{
    // The looping ambience layers, in the order of Plugin's BedGain, BedFiles and BedNames.
    internal enum Bed
    {
        Ocean,
        NatureDay,
        Crickets,
        City,
        Airport,
        Storm,
        Wind
    }
}
