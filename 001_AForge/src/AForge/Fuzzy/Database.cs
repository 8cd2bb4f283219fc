using System.Collections.Generic;

namespace AForge.Fuzzy;

/// <summary>
/// The linguistic variables an inference system's rules refer to, by name.
/// </summary>
public class Database
{
    private readonly Dictionary<string, LinguisticVariable> variables = new();

    /// <summary>
    /// Adds a variable; a variable name can stand only once.
    /// </summary>
    public void AddVariable(LinguisticVariable variable)
    {
        variables.Add(variable.Name, variable);
    }

    /// <summary>
    /// Gets a variable by name.
    /// </summary>
    /// <exception cref="KeyNotFoundException">The database has no such variable.</exception>
    public LinguisticVariable GetVariable(string variableName)
    {
        if (!variables.TryGetValue(variableName, out var variable))
            throw new KeyNotFoundException($"The database has no variable '{variableName}'.");

        return variable;
    }
}
