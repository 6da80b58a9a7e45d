namespace ClassicIslands.Shared
{
    /// <summary>Tags on config entries that the mod menu reads.</summary>
    internal static class MenuTags
    {
        /// <summary>The entry's label in the menu.</summary>
        public static string Label(string text) => "valdaren:label=" + text;
    }
}
