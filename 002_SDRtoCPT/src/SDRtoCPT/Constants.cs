/*
 * Keeps the application's fixed strings as constants in nested static classes: top-level names,
 * file and section names and format templates first, then each command's name and sample
 * invocations, then the spellings of the study command's options. The class has no methods or
 * state.
 */
namespace SDRtoCPT;

public static class Constants
{
    public const string ApplicationName               = "SDRtoCPT.exe";
    /// <summary>
    /// Uses the named placeholders Command and Message, the message-template style of structured
    /// logging, unlike the positional form of VariableIndexFormat below.
    /// </summary>
    public const string CommandLogMessageTemplate     = "{Command}: {Message}";
    /// <summary>
    /// JSONPath expression in which "$" is the document root, so it selects studyId inside the
    /// top-level studyDetails object; the option to change the path takes an expression of the same
    /// kind.
    /// </summary>
    public const string DefaultStudyIdPath            = "$.studyDetails.studyId";
    public const string SettingsFile                  = "settings.json";
    public const string SettingsSectionName           = "Settings";
    /// <summary>
    /// Composite format string with one positional argument: string.Format(VariableIndexFormat, 3)
    /// yields "[3]".
    /// </summary>
    public const string VariableIndexFormat           = "[{0}]";

    /// <summary>
    /// Each command has a name and one or more sample invocations; the study samples pair a source,
    /// either --read-file or --api with a token and certificate, with --study-id.
    /// </summary>
    public static class Commands
    {
        public const string AboutCommandExample1      = "about";
        public const string AboutCommandName          = "about";
        public const string ConfigCommandExample1     = "config";
        public const string ConfigCommandName         = "config";
        public const string StudyCommandExample1      = "study --read-file \"File in same location as SDRtoCPT.exe.json\" --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\"";
        public const string StudyCommandExample2      = "study --read-file \"C:\\My Directory\\File in a specific location.json\" --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\"";
        public const string StudyCommandExample3      = "study --read-file \"C:\\My Directory\\File in a specific location.json\" --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\" --cpt-File \"My CPT.docx\"";
        public const string StudyCommandExample4      = "study --api --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\" --token \"MyVeryShortToken\" --certificate \"My Certificate.pfx\" --certificate-password \"My-C3rt1f1c@te-P@55w0rd\"";
        public const string StudyCommandExample5      = "study --api --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\" --token \"MyVeryShortToken\" --certificate \"My Certificate.pfx\" --certificate-password \"My-C3rt1f1c@te-P@55w0rd\" --cpt-File \"My CPT.docx\"";
        public const string StudyCommandName          = "study";

        /// <summary>
        /// Seven of the ten values follow the option spelling with an angle-bracketed placeholder
        /// for its argument; the other three hold the option spelling alone.
        /// </summary>
        public static class Options
        {
            public const string AddApiVersionToServerUrlOptionName      = "--add-api-version";
            public const string ApiOptionName                           = "--api";
            public const string CertificateOptionName                   = "--certificate <FilePath>";
            public const string CertificatePasswordOptionName           = "--certificate-password <Password>";
            public const string CptFile                                 = "--cpt-file <FilePath>";

            public const string IncludeUsdmVersionOptionName = "--include-usdm-version-header";
            public const string ReadFileOptionName                      = "--read-file <FilePath>";
            public const string StudyIdOptionName                       = "--study-id <GUID>";
            public const string StudyIdPathOptionName                   = "--path-to-studyid <JsonPathExpression>";
            public const string TokenOptionName                         = "--token <Token>";
        }
    }
}
