namespace AForge.Fuzzy;

/// <summary>
/// Interface for defuzzification methods.
/// </summary>
public interface IDefuzzifier
{
    /// <summary>
    /// Defuzzifies the output.
    /// </summary>
    double Defuzzify(FuzzyOutput fuzzyOutput, INorm normOperator);
}
