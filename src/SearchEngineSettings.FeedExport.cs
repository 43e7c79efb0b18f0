/*
 * Holds the feed settings (built-in and user config folders, output folder, loaded items) and
 * exports a single feed. Change detection compares the newest change of categories and products,
 * of discounts and of action-discount validity against dates stored through the core under
 * "SEARCHENGINES"; a full export is marked under "FULLSEARCHENGINES" together with its duration.
 * ExportXmlForEngineAsync asks getSkipReason first; otherwise exportFeedAsync runs the phases in
 * order: the export template's rows into an "items" document, the XSLT into a temporary file,
 * optional limits, and a move over the output file. Each phase, its duration and the counts go
 * into a DomainFeedExportResult, and synchronous methods block on their asynchronous twins.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Xsl;

using Quaretix.InShop.BasicInterfaces;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    /// <summary>
    /// State of the settings, change detection and the export of one feed.
    /// </summary>
    public partial class SearchEngineSettings
    {
        /// <summary>
        /// The built-in and the user config share this file name; only their folders differ.
        /// </summary>
        private const string ConfigFileName = "SearchEngines.xml";

        private readonly string _userConfigDir;
        /// <summary>
        /// Where the feeds' output files go: OutputDir, or its subdirectory when one is given.
        /// </summary>
        private readonly string _outputdir;
        private readonly bool _isSubdirUsed;
        /// <summary>
        /// Items hands out this same list, so a caller that edits a found item changes the loaded
        /// settings directly.
        /// </summary>
        private List<SettingItem> _Items = new List<SettingItem>();
        private List<SettingItem> _DefaultItems = new List<SettingItem>();
        private bool _Inherit = true;
        private bool _configLoaded = false;
        private bool _isTest = false;
        private DateTime _mainConfigTime = DateTime.MinValue;
        private DateTime _configTime = DateTime.MinValue;
        private string _configPartLastChanged = string.Empty;
        /// <summary>
        /// Set when a feed export ends in ABORT; holds only the latest exception.
        /// </summary>
        private Exception _LastException;

        /// <param name="configDir">folder of the built-in config file and the common templates</param>
        /// <param name="userConfigDir">folder of the user's config file and templates</param>
        /// <param name="outputDir">folder of the status files; output files are relative to it</param>
        /// <param name="outputSubdir">subdirectory of outputDir for the output files</param>
        public SearchEngineSettings(string configDir, string userConfigDir, string outputDir, string outputSubdir = null)
        {
            ConfigDir = configDir;
            _userConfigDir = userConfigDir;
            OutputDir = outputDir;
            _isSubdirUsed = !string.IsNullOrEmpty(outputSubdir);
            // Example: outputDir "out" with outputSubdir "feeds" gives "out/feeds" (with the
            // platform's separator); a null or empty subdirectory leaves "out".
            _outputdir = _isSubdirUsed ? Path.Combine(outputDir, outputSubdir) : outputDir;
        }

        public string ConfigDir { get; }
        public string OutputDir { get; }
        public string BuiltConfigFile { get { return Path.Combine(ConfigDir, ConfigFileName); } }
        public string UserConfigFile { get { return Path.Combine(_userConfigDir, ConfigFileName); } }
        public List<SettingItem> Items { get { return _Items; } }
        public List<SettingItem> DefaultItems { get { return _DefaultItems; } }

        private bool ReadConfig(BusinessCore core, string cfg, bool IsUser, ILogger fileLog)
        {
            // Reads into the loaded item list rather than into a list the caller supplies.
            return ReadConfig(_Items, core, cfg, IsUser, fileLog);
        }

        /// <summary>
        /// Shortens a path for status text to its folder name and file name.
        /// </summary>
        private static string trimPath(string path)
        {
            // Example: ".../data/feeds/google.xml" becomes "feeds" combined with "google.xml".
            return Path.Combine(Path.GetFileName(Path.GetDirectoryName(path)), Path.GetFileName(path));
        }

        /// <summary>
        /// exportFeedAsync adds the phases in this order; SPLITTING is added only when a limit is
        /// set.
        /// </summary>
        public enum FeedExportPhaseEnum
        {
            EXPORT,
            TRANSFORM,
            SPLITTING,
            POSTPROCESSING
        }

        private class ResultWithReason
        {
            public bool Result;
            public string Reason;
        }

        private class LastModifiedISObjectType
        {
            public DateTime LastModified = DateTime.MinValue;
            public ISObjectTypeEnum ISObjectType;
        }

        /// <summary>
        /// The catalogue changed when a product or category changed after the last export's mark.
        /// </summary>
        private async Task<ResultWithDate> IsChangeXmlDataAsync(BusinessCore core, bool onlySmallChange)
        {
            // The newest change over categories and products together, along with the type of the
            // object that has it.
            var lastChange = await getLastISObjectModificationAsync(core, new ISObjectTypeEnum[] { ISObjectTypeEnum.CATEGORY, ISObjectTypeEnum.PRODUCT });
            // With no stored mark the last export counts as DateTime.MinValue, so any dated change
            // counts as new.
            DateTime lastExport = await core.readSVRGarbageDateAsync("SEARCHENGINES", DateTime.MinValue);
            // Only a strictly later change counts: a change stamped exactly at the mark is treated
            // as already exported.
            if (lastChange.LastModified > lastExport)
                return new ResultWithDate(true, lastChange.LastModified, "some of " + lastChange.ISObjectType.ToString() + " modified at " + lastChange.LastModified + " since last export: " + lastExport);
            // The newest change date is returned even when nothing changed, so the caller can
            // still store it as the new mark.
            return new ResultWithDate(false, lastChange.LastModified, "No change in catalogue");
        }

        private bool IsChangeXmlData(BusinessCore core, out DateTime lastChangeDate)
        {
            ResultWithDate change = IsChangeXmlDataAsync(core, false).GetAwaiter().GetResult();
            lastChangeDate = change.Date;
            return change.Result;
        }

        private Task WriteChangeXmlDataAsync(BusinessCore core, DateTime date)
        {
            // Stores the mark under the same key that IsChangeXmlDataAsync reads.
            return core.writeSVRGarbageAsync("SEARCHENGINES", date);
        }

        private void WriteChangeXmlData(BusinessCore core, DateTime date)
        {
            WriteChangeXmlDataAsync(core, date).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Marks a full export started at date, and how long it took.
        /// </summary>
        private async Task WriteFullXmlExportToSVRAsync(BusinessCore core, DateTime date)
        {
            await core.writeSVRGarbageAsync("FULLSEARCHENGINES", date);
            // The duration runs from date until this call, so it is meant to be written as soon as
            // the full export ends.
            await core.writeSVRGarbageAsync("FULLSEARCHENGINES.Duration", DateTime.Now - date);
        }

        private void WriteFullXmlExportToSVR(BusinessCore core, DateTime date)
        {
            WriteFullXmlExportToSVRAsync(core, date).GetAwaiter().GetResult();
        }

        private bool checkFullExportNeeded(BusinessCore core, bool Force, DateTime lastChangeDate, bool onlySmallChange, out string fullExportReason)
        {
            ResultWithReason needFullExport = checkFullExportNeededAsync(core, Force, lastChangeDate, onlySmallChange, true).GetAwaiter().GetResult();
            fullExportReason = needFullExport.Reason;
            return needFullExport.Result;
        }

        private DateTime getLastDeliveryChange(BusinessCore core)
        {
            return getLastISObjectModification(core, new ISObjectTypeEnum[] { ISObjectTypeEnum.DELIVERY });
        }

        private DateTime getLastLanguageChange(BusinessCore core)
        {
            return getLastISObjectModification(core, new ISObjectTypeEnum[] { ISObjectTypeEnum.LANGUAGE });
        }

        private DateTime getLastCountryChange(BusinessCore core)
        {
            return getLastISObjectModification(core, new ISObjectTypeEnum[] { ISObjectTypeEnum.COUNTRY });
        }

        /// <summary>
        /// The newest change after since of the discounts assigned to a product (or of those that
        /// are not).
        /// </summary>
        private Task<ResultWithDate> getIsAnyDiscountChangedAsync(BusinessCore core, DateTime since, bool assignedToProduct)
        {
            // max() over no matching rows yields NULL, which getChangeDateAsync turns into "no
            // change"; only changes strictly after since are seen.
            string cmd = "Select max(datChangedOn) from Discount where intIDISObject is " + (assignedToProduct ? "not null" : "null") + " and datChangedOn > @since";
            return getChangeDateAsync(core, cmd, since);
        }

        /// <summary>
        /// The newest start or end of an action discount's validity after since and not after now,
        /// that is a price that took or lost effect without the discount being changed.
        /// </summary>
        private Task<ResultWithDate> getIsActionDiscountValidityChangedAsync(BusinessCore core, DateTime since, bool assignedToProduct)
        {
            string discounts = " from Discount where bitAction = 1 and intIDISObject is " + (assignedToProduct ? "not null" : "null");
            // Example: an action discount valid from the 1st to the 10th, with since the 5th and
            // now the 12th, gives the 10th; validity starts and ends are taken together through
            // union all.
            string cmd = "Select max(validity) from (Select datValidFrom as validity" + discounts + " union all Select datValidTo" + discounts + ") v where validity > @since and validity <= @now";
            return getChangeDateAsync(core, cmd, since);
        }

        private static async Task<ResultWithDate> getChangeDateAsync(BusinessCore core, string cmd, DateTime since)
        {
            DateTime result = DateTime.MinValue;
            // @now is the time of this call, fixed once for the whole query.
            var parameters = new Dictionary<string, object>() { { "@since", since }, { "@now", DateTime.Now } };
            using (var reader = await core.DBEngineMod.ExecuteReaderAsync(CommandType.Text, cmd, parameters))
            {
                // No row, or a NULL maximum, leaves result at MinValue.
                if (reader.Read() && !await reader.IsDBNullAsync(0))
                    result = StaticFunctions.ConvertToDateTime(reader.GetValue(0), result);
            }
            // Result is true only when a date was found; the message is always empty.
            return new ResultWithDate(result > DateTime.MinValue, result, string.Empty);
        }

        private EnumFinishState ExportXmlForEngine(BusinessCore core, IFriendlyFilterTranslator friendlyFilterTranslator, SettingItem item, DateTime startTime, ILogger fileLog,
                                                   SearchEngineExportStatus itemStatus, SearchEngineExportStatus lastItemStatus, bool needFullExport, bool onlySmallChange, IAbortableAction actionRegistration)
        {
            // Blocks on the asynchronous export and keeps only its finish state.
            return ExportXmlForEngineAsync(core, friendlyFilterTranslator, item, startTime, fileLog, itemStatus, lastItemStatus, needFullExport, onlySmallChange, actionRegistration).GetAwaiter().GetResult().Result;
        }

        /// <summary>
        /// Exports one feed: the rows of its export template go through its XSLT into its output
        /// file, within its limits. The whole file is written each time; there is no differential
        /// export.
        /// </summary>
        private async Task<FeedExportResult> ExportXmlForEngineAsync(BusinessCore core, IFriendlyFilterTranslator friendlyFilterTranslator, SettingItem item, DateTime startTime, ILogger fileLog,
                                                                     SearchEngineExportStatus itemStatus, SearchEngineExportStatus lastItemStatus, bool needFullExport, bool onlySmallChange, IAbortableAction actionRegistration)
        {
            // Each feed gets exactly one domain report, built from its domain, language and
            // currency; the feed result later copies that report's result and message.
            var feedResult = new FeedExportResult() { ItemName = item.Name, FileName = item.OutputFile, ObjectType = item.Type };
            var domainResult = new DomainFeedExportResult() { DomainName = item.Domain, Lang = item.LangCode, Currency = item.CurrencyCode };
            feedResult.DomainReports.Add(domainResult);

            // Checked before any database or file work, so a skipped feed leaves its existing
            // output file untouched.
            string skipReason = getSkipReason(core, item, lastItemStatus);
            if (skipReason != null)
            {
                if (fileLog != null) fileLog.Write("..skipping feed " + item.Name + ": " + skipReason);
                domainResult.Result = EnumFinishState.SKIPPED;
                domainResult.Message = skipReason;
            }
            else
            {
                // Any exception from the phases is written to the log, kept in _LastException and
                // turns the domain result into ABORT with the exception's message.
                try
                {
                    await exportFeedAsync(core, item, domainResult);
                    domainResult.Result = EnumFinishState.SUCCESS;
                }
                catch (Exception ex)
                {
                    if (fileLog != null) fileLog.Write(ex);
                    _LastException = ex;
                    domainResult.Result = EnumFinishState.ABORT;
                    domainResult.Message = ex.Message;
                }
            }
            feedResult.Result = domainResult.Result;
            feedResult.Message = domainResult.Message;
            // The duration runs from the caller's startTime to now, and the same value goes to
            // both the feed and the domain report.
            feedResult.FullDuration = domainResult.FullDuration = DateTime.Now - startTime;
            // The run's status gets the result here; this method does not mark the feed finished.
            itemStatus.Result = feedResult.Result;
            return feedResult;
        }

        /// <summary>
        /// Why the feed is not exported in this run, or null when it is.
        /// </summary>
        private static string getSkipReason(BusinessCore core, SettingItem item, SearchEngineExportStatus lastItemStatus)
        {
            // The first matching reason wins; the disabled check comes first, so a disabled feed
            // triggers no lookups.
            if (item.Disabled) return "Feed is disabled";
            // A feed already finished in the earlier run's status is not written again.
            if (lastItemStatus != null && lastItemStatus.IsFinished) return "Feed was written by the interrupted run";
            if (item.SkipOutputFileIfExists && File.Exists(item.OutputFile)) return "Output file exists";
            // isObjectMissing is false for an empty code, so an empty language, currency or level
            // never causes a skip.
            if (item.SkipOnLanguageMissing && isObjectMissing(core, ISObjectTypeEnum.LANGUAGE, item.LangCode)) return "Language " + item.LangCode + " is missing";
            if (item.SkipOnCurencyMissing && isObjectMissing(core, ISObjectTypeEnum.CURRENCY, item.CurrencyCode)) return "Currency " + item.CurrencyCode + " is missing";
            if (item.SkipOnLevelMissing && isObjectMissing(core, ISObjectTypeEnum.LEVEL, item.LevelTextID)) return "Level " + item.LevelTextID + " is missing";
            return null;
        }

        private static bool isObjectMissing(BusinessCore core, ISObjectTypeEnum objectType, string externalID)
        {
            // The object is looked up by its external ID; a null result means it is missing.
            return !string.IsNullOrEmpty(externalID) && core.GetISObjectByExternalID(new ISObjectType(core, objectType.ToString()), externalID, false) == null;
        }

        /// <summary>
        /// The settings of a feed that decide what is exported, as parameters of its export template
        /// and of its XSLT. A MinAmountInStore or MaxDeliveryTime that is not set is null.
        /// </summary>
        private static Dictionary<string, object> getExportParameters(SettingItem item)
        {
            // The "@" names serve as the SQL parameters of the export template; getXsltArguments
            // drops the "@" for the XSLT.
            return new Dictionary<string, object>()
            {
                { "@LangCode", item.LangCode },
                { "@CurrencyCode", item.CurrencyCode },
                { "@Domain", item.Domain },
                { "@LevelTextID", item.LevelTextID },
                { "@DepartmentTextID", item.DepartmentTextID },
                { "@VATCountryCode", item.VATCountryCode },
                { "@TargetCountryCode", item.TargetCountryCode },
                { "@ShowHidden", item.ShowHidden },
                { "@ShowForbidden", item.ShowForbidden },
                { "@ShowXmlForbidden", item.ShowXmlForbidden },
                { "@ShowSaleForbidden", item.ShowSaleForbidden },
                { "@ShowPreparing", item.ShowPreparing },
                { "@ShowWithNullPrice", item.ShowWithNullPrice },
                { "@ShowMainProducts", item.ShowMainProducts },
                { "@ShowOnlyInStore", item.ShowOnlyInStore },
                { "@MinAmountInStore", item.MinAmountInStore > int.MinValue ? (object)item.MinAmountInStore : null },
                { "@MaxDeliveryTime", item.MaxDeliveryTime > int.MinValue ? (object)item.MaxDeliveryTime : null },
            };
        }

        /// <summary>
        /// The export parameters that are set, DomainForSeo and ProtocolForSeo where set, and the
        /// feed's own XsltParams ("name=value" pairs separated by ";").
        /// </summary>
        private XsltArgumentList getXsltArguments(SettingItem item, Dictionary<string, object> parameters)
        {
            XsltArgumentList args = new XsltArgumentList();
            foreach (var parameter in parameters)
                if (parameter.Value != null) args.AddParam(parameter.Key.Substring(1), string.Empty, parameter.Value);
            if (!string.IsNullOrEmpty(DomainForSeo)) args.AddParam("DomainForSeo", string.Empty, DomainForSeo);
            if (!string.IsNullOrEmpty(ProtocolForSeo)) args.AddParam("ProtocolForSeo", string.Empty, ProtocolForSeo);
            // Example: "a=1; b = x=y;c" gives a="1", b=" x=y" (only the name is trimmed) and c="".
            // XsltArgumentList.AddParam throws on a name already added, including one of the names
            // added above.
            foreach (string pair in item.XsltParams.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = pair.Split(new char[] { '=' }, 2);
                args.AddParam(nameValue[0].Trim(), string.Empty, nameValue.Length > 1 ? nameValue[1] : string.Empty);
            }
            return args;
        }

        private async Task exportFeedAsync(BusinessCore core, SettingItem item, DomainFeedExportResult domainResult)
        {
            Dictionary<string, object> parameters = getExportParameters(item);

            // Each row of the export template becomes an item element, with one child element per
            // column.
            DateTime phaseStart = DateTime.Now;
            domainResult.Phases.Add(FeedExportPhaseEnum.EXPORT);
            // The whole result of the export template is built in memory before the
            // transformation.
            XmlDocument data = new XmlDocument();
            XmlNode root = data.AppendChild(data.CreateElement("items"));
            // The template file's text is the SQL command itself, run with the feed's parameters.
            using (var reader = await core.DBEngineMod.ExecuteReaderAsync(CommandType.Text, File.ReadAllText(item.ExportTemplate), parameters))
            {
                while (await reader.ReadAsync())
                {
                    XmlNode row = root.AppendChild(data.CreateElement("item"));
                    for (int i = 0; i < reader.FieldCount; i++)
                        row.AppendChild(data.CreateElement(reader.GetName(i))).InnerText = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                    domainResult.FullCount++;
                }
            }
            domainResult.ExportDuration = DateTime.Now - phaseStart;

            phaseStart = DateTime.Now;
            domainResult.Phases.Add(FeedExportPhaseEnum.TRANSFORM);
            // Writing to a temporary file first means the output file is replaced only after the
            // transformation and the limits have succeeded.
            string tempFile = item.GetTempFile();
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(item.TransformTemplate);
            using (FileStream output = File.Create(tempFile))
            {
                transform.Transform(data, getXsltArguments(item, parameters), output);
            }
            // At first every row counts as exported; applyLimits overwrites this with the number
            // of records it keeps.
            domainResult.ExportedCount = domainResult.FullCount;
            domainResult.TransformDuration = DateTime.Now - phaseStart;

            // Either limit alone is enough to run the splitting phase.
            if (item.LimitMaxItemsCount > 0 || item.LimitMaxSize > 0)
            {
                phaseStart = DateTime.Now;
                domainResult.Phases.Add(FeedExportPhaseEnum.SPLITTING);
                applyLimits(item, tempFile, domainResult);
                domainResult.SplittingDuration = DateTime.Now - phaseStart;
            }

            phaseStart = DateTime.Now;
            domainResult.Phases.Add(FeedExportPhaseEnum.POSTPROCESSING);
            // The old output is deleted first because File.Move fails when the destination already
            // exists.
            if (File.Exists(item.OutputFile)) File.Delete(item.OutputFile);
            File.Move(tempFile, item.OutputFile);
            domainResult.PostProcessingDuration = DateTime.Now - phaseStart;
        }

        /// <summary>
        /// Leaves out the records (nodes selected by ResultRecordXPath) past LimitMaxItemsCount,
        /// then records from the end until the file is at most LimitMaxSize bytes.
        /// </summary>
        private static void applyLimits(SettingItem item, string file, DomainFeedExportResult domainResult)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // Records are kept in document order, and removal always starts from the end.
            List<XmlNode> records = doc.SelectNodes(item.ResultRecordXPath).Cast<XmlNode>().ToList();
            int kept = records.Count;
            // Example: 120 records with a limit of 100 removes records 119 down to 100, leaving
            // kept at 100.
            while (item.LimitMaxItemsCount > 0 && kept > item.LimitMaxItemsCount)
                removeRecord(records[--kept]);
            doc.Save(file);
            if (item.LimitMaxSize > 0)
            {
                long length = new FileInfo(file).Length;
                // Saved bytes per byte of the records' own XML. It includes the rest of the file, so
                // a record's share is not underestimated and no more records are left out than needed.
                double ratio = (double)length / Math.Max(1, records.Take(kept).Sum(record => Encoding.UTF8.GetByteCount(record.OuterXml)));
                // Each round estimates how many records to drop, saves, and measures the real size
                // again, until the file fits or no records are left.
                while (length > item.LimitMaxSize && kept > 0)
                {
                    double over = length - item.LimitMaxSize;
                    do
                    {
                        // Example: with a limit of 9,000 and a length of 10,000, over is 1,000;
                        // records of 400 bytes count as 500 each, so two are removed before over
                        // reaches 0.
                        over -= ratio * Encoding.UTF8.GetByteCount(removeRecord(records[--kept]).OuterXml);
                    }
                    while (over > 0 && kept > 0);
                    doc.Save(file);
                    length = new FileInfo(file).Length;
                }
            }
            // RemovedCount covers records dropped by both limits.
            domainResult.RemovedCount = records.Count - kept;
            domainResult.ExportedCount = kept;
        }

        private static XmlNode removeRecord(XmlNode record)
        {
            return record.ParentNode.RemoveChild(record);
        }

        public partial class DomainFeedExportResult
        {
            /// <summary>
            /// Stays UNDEFINED until the export sets a result.
            /// </summary>
            public EnumFinishState Result = EnumFinishState.UNDEFINED;
            public string Message = string.Empty;
            public List<FeedExportPhaseEnum> Phases = new List<FeedExportPhaseEnum>();
            public int RemovedCount;

            /// <summary>
            /// Load results from xml node written by ToXml
            /// </summary>
            internal void FromXml(XmlNode node)
            {
                DomainName = node.GetNodeValue("@Domain");
                Lang = node.GetNodeValue("@Lang");
                Currency = node.GetNodeValue("@Currency");
                Result = (EnumFinishState)Enum.Parse(typeof(EnumFinishState), node.GetNodeValue("Result"));
                Message = node.GetNodeValue("Message");
                IsDiff = StaticFunctions.ConvertToBool(node.GetNodeValue("IsDiff"), false);
                NoDiffReason = node.GetNodeValue("NoDiffReason");
                IsSkippedBigChange = StaticFunctions.ConvertToBool(node.GetNodeValue("IsSkippedBigChange"), false);
                IsReused = StaticFunctions.ConvertToBool(node.GetNodeValue("IsReused"), false);
                // Phase names are separated by commas, with empty entries skipped, so an empty
                // Phases value gives no phases; Enum.Parse throws on a name the enum does not
                // have.
                foreach (string phase in node.GetNodeValue("Phases").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    Phases.Add((FeedExportPhaseEnum)Enum.Parse(typeof(FeedExportPhaseEnum), phase));
                FullCount = StaticFunctions.ConvertTo<int>(node.GetNodeValue("FullCount"));
                ExportedCount = StaticFunctions.ConvertTo<int>(node.GetNodeValue("ExportedCount"));
                RemovedCount = StaticFunctions.ConvertTo<int>(node.GetNodeValue("RemovedCount"));
                FullDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("FullDuration"));
                ExportDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("ExportDuration"));
                UpdateDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("UpdateDuration"));
                FilterDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("FilterDuration"));
                TransformDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("TransformDuration"));
                DomainReplaceDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("DomainReplaceDuration"));
                SplittingDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("SplittingDuration"));
                PostProcessingDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("PostProcessingDuration"));
            }

            /// <summary>
            /// One line for the domain: its result, counts and duration.
            /// </summary>
            internal List<string> ToBriefMessage()
            {
                // Example: Domain "main" en EUR: SUCCESS, 95 of 120 items exported, followed by ",
                // 25 left out by limits" when RemovedCount is above zero, then the duration and
                // any message.
                string msg = "Domain \"" + DomainName + "\" " + Lang + " " + Currency + ": " + Result.ToString() + ", " + ExportedCount.ToString() + " of " + FullCount.ToString() + " items exported";
                if (RemovedCount > 0) msg += ", " + RemovedCount.ToString() + " left out by limits";
                msg += " (" + StaticFunctions.FormatDuration(FullDuration) + ")";
                if (!string.IsNullOrEmpty(Message)) msg += ": " + Message;
                return new List<string>() { msg };
            }
        }
    }
}
