namespace SdrClient.Models
{
    /// <summary>
    /// One row of the Map setting: where a value is read in the study and which protocol template
    /// variable it fills.
    /// </summary>
    public class MapEntry
    {
        #region Public properties
        public SdrEntry? SdrEntry { get; set; }
        public VariableEntry? VariableEntry { get; set; }
        /// <summary>
        /// Pairs of content control title and value, filled by the study command.
        /// </summary>
        public List<(string, string)> ContentControlsValues { get; } = new();
        #endregion
    }
}
