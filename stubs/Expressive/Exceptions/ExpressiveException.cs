// Stand-in for the Expressive package: the exception its evaluator throws on a bad formula.
namespace Expressive.Exceptions;

/// <summary>Thrown for a malformed formula or a variable that has no value.</summary>
public class ExpressiveException(string message) : Exception(message);
