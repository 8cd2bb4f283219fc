namespace AForge.Fuzzy;

/// <summary>
/// Centroid defuzzification: the output variable's range is sampled at a fixed number of
/// intervals and the crisp value is the membership-weighted mean of the samples.
/// </summary>
public class CentroidDefuzzifier : IDefuzzifier
{
    private readonly int intervals;

    public CentroidDefuzzifier(int intervals)
    {
        this.intervals = intervals;
    }

    /// <summary>
    /// Each fired label is clipped at its firing strength with <paramref name="normOperator"/>
    /// and the clipped sets are joined by their maximum. Gives NaN when no rule fired.
    /// </summary>
    public double Defuzzify(FuzzyOutput fuzzyOutput, INorm normOperator)
    {
        var variable = fuzzyOutput.OutputVariable;
        var step = (variable.End - variable.Start) / intervals;
        var weighted = 0d;
        var total = 0d;
        for (var i = 0; i <= intervals; i++)
        {
            var x = variable.Start + step * i;
            var membership = 0d;
            foreach (var output in fuzzyOutput.OutputList)
                membership = System.Math.Max(membership, normOperator.Evaluate(output.FiringStrength,
                    variable.GetLabelMembership(output.Label, x)));

            weighted += x * membership;
            total += membership;
        }

        return weighted / total;
    }
}
