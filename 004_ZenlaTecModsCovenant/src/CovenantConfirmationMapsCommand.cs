/*
 * For three fixed map directories under a project root, reads map.yaml and map.bin and checks the
 * tileset, the start layouts and the absence of top-level weapon or sequence overrides. It then
 * writes one JSON file that holds the SHA-256 of both files, map.bin in base64, the parsed YAML
 * tree and each listed slot's home location and owned actors. It refuses to run if the output
 * exists or either lock file is present, and it writes only after all three maps pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ZenlaTec;

namespace ZenlaTec.Mods.Covenant
{
    public sealed class CovenantConfirmationMapsCommand : IUtilityCommand
    {
        string IUtilityCommand.Name => "--covenant-confirmation-maps";
        /// <summary>
        /// args[1] is the project root; args[2] is the JSON path to create.
        /// </summary>
        bool IUtilityCommand.ValidateArguments(string[] args) => args.Length == 3;
        /// <summary>
        /// The digest is given as lowercase hexadecimal.
        /// </summary>
        private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        /// <summary>
        /// Recursively turns a MiniYaml node and its children into key/value/nodes objects for
        /// serialization.
        /// </summary>
        private static object Tree(MiniYamlNode n) => new { key = n.Key, value = n.Value.Value, nodes = n.Value.Nodes.Select(Tree).ToArray() };

        [Desc("PROJECT_ROOT NEW_JSON", "Export three fixed native-parsed terrain/start templates for a private confirmation; no world or gameplay edits.")]
        void IUtilityCommand.Run(Utility utility, string[] args)
        {
            var root = Path.GetFullPath(args[1]);
            // This check runs before any map is read, so an existing export is left untouched.
            if (File.Exists(args[2])) throw new InvalidOperationException("Refuse to overwrite a template export.");
            if (File.Exists(Path.Combine(root, "artifacts/zenlatec/native-fixture.lock")) || File.Exists(Path.Combine(root, "artifacts/zenlatec/faction-balance-driver.lock")))
                throw new InvalidOperationException("A native scope is open.");
            var maps = new List<object>();
            // Each tuple holds the export id, the map directory and the player slots to extract.
            // The first entry's id differs from its directory.
            foreach (var item in new[] { ("original","match-egypt-judah", new[]{"Judah","Opposition"}), ("wilderness-of-zin","wilderness-of-zin",new[]{"Player1","Player2"}), ("pass-of-michmash","pass-of-michmash",new[]{"Player1","Player2"}) })
            {
                var dir = Path.Combine(root, "zenlatec/mods/covenant/maps", item.Item2);
                // The hashes cover the raw file bytes, independent of how MiniYaml parses the
                // file.
                var rawBytes = File.ReadAllBytes(Path.Combine(dir, "map.yaml"));
                var binBytes = File.ReadAllBytes(Path.Combine(dir, "map.bin"));
                var nodes = MiniYaml.FromFile(Path.Combine(dir, "map.yaml"));
                // Single throws if Tileset is missing or repeated, as do the Players and Actors
                // lookups.
                if (nodes.Single(n => n.Key == "Tileset").Value.Value != "DESERT") throw new InvalidDataException("Confirmation requires the predeclared desert maps.");
                var players = nodes.Single(n => n.Key == "Players").Value.Nodes;
                var starts = item.Item3.Select(slot =>
                {
                    var player = players.Single(n => n.Key == "PlayerReference@" + slot);
                    // An actor counts for a slot only when its Owner child equals the slot name.
                    // Actors with no Owner are skipped.
                    var actors = nodes.Single(n => n.Key == "Actors").Value.Nodes.Where(n => n.Value.Nodes.SingleOrDefault(x => x.Key == "Owner")?.Value.Value == slot).ToArray();
                    if (actors.Length != 5) throw new InvalidDataException("Expected the existing five-actor start template.");
                    return new { slot, location = player.Value.Nodes.Single(n => n.Key == "HomeLocation").Value.Value, actors = actors.Select(Tree).ToArray() };
                }).ToArray();
                // This check runs after the starts are built. Any throw inside the loop aborts the
                // run before the file is written.
                if (nodes.Any(n => n.Key is "Weapons" or "Sequences")) throw new InvalidDataException("Unexpected source-map content override.");
                maps.Add(new { id=item.Item1, directory=item.Item2, players=item.Item3, rawMapSha256=Hash(rawBytes), mapBinSha256=Hash(binBytes), mapBinBase64=Convert.ToBase64String(binBytes), parsedYaml=nodes.Select(Tree).ToArray(), starts });
            }
            File.WriteAllText(args[2], JsonSerializer.Serialize(new { schema=1, source="native-parsed-confirmation-layouts", maps, caveat="Read-only MiniYaml export. Private two-site fixtures retain exact map.bin and neutral actors but use explicit native bot player references; not a human multiplayer certification." }, new JsonSerializerOptions{WriteIndented=true})+"\n");
            Console.WriteLine("Exported three native-parsed confirmation layouts.");
        }
    }
}
