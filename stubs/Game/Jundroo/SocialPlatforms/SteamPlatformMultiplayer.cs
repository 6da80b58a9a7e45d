// Stand-in for the game's Steam multiplayer layer: friends' avatar textures (medium 64 px, small 32 px). Without a
// Steam client here, each avatar is blank.
using UnityEngine;

namespace Jundroo.SocialPlatforms.Steam.Multiplayer
{
    public class SteamPlatformMultiplayer
    {
        public Texture2D GetMediumFriendAvatar(ulong steamId)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false, false);
            texture.name = "Avatar " + steamId;
            return texture;
        }

        public Texture2D GetSmallFriendAvatar(ulong steamId)
        {
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false, false);
            texture.name = "Avatar " + steamId;
            return texture;
        }
    }
}
