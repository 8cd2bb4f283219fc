namespace AForge.Fuzzy;

/// <summary>
/// Interface for CoNorm operator.
/// </summary>
public interface ICoNorm
{
    /// <summary>
    /// Evaluate the CoNorm operator.
    /// </summary>
    double Evaluate(double membershipA, double membershipB);
}
