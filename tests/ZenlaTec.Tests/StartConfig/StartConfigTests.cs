/*
 * Deserializes begin-game JSON and checks which StartConfig defaults apply when fields are
 * missing.
 */
using System.Text.Json;

namespace ZenlaTec.Tests.StartConfig;

public class StartConfigTests
{
    [Fact]
    public void BeginGameJsonKeepsTheDocumentedDefaults()
    {
        const string json = """
            {"schemaVersion": 1, "mapUid": "abc", "gameSpeed": "default",
             "local": {"slot": "Multi0", "faction": "judah"},
             "slots": [{"slot": "Multi1", "botType": "normal"}],
             "options": {"shroud": "true"}}
            """;

        // Web defaults match camelCase JSON names without regard to case, such as mapUid to
        // MapUid.
        var config = JsonSerializer.Deserialize<ZenlaTec.StartConfig>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var bare = JsonSerializer.Deserialize<ZenlaTec.StartConfig>("{}", new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        // transport and randomSeed are not in the JSON, so they take the defaults "local" and
        // null.
        Assert.Equal(("abc", 1, "local", (int?)null), (config.MapUid, config.SchemaVersion, config.Transport, config.RandomSeed));
        Assert.Equal(("Commander", "judah"), (config.Local!.Name, config.Local.Faction));
        // The slot gives only slot and botType, so Kind defaults to "open" and Faction to
        // "Random".
        Assert.Equal(("open", "normal", "Random"), (config.Slots[0].Kind, config.Slots[0].BotType, config.Slots[0].Faction));
        Assert.Equal("true", config.Options["shroud"]);
        // An empty object still yields an empty Slots collection rather than null.
        Assert.Empty(bare.Slots);
        Assert.Equal("local", bare.Transport);
    }
}
