// Stand-in for the game's craft files (Assets.Scripts.Craft.CraftFiles): the player's Crafts folder (under the game's
// data folder) and a craft file found there by name.
using System;
using System.IO;
using System.Xml.Linq;

namespace Assets.Scripts.Craft.CraftFiles
{
    public class CraftFileInfo
    {
        internal CraftFileInfo(string path) { FullFilePath = path; }

        public string FullFilePath { get; }

        public XElement LoadXml(bool throwOnError)
        {
            try { return XDocument.Load(FullFilePath).Root; }
            catch (Exception) when (!throwOnError) { return null; }
        }
    }

    public class CraftDatabase
    {
        public static string Folder => Path.Combine(UnityEngine.Application.persistentDataPath, "UserData", "Crafts");

        // A craft is found by its file name, with or without ".xml".
        public bool TryGetCraft(string name, out CraftFileInfo file)
        {
            file = null;
            if (string.IsNullOrWhiteSpace(name)) return false;
            string path = Path.Combine(Folder, Path.GetFileName(name.Trim()));
            if (!path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) path += ".xml";
            if (!File.Exists(path)) return false;
            file = new CraftFileInfo(path);
            return true;
        }
    }
}
