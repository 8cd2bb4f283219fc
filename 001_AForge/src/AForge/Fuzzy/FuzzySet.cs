namespace AForge.Fuzzy;

/// <summary>
/// A named fuzzy set: a label of a linguistic variable with its membership function.
/// </summary>
public class FuzzySet
{
    private readonly IMembershipFunction function;

    public FuzzySet(string name, IMembershipFunction function)
    {
        Name = name;
        this.function = function;
    }

    /// <summary>
    /// Name of the set, used as a label in rules.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Membership of a value in this set.
    /// </summary>
    public double GetMembership(double x)
    {
        return function.GetMembership(x);
    }
}
