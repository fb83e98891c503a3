/*
 * Holds one variable definition read from a configuration element; attributes left unset keep
 * these defaults.
 */
namespace DocLib.Models
{
    public class Variable
    {
        public string? DisplayName { get; set; } = null;
        public bool IsLinked { get; set; } = false;
        public bool IsMultiple { get; set; } = false;
        public string? LinkedVariable { get; set; } = null;
        public string? Name { get; set; } = null;
    }
}
