/*
 * Runs the study command with --api against a local API server process and checks both the written
 * template and the failure messages. xUnit builds a new instance of the class for each test, so
 * each test gets its own server and certificate. The constructor starts the server through
 * StartApi and writes a self-signed client certificate to a temporary PFX file protected by
 * Password. Study passes that file, the token and the password to the program, and Dispose kills
 * the server.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static SDRtoCPT.Tests.Support;

namespace SDRtoCPT.Tests;

/// <summary>
/// The study --api job against the API stand-in on a free loopback port.
/// </summary>
public class ApiTests : IDisposable
{
    private const string Token = "MyVeryShortToken";
    private const string Password = "My-Passw0rd";
    private readonly Process _server;
    private readonly string _url;
    /// <summary>
    /// Each instance gets a unique temporary file name, so certificates from different tests never
    /// share a file.
    /// </summary>
    private readonly string _certificate = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");

    public ApiTests()
    {
        (_server, _url) = StartApi(Token);
        using RSA key = RSA.Create(2048);
        // The server never checks the certificate, but GetStudyFromApi loads it with
        // LoadPkcs12FromFile before sending, so it must be a valid PFX that opens with Password;
        // one day of validity covers a test run.
        CertificateRequest request = new("CN=SDRtoCPT client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(_certificate, certificate.Export(X509ContentType.Pfx, Password));
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }

    /// <summary>
    /// RunAgainst points Settings__ApiServerUrl at this instance's server, and extra options such
    /// as --cpt-file follow the fixed ones.
    /// </summary>
    private (int ExitCode, string Output) Study(string studyId, string token, string password, params string[] options) =>
        RunAgainst(_url, new[] { "study", "--api", "--study-id", studyId, "--token", token, "--certificate", _certificate, "--certificate-password", password }.Concat(options).ToArray());

    [Fact]
    public void StudyApi_PrintsAndWritesTheSameValuesAsFromAFile()
    {
        string document = BuildDocument();

        (int exitCode, string output) = Study(StudyId, Token, Password, "--cpt-file", document);

        Assert.Equal(0, exitCode);
        Assert.Contains("Drug X 10 mg", output);
        Assert.Equal("Placebo", ReadControl(document, "ArmName[2]"));
        Assert.Equal("Run-in", ReadControl(document, "ArmEpoch[3:1]K"));
    }

    [Fact]
    public void StudyApi_FailsOnAWrongTokenAnUnknownStudyOrAWrongPassword()
    {
        (int exitCode, string output) = Study(StudyId, "Wrong", Password);
        // On Unix an exit code of -1 arrives as 255; the sbyte cast turns it back into -1, so the
        // check holds on every platform.
        Assert.Equal(-1, (sbyte)exitCode);
        // A wrong token makes the server answer 401, which the program reports by the status name.
        Assert.Contains("Error getting study Unauthorized", output);

        (exitCode, output) = Study(Guid.NewGuid().ToString(), Token, Password);
        Assert.Equal(-1, (sbyte)exitCode);
        Assert.Contains("Error getting study NotFound", output);

        (exitCode, output) = Study(StudyId, Token, "Wrong");
        Assert.Equal(-1, (sbyte)exitCode);
        // With a wrong password the certificate load throws, and only the fail: prefix in the
        // output is checked.
        Assert.Contains("fail:", output);
    }
}
