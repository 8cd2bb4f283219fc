/*
 * Builds an inference system from the input and output variables, their terms and the rule
 * strings, and turns input values into crisp outputs. Calculate drops any cached engine and
 * rebuilds it through Initialize, then sets each input by variable name. It then runs inference
 * for each output and defuzzifies the result with its own centroid over that output's range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AForge.Fuzzy;

namespace AI.Fuzzy.Library;

public sealed class MamdaniFuzzySystem
{
    private InferenceSystem? engine;
    private int ruleCount;

    public List<FuzzyVariable> Input { get; } = new();
    public List<FuzzyVariable> Output { get; } = new();
    public List<string> Rules { get; } = new();

    /// <summary>
    /// Single throws unless exactly one variable has the name, so names must be unique within each
    /// list.
    /// </summary>
    public FuzzyVariable InputByName(string name)
    {
        return Input.Single(v => v.Name == name);
    }

    public FuzzyVariable OutputByName(string name)
    {
        return Output.Single(v => v.Name == name);
    }

    public string ParseRule(string rule)
    {
        return rule;
    }

    private void Initialize()
    {
        // Rebuilds when no engine is cached or the rule count changes; Calculate clears the cached
        // engine so edited rules, terms or variables are always picked up.
        if (engine != null && ruleCount == Rules.Count)
            return;

        var database = new Database();
        foreach (var fuzzyVariable in Input.Concat(Output))
        {
            var variable = new LinguisticVariable(fuzzyVariable.Name, fuzzyVariable.Min, fuzzyVariable.Max);
            foreach (var term in fuzzyVariable.Terms)
            {
                variable.AddLabel(new FuzzySet(term.Name, term.MembershipFunction));
            }
            database.AddVariable(variable);
        }
        
        engine = new InferenceSystem(database, new CentroidDefuzzifier(100));
        // Each rule is named by its index, for example "0" and "1".
        for (var i = 0; i < Rules.Count; i++)
            engine.NewRule(i.ToString(CultureInfo.InvariantCulture), Rules[i]);

        ruleCount = Rules.Count;
    }

    public Dictionary<FuzzyVariable, double> Calculate(Dictionary<FuzzyVariable, double> inputs)
    {
        engine = null;
        Initialize();

        // The indexer throws if any input variable is missing from the dictionary.
        foreach (var variable in Input)
            engine!.SetInput(variable.Name, inputs[variable]);
        
        var result = new Dictionary<FuzzyVariable, double>();
        foreach (var variable in Output)
        {
            var outputFuzzySet = engine!.ExecuteInference(variable.Name);
            // A NaN in any input value makes every output NaN.
            result.Add(variable, inputs.Values.Any(double.IsNaN) ? double.NaN : Centroid(outputFuzzySet, variable));
        }

        return result;
    }

    private static double Centroid(FuzzyOutput output, FuzzyVariable variable)
    {
        // Each rule clips its label's membership at the rule's firing strength, and the rules are
        // combined by taking the maximum.
        double Membership(double x)
        {
            var result = 0d;
            foreach (var outputConstraint in output.OutputList)
                result = Math.Max(result, Math.Min(outputConstraint.FiringStrength,
                    output.OutputVariable.GetLabelMembership(outputConstraint.Label, x)));

            return result;
        }

        // The range is split into 50 intervals; for example, 0 to 100 gives dx = 2, sampled at 0,
        // 1 and 2, then 2, 3 and 4.
        var dx = (variable.Max - variable.Min) / 50;
        var numerator = 0d;
        var denominator = 0d;
        for (var i = 0; i < 50; i++)
        {
            var a = variable.Min + dx * i;
            var b = a + dx / 2;
            var c = variable.Min + dx * (i + 1);
            var membershipA = Membership(a);
            var membershipB = Membership(b);
            var membershipC = Membership(c);
            // Simpson weights of 1, 4 and 1 are used; the dx/3 factor cancels in the ratio.
            numerator += dx * (a * membershipA + 4 * b * membershipB + c * membershipC) / 3;
            denominator += dx * (membershipA + 4 * membershipB + membershipC) / 3;
        }

        // If no rule fires, 0/0 gives NaN.
        return numerator / denominator;
    }
}
