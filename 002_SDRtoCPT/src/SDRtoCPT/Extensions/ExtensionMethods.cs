/*
 * Turns a list of map entries into a Spectre table with six columns, taking the first three from
 * each entry's SdrEntry and the last three from its VariableEntry. Each cell text is escaped so
 * brackets in JSON paths or names show literally.
 */
using SDRtoCPT.Commands;

using SdrClient.Models;

using Spectre.Console;

#pragma warning disable IDE0130
namespace SDRtoCPT.Extensions
#pragma warning restore IDE0130
{
    public static class ExtensionMethods
    {
        #region Public Functions

        public static Table GetDisplayMapEntriesTable(this List<MapEntry> mapEntries)
        {
            #region AnsiConsole Table

            Table table = new ();

            table.AddColumns("[bold]JsonPath[/]",
                            "[bold]Functions[/]",
                            "[bold]PathToChildren[/]",
                            "[bold]Name[/]",
                            "[bold]IsMultiple[/]",
                            "[bold]Delimiter[/]");

            mapEntries
                .ToList().ForEach(entry =>
                {
                    // Entries lacking either half produce no row and no message, so the table can
                    // be shorter than the list.
                    if (entry.SdrEntry != null && entry.VariableEntry != null)
                    {
                        // Null JsonPath, Name or Delimiter become empty cells; Functions and
                        // IsMultiple are shown through ToString, the boolean as True or False.
                        table.AddRow(entry.SdrEntry.JsonPath != null ? Markup.Escape(entry.SdrEntry.JsonPath) : string.Empty,
                            Markup.Escape(entry.SdrEntry.Functions.ToString()),
                            Markup.Escape(entry.SdrEntry.PathToChildren),
                            entry.VariableEntry.Name != null ? Markup.Escape(entry.VariableEntry.Name) : string.Empty,
                            Markup.Escape(entry.VariableEntry.IsMultiple.ToString()),
                            entry.VariableEntry.Delimiter != null ? Markup.Escape(entry.VariableEntry.Delimiter) : string.Empty);
                    }
                });
            #endregion

            return table;
        }
        #endregion
    }
}
