using System.Collections.Generic;

namespace AForge.Fuzzy;

/// <summary>
/// A variable of the fuzzy system over the range <see cref="Start"/> to <see cref="End"/>,
/// described by labelled fuzzy sets.
/// </summary>
public class LinguisticVariable
{
    private readonly Dictionary<string, FuzzySet> labels = new();

    public LinguisticVariable(string name, double start, double end)
    {
        Name = name;
        Start = start;
        End = end;
    }

    public string Name { get; }

    public double Start { get; }

    public double End { get; }

    /// <summary>
    /// The crisp value the rules evaluate this variable's labels at.
    /// </summary>
    public double NumericInput { get; set; }

    /// <summary>
    /// Adds a label; a label name can stand only once.
    /// </summary>
    public void AddLabel(FuzzySet label)
    {
        labels.Add(label.Name, label);
    }

    /// <summary>
    /// Gets a label by name.
    /// </summary>
    /// <exception cref="KeyNotFoundException">The variable has no such label.</exception>
    public FuzzySet GetLabel(string labelName)
    {
        if (!labels.TryGetValue(labelName, out var label))
            throw new KeyNotFoundException($"Variable '{Name}' has no label '{labelName}'.");

        return label;
    }

    /// <summary>
    /// Membership of a value in the named label.
    /// </summary>
    public double GetLabelMembership(string labelName, double value)
    {
        return GetLabel(labelName).GetMembership(value);
    }
}
