// What the Air Traffic tests share: the game's settings that leave only what a test turns on, and the default airliner
// in the player's Crafts folder.
using System.IO;

namespace Tests.AirTraffic
{
    static class AirTrafficGame
    {
        const string Config = "config jalteria.sp2.airtraffic ";

        // Nothing spawns but what a test turns on; what spawns is logged.
        internal static readonly string[] Nothing =
        {
            Config + "Performance VerboseLog true",
            Config + "Traffic Count 0", Config + "Overflights Count 0",
            Config + "\"General Aviation\" Count 0", Config + "Helicopters Count 0",
            Config + "\"Parked Aircraft\" Enabled false", Config + "\"Ground Traffic\" Enabled false",
            Config + "Ambient Blimp false", Config + "Ambient Balloons false",
        };

        // Of the airliner kinds, only the default airliner.
        internal static readonly string[] OnlyAirliners = { Config + "Traffic BizjetShare 0", Config + "Traffic TurbopropShare 0" };

        // The player's Crafts folder in a game folder.
        internal static string Crafts(string root) => Path.Combine(root, "UserData", "UserData", "Crafts");

        // The default airliner (Traffic/Crafts "Boeing737.xml") from the player's Crafts folder: the part looks for its
        // bundled crafts beside its assembly, which stays loaded from the first test's game folder, gone by now.
        internal static void WithAirliner(string root)
        {
            string crafts = Crafts(root);
            Directory.CreateDirectory(crafts);
            File.Copy(Path.Combine(root, "BepInEx", "plugins", "AirTraffic", "data", "crafts", "Boeing737.xml"), Path.Combine(crafts, "Boeing737.xml"));
        }
    }
}
