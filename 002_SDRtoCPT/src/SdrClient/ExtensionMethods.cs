using SdrClient.Models;

namespace SdrClient
{
    /// <summary>
    /// Map entry helpers used by the study command.
    /// </summary>
    public static class ExtensionMethods
    {
        #region Public Functions

        /// <summary>
        /// The values at the entry's JSONPath with its Functions applied; false with the error when
        /// the path is missing or does not parse.
        /// </summary>
        public static bool GetSdrValues(this MapEntry mapEntry, string json, out List<string> values, out string error)
        {
            values = new List<string>();
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(mapEntry.SdrEntry?.JsonPath))
            {
                error = nameof(SdrEntry.JsonPath);
                return false;
            }

            values = SdrReader.GetSdrValues(mapEntry.SdrEntry.JsonPath, json, out string? parseError);
            if (parseError != null)
            {
                error = parseError;
                return false;
            }

            if (mapEntry.SdrEntry.Functions.HasFlag(Functions.Distinct))
            {
                values = values.Distinct().ToList();
            }
            if (mapEntry.SdrEntry.Functions.HasFlag(Functions.Count))
            {
                values = new List<string> { values.Count.ToString() };
            }
            return true;
        }

        /// <summary>
        /// When the variable takes multiple values, the values as they are (one a control); else
        /// one value, the values joined with the delimiter.
        /// </summary>
        public static List<string> GetFormattedValues(this MapEntry mapEntry, List<string> values)
        {
            if (mapEntry.VariableEntry != null && mapEntry.VariableEntry.IsMultiple)
            {
                return values;
            }

            return new List<string> { string.Join(mapEntry.VariableEntry?.Delimiter ?? string.Empty, values) };
        }

        /// <summary>
        /// The normalized path (e.g. "$.studyDetails.studyArms[1].name") of the first node at the
        /// entry's JSONPath whose value is value; null when none.
        /// </summary>
        public static string? GetPathForNodeWithValue(this MapEntry mapEntry, string json, string value, out string? parseError)
        {
            Json.Path.Node? node = SdrReader.Select(mapEntry.SdrEntry?.JsonPath ?? string.Empty, json, out parseError)
                .FirstOrDefault(node => SdrReader.ToValue(node.Value) == value);
            return node?.Location == null ? null : "$" + SdrReader.ToPath(node.Location.Segments);
        }

        public static bool HasChildrenPath(this SdrEntry sdrEntry)
        {
            return !string.IsNullOrWhiteSpace(sdrEntry.PathToChildren);
        }

        #endregion
    }
}
