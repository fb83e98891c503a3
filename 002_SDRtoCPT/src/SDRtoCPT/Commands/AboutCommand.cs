using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Spectre.Console;
using Spectre.Console.Cli;

using SDRtoCPT.Properties;

using System.Reflection;

#pragma warning disable IDE0130
namespace SDRtoCPT.Commands
#pragma warning restore IDE0130
{
    public class AboutCommand : Command
    {
        #region Public properties

        /// <summary>
        /// Both arguments are supplied by the container from the registrations made in Main.
        /// </summary>
        public AboutCommand(IConfiguration configuration, ILogger<AboutCommand> logger)
        {
            Configuration = configuration;
            Logger = logger;
        }

        #endregion

        #region Public Functions

        public override int Execute(CommandContext context)
        {
            // context.Name is the name the command was invoked under, for example "about".
            Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandStartLogMessage);

            // GetEntryAssembly can return null, for example when called from unmanaged code; that
            // case falls through to -1.
            Assembly? asm = Assembly.GetEntryAssembly();
            if (asm != null)
            {
                Version version = asm.GetName().Version ?? new Version(0, 0, 0, 0);
                // The interpolated method escapes each inserted value, so square brackets in
                // resources or versions print literally instead of being read as markup.
                AnsiConsole.MarkupLineInterpolated($"[bold]{Resources.ApplicationVersionLabel}{Resources.LabelSeparatorInline}[/] {version}");

                AssemblyInformationalVersionAttribute infoVersionAttribute = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>() ?? new AssemblyInformationalVersionAttribute("0.0.0.0");
                AnsiConsole.MarkupLineInterpolated($"[bold]{Resources.InformationalVersionLabel}{Resources.LabelSeparatorInline}[/]{infoVersionAttribute.InformationalVersion}");

                AssemblyCopyrightAttribute copyrightAttribute = asm.GetCustomAttribute<AssemblyCopyrightAttribute>() ?? new AssemblyCopyrightAttribute(string.Empty);
                AnsiConsole.MarkupLineInterpolated($"[bold]{Resources.CopyrightLabel}{Resources.LabelSeparatorInline}[/]{copyrightAttribute.Copyright}");

                // This throws if the section is missing; when binding yields null, the
                // null-conditional reads below print empty values instead of throwing.
                Properties.Settings? settings = Configuration.GetRequiredSection("Settings").Get<Properties.Settings>();
                string cptVersion = settings?.CptVersion ?? string.Empty;
                AnsiConsole.MarkupLineInterpolated($"[bold]{Resources.CptVersionLabel}{Resources.LabelSeparatorInline}[/]{cptVersion}");

                string apiVersion = settings?.ApiVersion ?? string.Empty;
                AnsiConsole.MarkupLineInterpolated($"[bold]{Resources.ApiVersionLabel}{Resources.LabelSeparatorInline}[/]{apiVersion}");

                string cdiscUsdmVersion = settings?.CdiscUsdmVersion ?? string.Empty;
                AnsiConsole.MarkupLineInterpolated($"[bold]{Resources.CdiscUsdmVersionLabel}{Resources.LabelSeparatorInline}[/]{cdiscUsdmVersion}");

                Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                return 0;
            }

            return -1;
        }
        #endregion

        #region Private properties
        private IConfiguration Configuration { get; }
        private ILogger Logger { get; }
        #endregion
    }
}
