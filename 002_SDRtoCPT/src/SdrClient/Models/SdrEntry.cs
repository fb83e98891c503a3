namespace SdrClient.Models
{
    /// <summary>
    /// What is applied to the values read at a JSONPath: Distinct drops repeats (first order
    /// kept), Count replaces the values by their number. Distinct runs before Count.
    /// </summary>
    [Flags]
    public enum Functions
    {
        None = 0,
        Distinct = 1,
        Count = 2
    }

    /// <summary>
    /// The study side of a map entry.
    /// </summary>
    public class SdrEntry
    {
        #region Public properties
        public string? JsonPath { get; set; }
        public Functions Functions { get; set; }
        /// <summary>
        /// Relative JSONPath from the parent of a value to its children, empty when the entry has
        /// none.
        /// </summary>
        public string PathToChildren { get; set; } = string.Empty;
        #endregion
    }
}
