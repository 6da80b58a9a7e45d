namespace Birds
{
    /// <summary>The kinds of bird; the value indexes Species.All.</summary>
    internal enum SpeciesId { Gull, Crow, Starling, Pigeon, Raptor }

    /// <summary>How a flock moves: along a heading, circling its anchor, or climbing in a thermal.</summary>
    internal enum FlockMode { Transit, Orbit, Thermal }

    /// <summary>What a bird strike does (Plugin.BirdStrikes).</summary>
    internal enum StrikeMode { Off, FeathersOnly, Damage }

    /// <summary>Which bird model draws the birds (Plugin.Model).</summary>
    internal enum ModelChoice { Auto, GameModel, SimpleModel }
}
