namespace AForge.Fuzzy;

/// <summary>
/// Interface for membership function.
/// </summary>
public interface IMembershipFunction
{
    /// <summary>
    /// Get membership for a value.
    /// </summary>
    double GetMembership(double x);

    /// <summary>
    /// Left limit of the function.
    /// </summary>
    double LeftLimit { get; }

    /// <summary>
    /// Right limit of the function.
    /// </summary>
    double RightLimit { get; }
}
