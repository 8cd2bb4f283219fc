using AForge.Fuzzy;

namespace AI.Fuzzy.Library;

/// <summary>
/// A named term of a <see cref="FuzzyVariable"/>, used as a label in rules.
/// </summary>
public sealed class FuzzyTerm
{
    public FuzzyTerm(string name, IMembershipFunction membershipFunction)
    {
        Name = name;
        MembershipFunction = membershipFunction;
    }

    public string Name { get; }
    public IMembershipFunction MembershipFunction { get; }
}
