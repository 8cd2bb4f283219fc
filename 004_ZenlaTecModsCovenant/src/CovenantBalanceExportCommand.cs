/*
 * Reads a tech-tree JSON file, keeps the nodes marked "implemented", and checks each non-power
 * node's cost and build time against the loaded mod rules before describing it. Actor traits, the
 * "covenant" weapons, the player and world traits, and other actors with faction prefixes are
 * turned into plain nested objects by reflection through Trait, Fields and Value. The result is
 * written as indented JSON. Any failed check throws before the output file is written. Run sets
 * Game.ModData first; the static helpers share no state.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant
{
    public sealed class CovenantBalanceExportCommand : IUtilityCommand
    {
        string IUtilityCommand.Name => "--covenant-balance-export";
        /// <summary>
        /// args[0] is never read; args[1] is the tech-tree JSON path and args[2] is the output
        /// path.
        /// </summary>
        bool IUtilityCommand.ValidateArguments(string[] args) => args.Length == 3;

        [Desc("TECH_TREE_JSON OUTPUT_JSON", "Read resolved native balance configuration without creating a world or changing gameplay.")]
        void IUtilityCommand.Run(Utility utility, string[] args)
        {
            var mod = Game.ModData = utility.ModData;
            using var document = JsonDocument.Parse(File.ReadAllText(args[1]));
            // A node without a "status" property makes GetProperty throw. Power nodes skip the
            // rules lookup and are later copied as raw JSON.
            var nodes = document.RootElement.GetProperty("nodes").EnumerateArray().Where(n => n.GetProperty("status").GetString() == "implemented").ToArray();
            var actors = nodes.Where(n => n.GetProperty("kind").GetString() != "power").Select(n =>
            {
                var id = n.GetProperty("id").GetString();
                var info = mod.DefaultRules.Actors[id];
                var build = info.TraitInfo<BuildableInfo>();
                var cost = info.TraitInfo<ValuedInfo>().Cost;
                // A mismatch on any actor aborts the whole export. The lazy Select runs at the
                // ToArray below, so no file is written.
                if (cost != n.GetProperty("cost").GetInt32() || build.BuildDuration != n.GetProperty("buildTicks").GetInt32())
                    throw new InvalidDataException("Native catalog mismatch: " + id);
                var modifier = build.BuildDurationModifier;
                return new
                {
                    id, faction = n.GetProperty("faction").GetString(), kind = n.GetProperty("kind").GetString()!, raw = n,
                    cost, build.BuildDuration, modifier, prerequisites = build.Prerequisites,
                    queue = build.Queue.OrderBy(q => q).ToArray(), queueAction = build.BuildAtProductionType,
                    traits = info.TraitInfos<TraitInfo>().Select(Trait).ToArray()
                };
            }).OrderBy(a => a.id).ToArray();
            // Each listed faction needs exactly sixteen implemented unit nodes. Fifteen or
            // seventeen both throw.
            foreach (var faction in new[] { "judah", "egypt", "babylon" })
                if (actors.Count(a => a.faction == faction && a.kind == "unit") != 16) throw new InvalidDataException("Need all sixteen native units for " + faction);
            // The weapon keys are matched by ordinal prefix and ordered, so the dictionary is
            // built in key order. Projectile and Warheads are emitted separately here, which is
            // why Fields leaves them out.
            var weapons = mod.DefaultRules.Weapons.Where(w => w.Key.StartsWith("covenant", StringComparison.Ordinal))
                .OrderBy(w => w.Key).ToDictionary(w => w.Key, w => new
                {
                    fields = Fields(w.Value),
                    projectile = w.Value.Projectile == null ? null : new { type = w.Value.Projectile.GetType().Name, fields = Fields(w.Value.Projectile) },
                    warheads = w.Value.Warheads.Select(warhead => new { type = warhead.GetType().Name, fields = Fields(warhead) }).ToArray()
                });
            var payload = new
            {
                schema = 1, engineSource = "release-20250330", excludedCrateMultiplier = 40,
                semantics = "Native EnabledByDefault: all dynamic conditions unset, not a claim about every live actor state.",
                actors, powers = nodes.Where(n => n.GetProperty("kind").GetString() == "power").ToArray(), weapons,
                otherComparableActors = mod.DefaultRules.Actors.Values.Where(a =>
                    (a.Name.StartsWith("eg_", StringComparison.Ordinal) || a.Name.StartsWith("ba_", StringComparison.Ordinal) || a.Name.StartsWith("ju_", StringComparison.Ordinal))
                    && !actors.Any(b => b.id == a.Name)).OrderBy(a => a.Name).Select(a => new { id = a.Name, traits = a.TraitInfos<TraitInfo>().Select(Trait).ToArray() }).ToArray(),
                sharedPlayerTraits = mod.DefaultRules.Actors["player"].TraitInfos<TraitInfo>().Select(Trait).ToArray(),
                sharedMovementModifiers = mod.DefaultRules.Actors["world"].TraitInfos<TraitInfo>().Where(t => t is LocomotorInfo).Select(Trait).ToArray(),
                caveat = "Resolved configuration only. No world, paid production, targeting, pathfinding, combat, random stream or actor state is simulated by this command."
            };
            // WriteAllText replaces any existing file. A trailing newline is appended after the
            // JSON.
            File.WriteAllText(args[2], JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }) + "\n");
            Console.WriteLine($"Exported resolved balance catalog: {actors.Length} actors, {weapons.Count} weapons.");
        }

        /// <summary>
        /// A trait that is not conditional always reports enabled = true; a conditional one reports
        /// its EnabledByDefault. ranges stays null unless the trait is an armament.
        /// </summary>
        internal static object Trait(TraitInfo info)
        {
            var t = info.GetType().Name;
            var enabled = info is not ConditionalTraitInfo c || c.EnabledByDefault;
            var armament = info as ArmamentInfo;
            return new { trait = t, enabled, ranges = armament?.ModifiedRange.Length, fields = Fields(info) };
        }
        /// <summary>
        /// Only public instance fields are read, so properties are absent. Keys are sorted
        /// ordinally and recursion starts at depth 0.
        /// </summary>
        internal static System.Collections.Generic.SortedDictionary<string, object?> Fields(object value) => new(value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Where(f => f.Name is not "Projectile" and not "Warheads")
            .ToDictionary(f => f.Name, f => Value(f.GetValue(value), 0)), StringComparer.Ordinal);
        /// <summary>
        /// Flattens one field value into a JSON-friendly shape, recursing with depth + 1. For
        /// example, a list of lists is read at 0, its items at 1 and their items at 2.
        /// </summary>
        private static object? Value(object? value, int depth)
        {
            // Strings are returned here, before the IEnumerable branch, so they are not split into
            // characters.
            if (value is null || value is string || value.GetType().IsPrimitive || value is bool || value is decimal) return value;
            if (value.GetType().IsEnum) return value.ToString();
            if (value is WDist d) return d.Length;
            if (value is WAngle angle) return angle.Angle;
            if (value is ZenlaTec.Support.BooleanExpression expression) return expression.Expression;
            // WDist, WAngle and expressions are converted at any depth. Other values at depth 5 or
            // more are reduced to their type name and ToString, which stops runaway nesting.
            if (depth >= 5) return new { type = value.GetType().Name, value = value.ToString() };
            if (value is IDictionary dictionary)
            {
                var result = new System.Collections.Generic.SortedDictionary<string, object?>(StringComparer.Ordinal);
                // The keys become strings in a sorted dictionary, so the order is stable. Two keys
                // with the same text would overwrite each other.
                foreach (DictionaryEntry entry in dictionary) result[entry.Key.ToString()!] = Value(entry.Value, depth + 1);
                return result;
            }
            if (value is IEnumerable enumerable) return enumerable.Cast<object?>().Select(v => Value(v, depth + 1)).ToArray();
            var fields = value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            // An object with no public fields falls back to type and ToString. Unlike Fields, this
            // nested dictionary is not sorted.
            return fields.Length == 0 ? new { type = value.GetType().Name, value = value.ToString() } : fields.ToDictionary(f => f.Name, f => Value(f.GetValue(value), depth + 1));
        }
    }
}
