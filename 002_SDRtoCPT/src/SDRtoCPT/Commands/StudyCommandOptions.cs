/*
 * Declares the command-line options that the study command binds: the study source (--api with
 * token and certificate options, or --read-file), the target --cpt-file, the study id, and a
 * hidden JSON path used to find that id.
 */
using Spectre.Console.Cli;
using System.Diagnostics.CodeAnalysis;

namespace SDRtoCPT.Commands
{
    public class StudyCommandOptions : CommandSettings
    {
        [CommandOption("--add-api-version")]
        public bool AddApiVersionToUrl { get; set; }

        [CommandOption("--api")]
        public bool Api { get; set; }

        [CommandOption("--certificate <FilePath>")]
        public string? Certificate { get; set; }

        [CommandOption("--certificate-password <Password>")]
        public string? CertificatePassword { get; set; }

        [CommandOption("--cpt-file <FilePath>")]
        public string? CptFile { get; set; }

        [CommandOption("--study-id <GUID>")]
        public Guid StudyId { [return: NotNull] get; set; }

        [CommandOption("--token <Token>")]
        public string? Token { get; set; }

        /// <summary>
        /// The default expects the id at studyDetails.studyId under the JSON root; the option is
        /// hidden from help.
        /// </summary>
        [CommandOption("--path-to-studyid <JsonPathExpression>", IsHidden = true)]
        public string StudyIdPath { get; set; } = "$.studyDetails.studyId";

        [CommandOption("--read-file <FilePath>")]
        public string ReadFile { get; set; } = string.Empty;
    }
}
