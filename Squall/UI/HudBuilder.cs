/*
 * Assembles one player's HUD components on a single inactive object and feeds each one the shared
 * HudStyle, the player and, where needed, the input source, camera rig or item list. The object is
 * returned still inactive for the caller to activate.
 */
using Squall.Characters;
using Squall.Input;
using Squall.World;
using UnityEngine;

namespace Squall.UI
{
    /// <summary>
    /// Adds a player's HUDs, configured, to one inactive object that the scene wakes last. With a
    /// match flow the battle royale's MatchHud and MapHud come too.
    /// </summary>
    public static class HudBuilder
    {
        public static GameObject Build(SimCharacter player, PlayerCameraRig rig, MatchFlow flow)
        {
            HudStyle style = DefaultAssets.Hud;
            PlayerInputSource input = player.GetComponent<PlayerInputSource>();
            GameObject hud = SceneBootstrap.Inactive("HUD");
            // The arena and the bot range pass null here and get only the components below.
            if (flow != null)
            {
                // All five of MatchHud's sound slots get fresh silent sets, and MapHud gets a
                // blank 16x16 texture.
                hud.AddComponent<MatchHud>().Configure(player, style, flow, DefaultAssets.Sound(), DefaultAssets.Sound(),
                    DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound());
                hud.AddComponent<MapHud>().Configure(player, input, flow, DefaultAssets.Island,
                    new Texture2D(16, 16, TextureFormat.RGBA32, false));
            }
            hud.AddComponent<PlayerHud>().Configure(player, rig, style);
            hud.AddComponent<InventoryHud>().Configure(player, style);
            hud.AddComponent<BuildHud>().Configure(player, style);
            hud.AddComponent<VehicleHud>().Configure(player, style);
            hud.AddComponent<KillFeedHud>().Configure(player, style, DefaultAssets.Items);
            hud.AddComponent<DamageIndicatorHud>().Configure(player, input);
            hud.AddComponent<PauseMenu>().Configure(input, SceneBootstrap.Click());
            return hud;
        }
    }
}
