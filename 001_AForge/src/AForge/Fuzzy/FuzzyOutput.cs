using System.Collections.Generic;

namespace AForge.Fuzzy;

/// <summary>
/// The result of an inference for one output variable: each label that a rule fired, with its
/// firing strength.
/// </summary>
public class FuzzyOutput
{
    /// <summary>
    /// A label of the output variable and the strength the rules gave it.
    /// </summary>
    public class OutputConstraint
    {
        internal OutputConstraint(string label, double firingStrength)
        {
            Label = label;
            FiringStrength = firingStrength;
        }

        public string Label { get; }

        public double FiringStrength { get; internal set; }
    }

    private readonly List<OutputConstraint> outputList = new();

    internal FuzzyOutput(LinguisticVariable outputVariable)
    {
        OutputVariable = outputVariable;
    }

    public List<OutputConstraint> OutputList => outputList;

    public LinguisticVariable OutputVariable { get; }

    /// <summary>
    /// Records a fired label; a label fired by several rules keeps the co-norm of the strengths.
    /// </summary>
    internal void AddOutput(string label, double firingStrength, ICoNorm conorm)
    {
        var existing = outputList.Find(o => o.Label == label);
        if (existing == null)
            outputList.Add(new OutputConstraint(label, firingStrength));
        else
            existing.FiringStrength = conorm.Evaluate(existing.FiringStrength, firingStrength);
    }
}
