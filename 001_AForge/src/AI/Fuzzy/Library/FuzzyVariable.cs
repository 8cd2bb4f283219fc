using System.Collections.Generic;

namespace AI.Fuzzy.Library;

/// <summary>
/// An input or output variable of a <see cref="MamdaniFuzzySystem"/> over Min to Max.
/// </summary>
public sealed class FuzzyVariable
{
    public FuzzyVariable(string name, double min, double max)
    {
        Name = name;
        Min = min;
        Max = max;
    }

    public string Name { get; }
    public double Min { get; }
    public double Max { get; }
    public List<FuzzyTerm> Terms { get; } = new();
}
