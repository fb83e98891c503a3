/*
 * Holds the string literals shared by the content-control and custom XML helpers. These are the
 * prefix that marks variable titles, the bracket and colon characters for indexed titles, and the
 * namespace, element and attribute names read from the variables custom XML part.
 */
namespace DocLib
{
    public class Constants
    {
        /// <summary>
        /// ContentControlsForVariablesTitles compares this prefix with titles without regard to
        /// case.
        /// </summary>
        public const string DefaultVariableNamePrefix = "CPT:";
        public const string IndexDelimiter = ":";
        public const string IndexEnd = "]";
        public const string IndexStart = "[";
        public const string KeyIndicator = "K";
        public const string RepeatingContentControlTitleTemplate = "{0}{1}{2}";

        public static class Xml
        {
            public const string DefaultVariablesConfigurationNamespace = "urn:cpt:variables";

            public static class Attributes
            {
                public const string AllowMultiple = "AllowMultiple";
                public const string DisplayName = "DisplayName";
                public const string Linked = "Linked";
                public const string LinkedVariable = "LinkedVariable";
                public const string Name = "Name";
            }
            public static class Elements
            {
                public const string VariableElementName = "Variable";
            }
        }
    }
}
