using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AForge.Fuzzy;

/// <summary>
/// Mamdani inference over a <see cref="Database"/> with rules given as text:
/// <c>IF var IS label [AND|OR …] THEN var IS label</c>, with NOT and parentheses; keywords are
/// case-insensitive. AND is the minimum norm, OR the maximum co-norm, NOT the complement.
/// </summary>
public class InferenceSystem
{
    private readonly Database database;
    private readonly IDefuzzifier defuzzifier;
    private readonly INorm norm = new MinimumNorm();
    private readonly ICoNorm conorm = new MaximumCoNorm();
    private readonly IUnaryOperator not = new NotOperator();
    private readonly Dictionary<string, Rule> rules = new();

    public InferenceSystem(Database database, IDefuzzifier defuzzifier)
    {
        this.database = database;
        this.defuzzifier = defuzzifier;
    }

    /// <summary>
    /// Parses a rule and adds it under a name.
    /// </summary>
    /// <exception cref="ArgumentException">The text is malformed.</exception>
    /// <exception cref="KeyNotFoundException">The text names an unknown variable or label.</exception>
    public Rule NewRule(string name, string rule)
    {
        var parsed = new Rule(name, rule, this);
        rules.Add(name, parsed);
        return parsed;
    }

    /// <summary>
    /// Sets the crisp value of an input variable.
    /// </summary>
    public void SetInput(string variableName, double value)
    {
        database.GetVariable(variableName).NumericInput = value;
    }

    /// <summary>
    /// Fires every rule whose consequent is <paramref name="variableName"/> and returns the
    /// labels fired with a strength above zero.
    /// </summary>
    public FuzzyOutput ExecuteInference(string variableName)
    {
        var output = new FuzzyOutput(database.GetVariable(variableName));
        foreach (var rule in rules.Values)
        {
            if (rule.Output.Name != variableName)
                continue;

            var strength = rule.EvaluateFiringStrength();
            if (strength > 0)
                output.AddOutput(rule.OutputLabel, strength, conorm);
        }

        return output;
    }

    /// <summary>
    /// A parsed rule: the antecedent as an expression over the database's variables and the
    /// consequent variable and label.
    /// </summary>
    public class Rule
    {
        private readonly InferenceSystem system;
        private readonly string[] tokens;
        private readonly Func<double> antecedent;
        private int position;

        internal Rule(string name, string text, InferenceSystem system)
        {
            Name = name;
            this.system = system;
            tokens = Regex.Split(text.Replace("(", " ( ").Replace(")", " ) "), @"\s+")
                .Where(t => t.Length > 0).ToArray();

            Expect("IF");
            antecedent = ParseOr();
            Expect("THEN");
            Output = system.database.GetVariable(Next());
            Expect("IS");
            OutputLabel = Output.GetLabel(Next()).Name;
            if (position != tokens.Length)
                throw new ArgumentException($"Rule '{name}': unexpected '{tokens[position]}' after the consequent.");
        }

        public string Name { get; }

        public LinguisticVariable Output { get; }

        public string OutputLabel { get; }

        /// <summary>
        /// The antecedent's truth at the variables' current inputs.
        /// </summary>
        public double EvaluateFiringStrength()
        {
            return antecedent();
        }

        Func<double> ParseOr()
        {
            var left = ParseAnd();
            while (Accept("OR"))
            {
                var a = left;
                var b = ParseAnd();
                left = () => system.conorm.Evaluate(a(), b());
            }

            return left;
        }

        Func<double> ParseAnd()
        {
            var left = ParseUnary();
            while (Accept("AND"))
            {
                var a = left;
                var b = ParseUnary();
                left = () => system.norm.Evaluate(a(), b());
            }

            return left;
        }

        Func<double> ParseUnary()
        {
            if (Accept("NOT"))
            {
                var operand = ParseUnary();
                return () => system.not.Evaluate(operand());
            }

            if (Accept("("))
            {
                var inner = ParseOr();
                Expect(")");
                return inner;
            }

            var variable = system.database.GetVariable(Next());
            Expect("IS");
            var label = variable.GetLabel(Next());
            return () => label.GetMembership(variable.NumericInput);
        }

        bool Accept(string keyword)
        {
            if (position < tokens.Length && string.Equals(tokens[position], keyword, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }

            return false;
        }

        void Expect(string keyword)
        {
            if (!Accept(keyword))
                throw new ArgumentException($"Rule '{Name}': expected '{keyword}' at token {position}.");
        }

        string Next()
        {
            if (position >= tokens.Length || IsKeyword(tokens[position]))
                throw new ArgumentException($"Rule '{Name}': expected a name at token {position}.");

            return tokens[position++];
        }

        static bool IsKeyword(string token)
        {
            return token is "(" or ")" || new[] { "IF", "THEN", "IS", "AND", "OR", "NOT" }
                .Contains(token, StringComparer.OrdinalIgnoreCase);
        }
    }
}
