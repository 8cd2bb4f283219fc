/*
 * Tests two fuzzy inference engines that use the same trapezoid terms on inputs a and b over 0 to
 * 10. Build makes a Mamdani system with Low and High inputs and Flee and Attack outputs for text
 * rules, and Run evaluates a single rule for given a and b. The rule-strength theory instead sets
 * up a Database and an InferenceSystem and reads the firing strength of the single output.
 */
using AForge.Fuzzy;
using AI.Fuzzy.Library;

namespace ZenlaTec.Tests.Fuzzy;

public class MamdaniFuzzySystemTests
{
    static (MamdaniFuzzySystem System, FuzzyVariable A, FuzzyVariable B, FuzzyVariable Out) Build(params string[] rules)
    {
        var system = new MamdaniFuzzySystem();
        var a = new FuzzyVariable("a", 0, 10);
        var b = new FuzzyVariable("b", 0, 10);
        foreach (var v in new[] { a, b })
        {
            // Low and High overlap between 4 and 6, so a middle value belongs partly to both: at
            // 5, each has membership 1/3.
            v.Terms.Add(new FuzzyTerm("Low", new TrapezoidMembershipFunction(0, 0, 3, 6)));
            v.Terms.Add(new FuzzyTerm("High", new TrapezoidMembershipFunction(4, 7, 10, 10)));
            system.Input.Add(v);
        }

        var output = new FuzzyVariable("out", 0, 10);
        output.Terms.Add(new FuzzyTerm("Flee", new TrapezoidMembershipFunction(0, 0, 3, 5)));
        output.Terms.Add(new FuzzyTerm("Attack", new TrapezoidMembershipFunction(5, 7, 10, 10)));
        system.Output.Add(output);
        system.Rules.AddRange(rules);
        return (system, a, b, output);
    }

    static double Run(string rule, double a, double b)
    {
        var (system, va, vb, output) = Build(rule);
        return system.Calculate(new() { [va] = a, [vb] = b })[output];
    }

    [Fact]
    public void CalculateGivesTheCentroidOfTheFiredTerms()
    {
        var (system, a, b, output) = Build(
            "if (a is Low) and (b is High) then out is Attack",
            "IF a IS High OR b IS Low THEN out IS Flee");

        // The lookups by name give the same keys as a and b. At a = 1 and b = 9 the first rule
        // fires at full strength. Attack's area is 1 on the rise from 5 to 7 plus 3 on the flat
        // part, and its moment is 19/3 + 51/2 = 191/6; dividing by 4 gives 191/24.
        var result = system.Calculate(new() { [system.InputByName("a")] = 1, [system.InputByName("b")] = 9 });

        // Only Attack (5, 7, 10, 10) fires, at full strength: its centroid is 191/24.
        Assert.Equal(191d / 24, result[system.OutputByName("out")], 6);

        // A rule edited at the same count is read on the next Calculate: Flee (0, 0, 3, 5) mirrors Attack.
        system.Rules[0] = "if (a is Low) and (b is High) then out is Flee";
        // Flee's centroid is 10 − 191/24 = 49/24.
        result = system.Calculate(new() { [a] = 1, [b] = 9 });
        Assert.Equal(49d / 24, result[output], 6);
    }

    [Theory]
    // a = 5: Low 1/3, High 1/3; b = 9: Low 0, High 1.
    [InlineData("if a is Low and b is High then out is Attack", 1d / 3)]
    [InlineData("if a is Low or b is High then out is Attack", 1d)]
    [InlineData("if not b is High then out is Attack", 0d)]
    [InlineData("if not (a is Low and b is Low) then out is Attack", 1d)]
    [InlineData("if b is Low and a is Low or b is High then out is Attack", 1d)]
    [InlineData("if b is Low and (a is Low or b is High) then out is Attack", 0d)]
    public void RulesCombineWithMinMaxAndComplement(string rule, double strength)
    {
        var database = new Database();
        foreach (var (name, value) in new[] { ("a", 5d), ("b", 9d), ("out", 0d) })
        {
            var variable = new LinguisticVariable(name, 0, 10);
            variable.AddLabel(new FuzzySet("Low", new TrapezoidMembershipFunction(0, 0, 3, 6)));
            variable.AddLabel(new FuzzySet("High", new TrapezoidMembershipFunction(4, 7, 10, 10)));
            variable.AddLabel(new FuzzySet("Attack", new TrapezoidMembershipFunction(5, 7, 10, 10)));
            variable.NumericInput = value;
            database.AddVariable(variable);
        }

        var system = new InferenceSystem(database, new CentroidDefuzzifier(100));
        system.NewRule("r", rule);
        var fired = system.ExecuteInference("out").OutputList;

        // A rule that fires nothing leaves OutputList empty, which is read here as strength 0. In
        // row 5, and binds tighter than or: min(0, 1/3) = 0, then max(0, 1) = 1. The brackets in
        // row 6 instead give min(0, max(1/3, 1)) = 0.
        Assert.Equal(strength, fired.Count == 0 ? 0 : fired.Single().FiringStrength, 9);
    }

    [Theory]
    [InlineData("if c is Low then out is Attack", typeof(KeyNotFoundException))]
    [InlineData("if a is Medium then out is Attack", typeof(KeyNotFoundException))]
    [InlineData("if a is Low then out is Retreat", typeof(KeyNotFoundException))]
    [InlineData("if a is Low out is Attack", typeof(ArgumentException))]
    [InlineData("if (a is Low then out is Attack", typeof(ArgumentException))]
    [InlineData("if a is Low then out is Attack now", typeof(ArgumentException))]
    [InlineData("a is Low then out is Attack", typeof(ArgumentException))]
    public void MalformedOrUnknownRulesFail(string rule, Type exception)
    {
        // Unknown variable or term names raise KeyNotFoundException. Broken syntax raises
        // ArgumentException: a missing then or if, an unclosed bracket, or trailing words.
        Assert.Throws(exception, () => Run(rule, 1, 1));
    }

    [Fact]
    public void NaNInputOrNoFiredRuleGivesNaN()
    {
        Assert.True(double.IsNaN(Run("if a is Low then out is Attack", double.NaN, 1)));
        // With a = 1, High has membership 0, so no rule fires, and the result is NaN just as it is
        // for a NaN input.
        Assert.True(double.IsNaN(Run("if a is High then out is Attack", 1, 1)));
    }
}
