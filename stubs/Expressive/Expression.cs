// Stand-in for the Expressive package (formula evaluator): only what SolarGuardian calls.
// Evaluates +, -, *, /, parentheses, unary minus, numbers and [variables] in double arithmetic.
using System.Globalization;
using Expressive.Exceptions;

namespace Expressive;

[Flags]
public enum ExpressiveOptions
{
    None = 0,
    IgnoreCaseForParsing = 1,
    IgnoreCaseForEquality = 2,
    IgnoreCase = IgnoreCaseForParsing | IgnoreCaseForEquality,
}

public class Expression(string expression, ExpressiveOptions options = ExpressiveOptions.None)
{
    private string text = "";
    private int pos;
    private IDictionary<string, object> vars = null!;

    /// <summary>Evaluates the formula; variables are looked up by the name inside the brackets.</summary>
    public object? Evaluate(IDictionary<string, object> variables)
    {
        text = expression ?? throw new ExpressiveException("Expression is null.");
        pos = 0;
        // Only IgnoreCaseForParsing is read in this stub, so IgnoreCaseForEquality has no effect.
        // Expressive applies IgnoreCaseForEquality to string equality, and this stub has no string
        // comparisons.
        vars = (options & ExpressiveOptions.IgnoreCaseForParsing) != 0
            ? new Dictionary<string, object>(variables, StringComparer.OrdinalIgnoreCase)
            : variables;
        var v = Sum();
        Skip();
        if (pos < text.Length) throw Error("Unexpected '" + text[pos] + "'");
        return v;
    }

    private double Sum()
    {
        var v = Product();
        while (Next('+', '-') is char op)
            v = op == '+' ? v + Product() : v - Product();
        return v;
    }

    private double Product()
    {
        var v = Unary();
        while (Next('*', '/') is char op)
            v = op == '*' ? v * Unary() : v / Unary();
        return v;
    }

    private double Unary() => Next('-', '+') is char op ? (op == '-' ? -Unary() : Unary()) : Primary();

    private double Primary()
    {
        if (Next('(') != null)
        {
            var v = Sum();
            if (Next(')') == null) throw Error("Missing ')'");
            return v;
        }
        if (Next('[') != null)
        {
            int end = text.IndexOf(']', pos);
            if (end < 0) throw Error("Missing ']'");
            var name = text[pos..end].Trim();
            pos = end + 1;
            if (!vars.TryGetValue(name, out var value) || value == null) throw Error("Unknown variable [" + name + "]");
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        int start = pos;
        while (pos < text.Length && (char.IsAsciiDigit(text[pos]) || text[pos] == '.' ||
               ((text[pos] is 'e' or 'E') && pos > start) ||
               ((text[pos] is '+' or '-') && pos > start && text[pos - 1] is 'e' or 'E')))
            pos++;
        if (pos == start || !double.TryParse(text[start..pos], NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            throw Error(pos < text.Length ? "Unexpected '" + text[pos] + "'" : "Unexpected end of expression");
        return n;
    }

    private char? Next(params char[] ops)
    {
        Skip();
        if (pos < text.Length && Array.IndexOf(ops, text[pos]) >= 0) return text[pos++];
        return null;
    }

    private void Skip()
    {
        while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
    }

    private ExpressiveException Error(string message) => new(message + " at " + pos + " in \"" + text + "\".");
}
