using AForge.Fuzzy;

namespace AI.Fuzzy.Library;

/// <summary>
/// Trapezoid: 0 outside a..d, rising from a to b, 1 from b to c, falling from c to d. Equal
/// points make a shoulder, e.g. (0, 0, 20, 40) is 1 at 0.
/// </summary>
public sealed class TrapezoidMembershipFunction : IMembershipFunction
{
    private readonly double a, b, c, d;

    public TrapezoidMembershipFunction(double a, double b, double c, double d)
    {
        this.a = a;
        this.b = b;
        this.c = c;
        this.d = d;
    }

    public double LeftLimit => a;
    public double RightLimit => d;

    public double GetMembership(double x)
    {
        if (x >= b && x <= c)
            return 1;

        if (x > a && x < b)
            return (x - a) / (b - a);

        if (x > c && x < d)
            return (d - x) / (d - c);

        return 0;
    }
}
