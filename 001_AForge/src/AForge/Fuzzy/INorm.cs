namespace AForge.Fuzzy;

/// <summary>
/// Interface for Norm operator.
/// </summary>
public interface INorm
{
    /// <summary>
    /// Evaluate the norm operator.
    /// </summary>
    double Evaluate(double membershipA, double membershipB);
}
