/*
 * Loads one study's JSON, from a web API or a local file, and resolves configured JSON paths into
 * variable values. When a CPT document is given, it also pairs those values with the document's
 * content controls, prints everything as a console table and writes the pairs back into the
 * document. Execute runs these stages in order over the Settings map entries: each entry's
 * VariableEntry.Values is filled first, then its ContentControlsValues list, which both the table
 * and the final write read. Validate rejects conflicting or incomplete source options and an empty
 * study id before Execute runs. Execute returns 0 on success and -1 on every handled failure,
 * logging the end message before each return.
 */
using DocLib.Extensions;
using DocLib.Models;
using Json.Path;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SdrClient;
using SdrClient.Models;
using SDRtoCPT.Properties;
using Spectre.Console;
using Spectre.Console.Cli;
using Spectre.Console.Rendering;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using static SdrClient.ExtensionMethods;

namespace SDRtoCPT.Commands
{
    /// <summary>
    /// A Spectre.Console.Cli command whose options are bound into StudyCommandOptions; it keeps no
    /// state between runs beyond the configuration and logger it receives.
    /// </summary>
    public class StudyCommand : Command<StudyCommandOptions>
    {
        /// <summary>
        /// Holds the "Settings" section, which is read again at the start of every Execute call.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Both dependencies are stored as given; no settings are read until Execute.
        /// </summary>
        public StudyCommand(IConfiguration configuration, ILogger<StudyCommand> logger)
        {
            _configuration = configuration;
            Logger = logger;
        }

        private ILogger Logger { get; }

        /// <summary>
        /// Failures while fetching the study, checking its id or reading the document end the run
        /// with -1, while per-entry mapping problems are only logged as warnings and the run
        /// continues.
        /// </summary>
        public override int Execute([NotNull] CommandContext context, [NotNull] StudyCommandOptions options)
        {
            Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandStartLogMessage);
            // GetRequiredSection throws when the section is absent, and that exception is not
            // caught here; the null check below covers a section that binds to nothing.
            Settings? settings = _configuration.GetRequiredSection("Settings")
                .Get<Settings>();
            if (settings == null)
            {
                Logger.LogWarning("{Command}: {Message}", context.Name, Resources.SettingIsNullMessage);
                Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                return -1;
            }

            // Both stay empty until a source succeeds; resourcePath records where the JSON came
            // from so the id-not-found warning can name it.
            string resourcePath = string.Empty;
            string json = string.Empty;

