/*
 * Creates the match players, but only on maps whose title starts with the fixed test prefix; any
 * other map throws. It checks the lobby option for native bots. If the option is off, it hands off
 * unchanged to CreateMapPlayers. If it is on, it sets the Judah slot client's Bot to "judah" only
 * while CreateMapPlayers runs, and the finally block puts the previous value back even if creation
 * throws.
 */
using System;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Support;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

public sealed class CovenantMatchPlayers : ICreatePlayers
{
    void ICreatePlayers.CreatePlayers(World world, MersenneTwister playerRandom)
    {
        if (!world.Map.Title.StartsWith("Covenant Match Test - ", StringComparison.Ordinal))
            throw new InvalidOperationException("Native match players are confined to hidden fixed test maps.");
        // Only the exact string "True" turns on the bot path; any other value, or a missing
        // option, uses normal map players.
        if (world.LobbyInfo.GlobalSettings.OptionOrDefault("covenant-test-native-bots", "False") != "True")
        {
            ((ICreatePlayers)new CreateMapPlayers()).CreatePlayers(world, playerRandom);
            return;
        }

        var client = world.LobbyInfo.ClientInSlot("Judah") ?? throw new InvalidOperationException("Native match fixture requires the west client.");
        var originalBot = client.Bot;
        try
        {
            client.Bot = "judah";
            ((ICreatePlayers)new CreateMapPlayers()).CreatePlayers(world, playerRandom);
        }
        finally
        {
            client.Bot = originalBot;
        }
    }
}
