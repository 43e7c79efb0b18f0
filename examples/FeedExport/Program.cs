/*
 * Parses the switches and one command, builds a BusinessCore on the database file and a
 * SearchEngineSettings on the "config" folder beside the executable plus the given user-config and
 * output folders, then runs the command and returns 0, or 1 through fail. list, disable and enable
 * load the feed configuration first; disable and enable flip one feed's Disabled flag and save the
 * user config. export prints either the text of the synchronous export or the brief messages of
 * the asynchronous one, and only the asynchronous path writes _exportResult.xml, the file that
 * report reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.FileLog;

namespace Quaretix.InShop.DataExchange.SearchEngines.Examples
{
    /// <summary>
    /// A short host program for the module. It does the shop's part and no more: it creates the
    /// shop's stand-in on a database file and the feed settings on the shipped config folder,
    /// then runs one command.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: FeedExport.exe --db FILE --user-config DIR --output DIR COMMAND\n"
            + "commands: list | disable NAME | enable NAME | export [--force] [--filter TYPE] [--sync] | report [NAME]";

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var command = new List<string>();
            bool force = false;
            bool sync = false;
            // The two flags take no value; any other "--" token takes the next argument as its
            // value, and a "--" token in last place falls through to the command words. Example:
            // "--db a.db --user-config u --output o export --force" gives three options, command
            // ["export"] and force true.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--force") force = true;
                else if (args[i] == "--sync") sync = true;
                else if (args[i].StartsWith("--") && i + 1 < args.Length) options[args[i]] = args[++i];
                else command.Add(args[i]);
            }
            // filter stays null when not given and is passed on as it is.
            options.TryGetValue("--filter", out string filter);
            // The command has one or two words: the command itself and, for disable, enable or
            // report, a feed name.
            if (!options.TryGetValue("--db", out string db) || !options.TryGetValue("--user-config", out string userConfigDir)
                || !options.TryGetValue("--output", out string outputDir) || command.Count == 0 || command.Count > 2)
            {
                return fail(Usage);
            }
            string name = command.Count > 1 ? command[1] : null;

            // Both folders are created for every command; CreateDirectory does nothing for a
            // folder that already exists.
            Directory.CreateDirectory(userConfigDir);
            Directory.CreateDirectory(outputDir);
            var core = new BusinessCore(db);
            var settings = new SearchEngineSettings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"), userConfigDir, outputDir);
            string resultFile = Path.Combine(outputDir, "_exportResult.xml");

            switch (command[0])
            {
                case "list":
                    if (!settings.LoadConfig(core, null)) return fail("Cannot read the feed configuration");
                    foreach (SettingItem item in settings.Items)
                        Console.WriteLine(item.Name + "\tBuiltIn=" + item.BuiltIn + "\tHasCustomChanges=" + item.HasCustomChanges + "\tDisabled=" + item.Disabled);
                    return 0;
                case "disable":
                case "enable":
                    if (name == null) return fail(Usage);
                    if (!settings.LoadConfig(core, null)) return fail("Cannot read the feed configuration");
                    // The first feed whose name matches, ignoring case under the current culture,
                    // is changed.
                    SettingItem feed = settings.Items.Find(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
                    if (feed == null) return fail("No feed named " + name);
                    // One branch serves both commands: Disabled becomes true for "disable" and
                    // false for "enable".
                    feed.Disabled = command[0] == "disable";
                    settings.SaveUserConfig(core);
                    return 0;
                case "export":
                    var log = new FileLog(Path.Combine(outputDir, "export.log"));
                    if (sync)
                    {
                        // The synchronous path prints ExportXml's return value and writes no
                        // result file, so a later report finds nothing new.
                        Console.WriteLine(settings.ExportXml(core, null, force, filter, log, false, null));
                        return 0;
                    }
                    var result = settings.ExportXmlAsync(core, null, force, filter, log, false, null).GetAwaiter().GetResult();
                    // Summary lines first, with no feed name, then each feed's own line followed
                    // by its indented brief messages.
                    result.ToBriefMessage(null).ForEach(Console.WriteLine);
                    foreach (var feedResult in result)
                    {
                        Console.WriteLine("  " + feedResult.ItemName + ": " + feedResult.Result + " " + feedResult.Message);
                        result.ToBriefMessage(feedResult.ItemName).ForEach(line => Console.WriteLine("    " + line));
                    }
                    // Kept in the output folder so that the report command can print the same
                    // result later.
                    File.WriteAllText(resultFile, result.ToXml());
                    return 0;
                case "report":
                    if (!File.Exists(resultFile)) return fail("No export result in " + outputDir);
                    XmlDocument doc = new XmlDocument();
                    doc.Load(resultFile);
                    // The result is rebuilt from the root element of the saved XML.
                    var report = new SearchEngineSettings.FeedsExportResult();
                    report.FromXml(doc.DocumentElement);
                    report.ToBriefMessage(name).ForEach(Console.WriteLine);
                    return 0;
                default:
                    return fail(Usage);
            }
        }

        private static int fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
