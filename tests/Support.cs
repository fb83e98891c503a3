/*
 * Runs the built SDRtoCPT and SdrApi assemblies with the dotnet host from the test output folder,
 * collecting the exit code and the combined output, and builds Word templates with the Open XML
 * SDK for tests to fill and read back. StartApi picks a free port, starts the server and polls it
 * until it answers. RunWith applies environment overrides before starting the program. Sample is
 * found by walking up from the output folder, so tests don't depend on the working directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using DocLib.Extensions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SDRtoCPT.Tests;

/// <summary>
/// Runs the built program and the API stand-in as processes, and builds protocol templates.
/// </summary>
public static class Support
{
    /// <summary>
    /// The upper-case form of the sample's id; the program has to match it against the lower-case
    /// id in the file.
    /// </summary>
    public const string StudyId = "76B114C1-B398-4514-BD83-5FB7F643F978";

    /// <summary>
    /// Resolved once, through FindUp, to the sample study in the API server's studies folder.
    /// </summary>
    public static readonly string Sample = FindUp(Path.Combine("stubs", "SdrApi", "studies", "76b114c1-b398-4514-bd83-5fb7f643f978.json"));

    public static (int ExitCode, string Output) Run(params string[] args) => RunAgainst(null, args);

    /// <summary>
    /// Runs the program with Settings__ApiServerUrl set, when given.
    /// </summary>
    public static (int ExitCode, string Output) RunAgainst(string? apiServerUrl, params string[] args) =>
        RunWith(apiServerUrl == null ? new() : new() { ["Settings__ApiServerUrl"] = apiServerUrl }, args);

    /// <summary>
    /// Runs the program with these environment variables (settings overrides such as
    /// Settings__Map__6__VariableEntry__Name); the output without ANSI styles.
    /// </summary>
    public static (int ExitCode, string Output) RunWith(Dictionary<string, string> environment, params string[] args)
    {
        using Process process = Start("SDRtoCPT.dll", args);
        // Environment entries must be set on StartInfo before Start; changes made after the
        // process has started have no effect on it.
        environment.ToList().ForEach(variable => process.StartInfo.Environment[variable.Key] = variable.Value);
        process.Start();
        // Standard error is read asynchronously while standard output is read to its end; reading
        // both pipes synchronously, one after the other, can deadlock once the child fills the
        // unread pipe.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Strips ANSI SGR sequences, such as ESC[1;32m, so tests can match plain text.
        return (process.ExitCode, Regex.Replace(output + error.Result, "\u001b\\[[0-9;]*m", string.Empty));
    }

    /// <summary>
    /// Starts the API stand-in on a free loopback port and waits until it answers.
    /// </summary>
    public static (Process Server, string Url) StartApi(string token)
    {
        // Binding port 0 lets the system choose a free port; the listener stops right away so the
        // server can bind that port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The studies folder is the sample's own folder, and the Warning log level keeps the
        // server's startup logging out of the way.
        Process server = Start("SdrApi.dll", "--urls", url, "--token", token, "--studies", Path.GetDirectoryName(Sample)!, "--Logging:LogLevel:Default", "Warning");
        // Nothing reads the server's output, and a redirected pipe that is never drained can block
        // the server once it fills, so output is left unredirected.
        server.StartInfo.RedirectStandardOutput = false;
        server.StartInfo.RedirectStandardError = false;
        server.Start();
        using HttpClient client = new();
        // Up to 100 tries, 200 ms apart, give the server about 20 seconds. Any HTTP response, even
        // 404 for the unmapped root, counts as ready; only a failed connection throws.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                client.GetAsync(url).Wait();
                return (server, url);
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }
        // The server is killed before throwing, so a failed start leaves no process behind.
        server.Kill();
        throw new TimeoutException(url);
    }

    /// <summary>
    /// A template with a block control, a table cell control with two paragraphs, run controls
    /// (ArmName[3]K marks a key arm), and the variables part linking ArmEpoch to ArmName.
    /// </summary>
    public static string BuildDocument()
    {
        // A unique file per call, so each test writes into its own copy.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        using WordprocessingDocument document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        MainDocumentPart main = document.AddMainDocumentPart();
        Paragraph runs = new();
        // Each run control starts with the text "?", and tests read that back to show a control
        // was left unwritten.
        foreach (string title in new[] { "ArmName[1]", "ArmName[2]", "ArmName[3]K", "ArmEpoch[1:1]", "ArmEpoch[1:2]", "ArmEpoch[1:3]", "ArmEpoch[2:1]", "ArmEpoch[2:2]", "ArmEpoch[3:1]K", "NumberOfArms", "Epochs", "cpt:Sponsor", "ArmNameTotal" })
        {
            runs.Append(new SdtRun(Properties(title), new SdtContentRun(new Run(new Text("?")))));
        }
        // StudyTitle is a block control, and StudyPhase is a cell control whose cell has two
        // paragraphs, so writing is exercised on each kind of control.
        main.Document = new Document(new Body(
            new SdtBlock(Properties("StudyTitle"), new SdtContentBlock(new Paragraph(new Run(new Text("Title"))))),
            new Table(new TableRow(new SdtCell(Properties("StudyPhase"), new SdtContentCell(new TableCell(
                new Paragraph(new Run(new Text("Phase")), new Run(new Text("?"))), new Paragraph(new Run(new Text("Other")))))))),
            runs));
        // The variables part is custom XML in the urn:cpt:variables namespace; DocLibRuleTests
        // expects its attributes back from GetConfiguredVariables.
        CustomXmlPart variables = main.AddCustomXmlPart(CustomXmlPartType.CustomXml);
        using (StreamWriter writer = new(variables.GetStream(FileMode.Create)))
        {
            writer.Write("<Variables xmlns=\"urn:cpt:variables\"><Variable Name=\"StudyTitle\" DisplayName=\"Title\"/>"
                + "<Variable Name=\"ArmName\" AllowMultiple=\"true\"/><Variable Name=\"ArmEpoch\" AllowMultiple=\"1\" Linked=\"true\" LinkedVariable=\"ArmName\"/></Variables>");
        }
        // The using declaration disposes the document on return, which saves and closes the file
        // before any caller opens it.
        return path;
    }

    /// <summary>
    /// The text of the first control with that title.
    /// </summary>
    public static string ReadControl(string path, string title)
    {
        using WordprocessingDocument document = WordprocessingDocument.Open(path, false);
        // The document opens read-only; titles are compared exactly, case included, and First
        // throws when no control has that title.
        return document.ContentControlsElements().First(control => control.GetAlias() == title).InnerText;
    }

    /// <summary>
    /// ShowingPlaceholder marks each control as showing placeholder text.
    /// </summary>
    private static SdtProperties Properties(string title) => new(new SdtAlias { Val = title }, new ShowingPlaceholder());

    private static Process Start(string assembly, params string[] args)
    {
        // Each assembly is given by its full path under the test output folder, so running in the
        // temp folder doesn't change which build runs.
        ProcessStartInfo info = new("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        args.ToList().ForEach(info.ArgumentList.Add);
        return new Process { StartInfo = info };
    }

    private static string FindUp(string relativePath)
    {
        // Checks the output folder and then each parent in turn up to the root, throwing
        // FileNotFoundException when none of them has the file.
        for (DirectoryInfo? directory = new(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            string candidate = Path.Combine(directory.FullName, relativePath);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new FileNotFoundException(relativePath);
    }
}
