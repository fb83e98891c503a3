namespace SdrClient.Models
{
    /// <summary>
    /// The protocol template side of a map entry. Values set in the settings come first; the study
    /// command appends the study's.
    /// </summary>
    public class VariableEntry
    {
        #region Public properties
        public string? Name { get; set; }
        public bool IsMultiple { get; set; }
        public string? Delimiter { get; set; }
        public List<string> Values { get; set; } = new();
        #endregion
    }
}
