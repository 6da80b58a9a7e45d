// Stand-in for the game root's services that 009 reads (Assets.Scripts.Game): version, resources, the user interface,
// the settings, the scene state and the network state.
using Assets.Scripts.Multiplayer;
using Assets.Scripts.Scenes;
using Assets.Scripts.Settings;
using Assets.Scripts.UI;
using UnityEngine;

namespace Assets.Scripts
{
    public partial class Game
    {
        GameSettings _settings;
        SettingsManager _settingsManager;

        public static System.Version Version => new System.Version(Application.version);

        public UserInterface UserInterface => GetComponent<UserInterface>() ?? gameObject.AddComponent<UserInterface>();
        // Read from the player's saved settings on first use.
        public GameSettings Settings => _settings ?? (_settings = GameSettings.Load());
        internal SettingsManager SettingsManager => _settingsManager ?? (_settingsManager = new SettingsManager(Settings));
    }
}
