/*
 * Reads and writes grid cell values by key, where a setting may have both a "current_" and a
 * "default_" cell in one dictionary.
 */
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Contents;
using System.Collections.Generic;

namespace ValmeTor.ViewModels.Extension
{
    public static class PointsViewModelExtensions
    {
        /// <summary>
        /// Each of the two cells is updated only if it exists and its new value is non-null, so
        /// passing null leaves that cell unchanged.
        /// </summary>
        public static void SetValueToCellDict(this Dictionary<string, DataGridCell> cells, string name, object? currentValue, object? defaultValue = null)
        {

            if (cells.TryGetValue($"current_{name}", out var current) && currentValue is not null)
            {
                current.Value = currentValue;
            }

            if (cells.TryGetValue($"default_{name}", out var defatult) && defaultValue is not null)
            {
                defatult.Value = defaultValue;
            }
        }

        /// <summary>
        /// Takes the full key, prefix included; a missing key returns null.
        /// </summary>
        public static object? GetValueFromCellDict(this Dictionary<string, DataGridCell> cells, string name)
        {
            if (cells.TryGetValue(name, out var current))
            {
                return current.Value;
            }
            return null;
        }
    }
}
