/*
 * Stand-in for the game's Steam client (Il2CppFacepunch.Steamworks.Win64): only the signed-in
 * player's name, which the host sets.
 */
namespace Il2CppSteamworks;

public static class SteamClient
{
    public static string? Name { get; set; }
}
