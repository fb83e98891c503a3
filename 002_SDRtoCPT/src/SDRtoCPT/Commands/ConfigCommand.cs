/*
 * Shows the bound Settings section on the console: five string settings as label and value lines,
 * then the map entry count and a table of the entries. Binding and printing run inside one try
 * block, so any exception is logged and turned into -1. The result is 0 when settings bind, even
 * with no map, and -1 when binding yields null.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using SDRtoCPT.Commands;
using SDRtoCPT.Extensions;
using SDRtoCPT.Properties;

using Spectre.Console;
using Spectre.Console.Cli;

#pragma warning disable IDE0130
namespace SDRtoCPT.Commands
#pragma warning restore IDE0130
{
    public class ConfigCommand : Command
    {
        #region Public properties
        public ConfigCommand(IConfiguration configuration, ILogger<ConfigCommand> logger)
        {
            _configuration = configuration;
            Logger = logger;
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Public and static so other code can print a label and value in the same bold format; the
        /// value is escaped by the interpolated markup call.
        /// </summary>
        public static void DisplaySetting(string name, string value)
        {
            AnsiConsole.MarkupLineInterpolated($"[bold]{name}{Resources.LabelSeparatorInline}[/]{value}");
        }

        public override int Execute(CommandContext context)
        {
            Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandStartLogMessage);

            try
            {
                // GetRequiredSection throws for a missing section, which the catch below reports;
                // Get can return null, handled after.
                Properties.Settings? settings = _configuration.GetRequiredSection("Settings").Get<Properties.Settings>();

                if (settings != null)
                {
                    DisplaySetting("ApiEndpointGetStudy", settings.ApiEndpointGetStudy);
                    DisplaySetting("ApiServerUrl", settings.ApiServerUrl);
                    DisplaySetting("ApiVersion", settings.ApiVersion);
                    DisplaySetting("CptVersion", settings.CptVersion);
                    DisplaySetting("CdiscUsdmVersion", settings.CdiscUsdmVersion);

                    // A missing map is only a warning; the command still ends with 0.
                    if (settings.Map != null)
                    {
                        // The count is formatted into the CountLabel resource; the table below may
                        // list fewer rows, since incomplete entries are skipped there.
                        DisplaySetting("Map", string.Format(Resources.CountLabel, settings.Map.Count));
                        AnsiConsole.Write(settings.Map.GetDisplayMapEntriesTable());
                    }
                    else
                    {
                        Logger.LogWarning("{Command}: {Message}", context.Name, Resources.SettingIsNullMessage);
                    }
                    Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                    return 0;
                }

                // Reached only when binding returned null; the end is still logged before failing.
                Logger.LogInformation("{Command}: {Message}", context.Name, Resources.CommandEndLogMessage);
                return -1;
            }
            catch (Exception exception)
            {
                // Logs the exception itself along with the GetSettingsFailed message, then maps it
                // to -1.
                Logger.LogError(exception, "{Command}: {Message}", context.Name, Resources.GetSettingsFailed);
                return -1;
            }
        }
        #endregion

        #region Private Properties
        private readonly IConfiguration _configuration;
        private ILogger Logger { get; }
        #endregion
    }
}
