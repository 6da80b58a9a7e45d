namespace GraphicsPlus
{
    /// <summary>Off = the game's own graphics; Custom = whatever the feature entries say.</summary>
    public enum GraphicsPreset
    {
        Off,
        Crisp,
        Cinematic,
        Custom,
    }

    public enum AntiAliasingChoice
    {
        GameSetting,
        TAA,
        SMAAHigh,
    }

    public enum MotionBlurChoice
    {
        Off,
        ObjectsOnly,
        CameraAndObjects,
        CameraOnly,
    }

    /// <summary>
    /// GameDefault leaves the game's curve. Off is the same value: the code that pushes the look
    /// treats Off as "push nothing".
    /// </summary>
    public enum TonemapChoice
    {
        GameDefault,
        Off = GameDefault,
        Linear,
        ACESFitted,
        ACES,
        AGX,
    }

    /// <summary>A minimum for HBAO. GameDefault (also Off) leaves the game's quality alone.</summary>
    public enum AmbientOcclusionChoice
    {
        GameDefault,
        Off = GameDefault,
        High,
        Highest,
    }

    /// <summary>A minimum size for the sun's shadow map; GameDefault leaves the game's.</summary>
    public enum ShadowResolutionChoice
    {
        GameDefault,
        R2048,
        R4096,
        R8192,
    }
}
