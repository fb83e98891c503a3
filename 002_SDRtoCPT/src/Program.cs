/*
 * Builds configuration from settings.json and environment variables, registers logging, that
 * configuration and the three command classes in a service collection, and hands the collection to
 * a Spectre.Console.Cli app through a registrar so commands get their dependencies by constructor.
 * Main returns whatever exit code the command selected by the arguments returns. The configuration
 * is built first because it is registered as a ready instance.
 */
using Spectre.Console.Cli;
using Microsoft.Extensions.Configuration;
using Spectre.Console.Cli.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SDRtoCPT.Commands;
using Properties = SDRtoCPT.Properties;

static class Program
{
    static int Main(string[] args)
    {
        const string fileName = "settings.json";

        //Loads settings.json and environment variables.
        IConfiguration configuration = new ConfigurationBuilder()
            .AddJsonFile(fileName)
            .AddEnvironmentVariables()
            .Build();

        //Ensures the Settings section exists.
        configuration.GetRequiredSection("Settings");

        ServiceCollection services = new ();
        services.AddLogging(configure =>
        {
            configure.AddSimpleConsole();
        });
        // The variable is typed IConfiguration, so it is registered under that interface, which is
        // what the command constructors ask for.
        services.AddSingleton(configuration);
        services.AddSingleton<AboutCommand>();
        services.AddSingleton<ConfigCommand>();
        services.AddSingleton<StudyCommand>();

        using DependencyInjectionRegistrar registrar = new (services);

        CommandApp app = new (registrar);
        app.Configure(config =>
        {
            config.SetApplicationName("SDRtoCPT.exe");

            config
                .AddCommand<AboutCommand>("about")
                .WithDescription(Properties.Resources.AboutCommandDescription)
                .WithExample(new[] { "about" });

            config
                .AddCommand<ConfigCommand>("config")
                .WithDescription(Properties.Resources.ConfigCommandDescription)
                .WithExample(new[] { "config" });

            // These examples are help text only; they show a file-reading mode and an API mode
            // with token and certificate, each optionally naming a CPT output file.
            config
                .AddCommand<StudyCommand>("study")
                .WithDescription(Properties.Resources.StudyCommandDescription)
                .WithExample(new[] { "study --read-file \"File in same location as SDRtoCPT.exe.json\" --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\"" })
                .WithExample(new[] { "study --read-file \"C:\\My Directory\\File in a specific location.json\" --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\"" })
                .WithExample(new[] { "study --read-file \"C:\\My Directory\\File in a specific location.json\" --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\" --cpt-File \"My CPT.docx\"" })
                .WithExample(new[] { "study --api --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\" --token \"MyVeryShortToken\" --certificate \"My Certificate.pfx\" --certificate-password \"My-C3rt1f1c@te-P@55w0rd\"" })
                .WithExample(new[] { "study --api --study-id \"76B114C1-B398-4514-BD83-5FB7F643F978\" --token \"MyVeryShortToken\" --certificate \"My Certificate.pfx\" --certificate-password \"My-C3rt1f1c@te-P@55w0rd\" --cpt-File \"My CPT.docx\"" });
        });
        // Run parses the arguments, resolves the chosen command through the registrar and returns
        // its result, so the -1 returned by the commands becomes the process exit code.
        return app.Run(args);
    }
}
