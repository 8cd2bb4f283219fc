using System;

namespace AForge.Fuzzy;

/// <summary>
/// Minimum norm, used for AND.
/// </summary>
public class MinimumNorm : INorm
{
    public double Evaluate(double membershipA, double membershipB)
    {
        return Math.Min(membershipA, membershipB);
    }
}

/// <summary>
/// Maximum co-norm, used for OR.
/// </summary>
public class MaximumCoNorm : ICoNorm
{
    public double Evaluate(double membershipA, double membershipB)
    {
        return Math.Max(membershipA, membershipB);
    }
}

/// <summary>
/// Complement, used for NOT.
/// </summary>
public class NotOperator : IUnaryOperator
{
    public double Evaluate(double membership)
    {
        return 1 - membership;
    }
}
