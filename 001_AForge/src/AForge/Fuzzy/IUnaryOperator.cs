namespace AForge.Fuzzy;

/// <summary>
/// Generic unary operator interface.
/// </summary>
public interface IUnaryOperator
{
    /// <summary>
    /// Evaluate the operator.
    /// </summary>
    double Evaluate(double membership);
}