            // --api picks the web source; otherwise the study is read from the --read-file path.
            if (options.Api)
            {
                // The endpoint setting is a format string whose {0} receives the study id; the
                // result is joined onto the versioned base URL when AddApiVersionToUrl is set in
                // settings, otherwise onto the plain server URL.
                string resource = string.Format(settings.ApiEndpointGetStudy, options.StudyId);
                string apiUrl = Path.Combine(settings.AddApiVersionToUrl ? settings.ApiVersionUrl : settings.ApiServerUrl, resource);
                Logger.LogInformation("{Command}: {Message}", context.Name, string.Format(Resources.GetStudyMessage, options.StudyId, apiUrl));
                // Null credentials are passed as empty strings, though Validate already requires
                // all three when --api is given; any exception from the call ends the run.
                try
                {
                    (System.Net.HttpStatusCode, string) response = SdrReader.GetStudyFromApi(
                        apiUrl,
                        options.Token ?? string.Empty,
                        options.Certificate ?? string.Empty,
                        options.CertificatePassword ?? string.Empty,
                        settings.CdiscUsdmVersion);
                    // Only 200 OK is accepted; any other status is logged with its code and ends
                    // the run.
                    if (response.Item1 == System.Net.HttpStatusCode.OK)
                    {
                        json = response.Item2;
                        resourcePath = apiUrl;
                    }
                    else
                    {
                        Logger.LogError("{Command}: {Message}", context.Name, $"{Resources.GetStudyError} {response.Item1}");
                        Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                        return -1;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("{Command}: {Message}", context.Name, ex.Message);
                    Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                    return -1;
                }
            }
            else
            {
                Logger.LogInformation("{Command}: {Message}", context.Name, string.Format(Resources.GetStudyMessage, options.StudyId, options.ReadFile));
                try
                {
                    // A read failure of any kind is logged and ends the run with -1.
                    json = SdrReader.GetStudyFromFile(options.ReadFile);
                    resourcePath = options.ReadFile;
                }
                catch (Exception ex)
                {
                    Logger.LogError("{Command}: {Message}", context.Name, ex.Message);
                    Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                    return -1;
                }
            }
            // Guards against a source that holds a different study: the id must be found at
            // StudyIdPath, by default $.studyDetails.studyId, before any mapping happens.
            if (!SdrClient.SdrReader.HasStudyWithId(json, options.StudyId, options.StudyIdPath))
            {
                Logger.LogWarning(
                    "{Command}: {Message}", context.Name,
                    string.Format(Resources.StudyIdNotFoundMessage, options.StudyId, options.StudyIdPath, resourcePath));
                Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                return -1;
            }

            Logger.LogInformation("{Command}: {Message}", context.Name, Resources.MappingFieldsMessage);
            // Without a map there is nothing to resolve, and the else branch below reports it the
            // same way as missing settings.
            if (settings.Map != null)
            {
                Logger.LogInformation("{Command}: {Message}", context.Name, Resources.GettingSdrValuesMessage);
                settings.Map.ForEach(mapEntry =>
                {
                    // Entries lacking either side are skipped without a log entry; the later
                    // stages repeat these null checks instead of relying on this one.
                    if (mapEntry != null && mapEntry.SdrEntry != null && mapEntry.VariableEntry != null)
                    {
                        List<string> sdrValues = new();
                        string sdrValueError = string.Empty;
                        bool sdrValuesReturned = false;
                        try
                        {
                            // If this throws, sdrValuesReturned stays false, so the entry keeps
                            // only its configured values and the loop moves on.
                            sdrValuesReturned = mapEntry.GetSdrValues(json, out sdrValues, out sdrValueError);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning(ex, "{Command}: {Message}", context.Name, Resources.GetSdrValuesFailed + mapEntry.SdrEntry.JsonPath);
                        }
                        try
                        {
                            // When we've successfully gotten SDR values from JSON, add to the existing Values.
                            if (sdrValuesReturned)
                            {
                                // Formatted SDR values are appended after the values already on
                                // the variable, so two configured values and three SDR values give
                                // a list of five with the configured ones first.
                                mapEntry.VariableEntry.Values.AddRange(mapEntry.GetFormattedValues(sdrValues));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning(ex, "{Command}: {Message}", context.Name, Resources.GetFormattedValuesFailed + mapEntry.VariableEntry.Name);
                        }
                    }
                });

                // The variables we'll be using later. Everything that follows is for the purpose of preparing to output the results.
                CtsDocument ctsDocument = new();

                // The document stage runs only when --cpt-file names an existing file; otherwise
                // no pairs are built, the table gets no content-controls column and nothing is
                // written. The same check recurs below for each of those decisions.
                if (options.CptFile != null && File.Exists(options.CptFile))
                {
                    ctsDocument.File = options.CptFile;
                    Logger.LogInformation(
                        "{Command}: {Message}", context.Name,
                        string.Format(Resources.GetDocumentInformationMessage, ctsDocument.File));
                    try
                    {
                        // Loads the document's variable definitions; a failure stops the run,
                        // since pairing needs to know which variables are linked.
                        ctsDocument.Variables.AddRange(ctsDocument.GetConfiguredVariables("urn:cpt:variables", "Variable"));
                    }
                    catch (Exception exc)
                    {
                        Logger.LogError(
                            exc, "{Command}: {Message}", context.Name,
                            string.Format(Resources.GetVariablesInDocumentErrorMessage, ctsDocument.File));
                        Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                        return -1;
                    }
                    try
                    {
                        // Collects every content control title in the document; the next block
                        // prunes this list.
                        ctsDocument.ContentControls.AddRange(ctsDocument.ContentControlsTitles());
                    }
                    catch (Exception exc)
                    {
                        Logger.LogInformation(
                            exc, "{Command}: {Message}", context.Name,
                            Resources.GetContentControlsInDocumentErrorMessage + ctsDocument.File);
                        Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                        return -1;
                    }

                    // Remove from the list of content controls those which belong to variables that are linked in the document.
                    settings.Map.ForEach(mapEntry =>
                    {
                        // The pruning does not depend on mapEntry, so each pass has the same
                        // effect and only the first pass removes anything. Matching is by prefix:
                        // a linked variable named Arm removes titles such as Arm1 and Arm[1:2]K,
                        // and also ArmLabel.
                        List<Variable> listLinkedVariables = ctsDocument.Variables
                            .Where(variable => variable.IsLinked)
                            .ToList();
                        List<string> contentControlsForLinkedVariables = new();
                        listLinkedVariables.ForEach(variable =>
                        {
                            if (variable != null && variable.Name != null)
                            {
                                contentControlsForLinkedVariables.AddRange(ctsDocument.ContentControls
                                    .Where(title => title.StartsWith(variable.Name)));
                            }
                        });
                        // Removal waits until the Where query has finished enumerating
                        // ContentControls, since changing a List during enumeration throws.
                        contentControlsForLinkedVariables.ForEach(title => ctsDocument.ContentControls.Remove(title));
                    });

                    // Pair the content controls of each variable not yet paired with the variable's values.
                    settings.Map.ForEach(mapEntry => {
                        // An entry is skipped when any map entry with the same variable name,
                        // itself included, already has pairs. This stops repeat pairing for shared
                        // variable names and lets a child entry keep pairs that a parent entry
                        // earlier in the map already generated.
                        if (mapEntry.VariableEntry != null &&
                            !(settings.Map.Any(entry => entry.VariableEntry?.Name == mapEntry.VariableEntry.Name &&
                                entry.ContentControlsValues.Count > 0)))
                        {
                            List<string> contentControlsForVariable = new();
                            if (mapEntry.VariableEntry.Name != null) {
                                contentControlsForVariable.AddRange(ctsDocument.GetContentControlsForVariable(
                                    mapEntry.VariableEntry.Name));

                                // Pairs by position up to the shorter list: three values and two
                                // controls give min 2, pairing control 0 with value 0 and control
                                // 1 with value 1, so the third value gets no control. min also
                                // bounds the child loop below.
                                int min = mapEntry.VariableEntry == null ? 0 : (Math.Min(mapEntry.VariableEntry.Values.Count, contentControlsForVariable.Count));
                                if (mapEntry.VariableEntry != null)
                                {
                                    for (int i = 0; i < min; i++)
                                    {
                                        mapEntry.ContentControlsValues.Add((
                                            contentControlsForVariable[i], mapEntry.VariableEntry.Values[i]));
                                    }
                                }

                                // Child expansion happens only when the SDR entry has a children
                                // path and the document links this variable to a child variable
                                // that has its own map entry.
                                if (mapEntry.VariableEntry != null && mapEntry.SdrEntry != null && mapEntry.SdrEntry.HasChildrenPath())
                                {
                                    // Get the variable's linked child's Name (if it has one)
                                    string? childVariableName =
                                        ctsDocument.Variables.GetLinkedVariableName(mapEntry.VariableEntry.Name);

                                    // Proceed only if we've found a child variable name
                                    if (!string.IsNullOrWhiteSpace(childVariableName))
                                    {
                                        // Find the Map entry entry where child's Name matches
                                        MapEntry? childMapEntry = settings.Map
                                            .FirstOrDefault(mapEntry =>
                                            mapEntry.VariableEntry?.Name == childVariableName);

                                        // If we did, generate ContentControlsValues for the child
                                        if (childMapEntry != null)
                                        {
                                            // The inner loop covers all paired parent controls on
                                            // each pass of this ForEach, so the same child pairs
                                            // come out once per parent control; the Contains guard
                                            // further down keeps them from being added twice.
                                            ctsDocument.GetContentControlsForVariable(
                                                mapEntry.VariableEntry.Name
                                                ).ForEach(contentControl =>
                                                {
                                                    // In the interests of presenting a reasonable layout,
                                                    // add child ContentControlsValues in numerical order matching
                                                    // the position of the parent ContentControl in its list.
                                                    for (int contentControlIndex = 0; contentControlIndex < min; contentControlIndex++)
                                                    {
                                                        string parentContentControlTitle = contentControlsForVariable[contentControlIndex];

                                                        // Find the related value for the above titled ContentControl
                                                        (string, string)? titleValueRelation = mapEntry.ContentControlsValues
                                                            .FirstOrDefault((titleValuePair) =>
                                                                titleValuePair.Item1 == parentContentControlTitle);
                                                        // FirstOrDefault on a non-nullable tuple yields
                                                        // (null, null) on a miss, which converts to a
                                                        // nullable that has a value, so unmatched titles are
                                                        // skipped by the null check on titleValue and not by
                                                        // HasValue.
                                                        string? titleValue = titleValueRelation.HasValue ? titleValueRelation.GetValueOrDefault().Item2 : null;
                                                        if (titleValue != null)
                                                        {
                                                            // Get the JSON path to the node with the value found in the above collection
                                                            string? jsonPathToValue = mapEntry.GetPathForNodeWithValue(
                                                                json, titleValue, out string? parseError);
                                                            if (parseError != null)
                                                            {
                                                                Logger.LogWarning(
                                                                    "{Command}: {Message}", context.Name,
                                                                    string.Format(Resources.ErrorParsingJsonPathMessage, mapEntry.SdrEntry.JsonPath, parseError)
                                                                    );
                                                            }
                                                            else if (jsonPathToValue != null)
                                                            {
                                                                // Get the path to its parent element
                                                                string? jsonPathToItsParent = SdrReader.GetParentJsonPath(
                                                                    jsonPathToValue, json);
                                                                if (jsonPathToItsParent != null)
                                                                {
                                                                    // The parent path is used without a leading root
                                                                    // sign: '$' is prepended and PathToChildren is
                                                                    // joined with a dot to form an absolute path.
                                                                    string pathToChildren = $"$" + jsonPathToItsParent +
                                                                        "." + mapEntry.SdrEntry.PathToChildren;
                                                                    // A parse error is logged but does not stop
                                                                    // processing; whatever list comes back is still
                                                                    // used.
                                                                    List<string> children = SdrReader.GetSdrValues(pathToChildren, json,
                                                                         out string? childrenParseError);
                                                                    if (childrenParseError != null)
                                                                    {
                                                                        Logger.LogWarning(
                                                                            "{Command}: {Message}", context.Name,
                                                                            string.Format(Resources.ErrorParsingJsonPathMessage, pathToChildren, childrenParseError));
                                                                    }
                                                                    if (children.Count > 0)
                                                                    {
                                                                        for (int childIndex = 0; childIndex < children.Count; childIndex++)
                                                                        {
                                                                            /* The child ContentControl title is the child variable's name, followed by
                                                                             * "[parent index:child index]", and a "K" when the parent ContentControl title ends with "K".
                                                                             */

                                                                            string valueHeaderIndex = $"{"["}{contentControlIndex + 1}{":"}{childIndex + 1}{"]"}";
                                                                            string captionIndexKeyValueLabel = parentContentControlTitle.EndsWith("K") ? "K" : string.Empty;
                                                                            string childContentControlTitle = $"{childVariableName}{valueHeaderIndex}{captionIndexKeyValueLabel}";

                                                                            // Don't add it if something else has already added it.
                                                                            if (childMapEntry.ContentControlsValues.Count <= childMapEntry.VariableEntry.Values.Count
                                                                                && !childMapEntry.ContentControlsValues.Contains((childContentControlTitle, children[childIndex])))
                                                                            {
                                                                                childMapEntry.ContentControlsValues.Add((
                                                                                    childContentControlTitle, children[childIndex]));
                                                                            }
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // Logged whenever the children path yields an empty
                                                                        // list, naming the parent control and value so the
                                                                        // record can be found.
                                                                        Logger.LogWarning(
                                                                            "{Command}: {Message}", context.Name,
                                                                            string.Format(Resources.NoChildrenFoundMessage, parentContentControlTitle, titleValue));
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        });
                }

                // Now write all that to the console as a Table, except we'll also have listings of any ContentControls in the document
                // and the value each Variable will produce.
                Table settingsTable = new();
                // Horizontal borders only; each row stands for one map entry.
                settingsTable.Border(TableBorder.Horizontal);
                List<TableColumn> columnList = 
                    new() {
                        new TableColumn(Resources.OrderLabel),
                        new TableColumn(Resources.VariableNameLabel),
                        new TableColumn(Resources.VariableValueLabel)
                    };
                // The fourth column exists only in document mode, and each row adds a matching
                // fourth cell below, so column and cell counts stay equal.
                if (options.CptFile != null && File.Exists(options.CptFile))
                {
                    columnList.Add(new TableColumn(Resources.ContentControlsLabel));
                }
                settingsTable.AddColumns(columnList.ToArray());
                // orderIndex counts every map entry, including unnamed ones that produce no row,
                // so the Order column shows map positions: with entries 1 and 3 named and 2
                // unnamed, the rows are numbered 1 and 3.
                int orderIndex = 1;
                foreach (MapEntry mapEntry in settings.Map)
                {
                    if (mapEntry.VariableEntry != null && mapEntry.VariableEntry.Name != null)
                    {
                        StringBuilder valuesDisplay = new();
                        StringBuilder contentControlsDisplay = new();
                        // Text is escaped so Spectre does not read square brackets in numbers,
                        // names or values as style markup.
                        Markup order = new(Markup.Escape(orderIndex.ToString()));
                        Markup variableName = new(Markup.Escape(mapEntry.VariableEntry.Name));
                        // Each value is followed by a blank line so that several values in one
                        // cell read as separate blocks.
                        mapEntry.VariableEntry.Values.ForEach(value => valuesDisplay.AppendLine(value).AppendLine());
                        Panel values = new(Markup.Escape(valuesDisplay.ToString()))
                        {
                            Border = BoxBorder.None,
                            Padding = new Padding(0, 0, 0, 0)
                        };
                        List<IRenderable> rowList = new() { order, variableName, values };
                        if (options.CptFile != null && File.Exists(options.CptFile))
                        {
                            mapEntry.ContentControlsValues.ForEach(controlValuePair =>
                            {
                                // Pairs with an empty value are left out of the display, but they
                                // stay in ContentControlsValues and are still written.
                                if (!String.IsNullOrEmpty(controlValuePair.Item2))
                                {
                                    contentControlsDisplay.AppendLine(controlValuePair.Item1).AppendLine();
                                    valuesDisplay.AppendLine(controlValuePair.Item2).AppendLine();
                                }
                            });
                            // Escaping matters here because child titles carry bracketed indexes
                            // such as [1:2].
                            Panel controls = new(Markup.Escape(contentControlsDisplay.ToString()))
                            {
                                Border = BoxBorder.None,
                                Padding = new Padding(0, 0, 0, 0)
                            };
                            rowList.Add(controls);
                        }
                        settingsTable.AddRow(rowList.ToArray());
                    }
                    orderIndex++;
                }

                if (options.CptFile != null && File.Exists(options.CptFile))
                {
                    // The caption tells the reader whether the table includes document pairings.
                    AnsiConsole.WriteLine(Resources.WithCptTableCaption);
                }
                else
                {
                    AnsiConsole.WriteLine(Resources.NoCptTableCaption);
                }
                AnsiConsole.Write(settingsTable);
            }
            else
            {
                // Reached when Settings.Map is null; it is reported with the same message as
                // missing settings.
                Logger.LogWarning("{Command}: {Message}", context.Name, Resources.SettingIsNullMessage);
                Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                return -1;
            }

            // Write the output
            if (options.CptFile != null && File.Exists(options.CptFile))
            {
                // Writes each entry's pairs to the document in map order; the first exception ends
                // the loop, so later entries are not written, and the run returns -1.
                Logger.LogInformation("{Command}: {Message}", context.Name, string.Format(Resources.WritingToCptMessage, options.CptFile));
                try
                {
                    settings.Map.ForEach(mapEntry =>
                    {
                        options.CptFile.WriteContentControlsValues(mapEntry.ContentControlsValues);
                    });
                    Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                    return 0;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(
                        ex,
                        "{Command}: {Message}", context.Name,
                        string.Format(Resources.WriteDocumentErrorMessage, options.CptFile));
                    Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                    return -1;
                }
            }
            else
            {
                Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                // Without a document the table is the only output, and the run counts as a
                // success.
                return 0;
            }
        }

        /// <summary>
        /// Checks run in this order and the first failure is returned: --api together with
        /// --read-file, --api without all three credentials, a --read-file path that does not
        /// exist, then an empty study id. Giving neither --api nor --read-file passes these checks.
        /// </summary>
        public override ValidationResult Validate([NotNull] CommandContext context, [NotNull] StudyCommandOptions settings)
        {
            if (settings.Api && !string.IsNullOrEmpty(settings.ReadFile))
            {
                return ValidationResult.Error(Resources.MutuallyExclusiveApiReadfileErrorMessage);
            }
            if (settings.Api)
            {
                // The three option names are passed as a single tuple argument, so the message's
                // {0} receives their combined text, such as (--token <Token>, --certificate
                // <FilePath>, --certificate-password <Password>).
                if (string.IsNullOrWhiteSpace(settings.Token) || string.IsNullOrWhiteSpace(settings.Certificate) || string.IsNullOrWhiteSpace(settings.CertificatePassword))
                {
                    return ValidationResult.Error(
                        string.Format(
                            Resources.ApiRequiresAuthenticationOptionsMessage,
                            ("--token <Token>", "--certificate <FilePath>", "--certificate-password <Password>")));
                }
            }
            if (!string.IsNullOrWhiteSpace(settings.ReadFile) && !File.Exists(settings.ReadFile))
            {
                return ValidationResult.Error(string.Format(Resources.InvalidPathMessage, settings.ReadFile));
            }
            // StudyId is a Guid, so when --study-id is omitted it keeps its default Guid.Empty and
            // is rejected here.
            if (Guid.Empty == settings.StudyId)
            {
                return ValidationResult.Error(Resources.InvalidStudyIdMessage);
            }

            // Falls through to the base validation once every check here passes.
            return base.Validate(context, settings);
        }
    }
}
