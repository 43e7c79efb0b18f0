/*
 * Runs feed exports for each configured search engine item and records progress in status files,
 * so that an interrupted run can be resumed later. Configuration comes from a user file and, when
 * Inherit is set, also from a built-in file. LoadConfig additionally marks user items that match
 * built-in defaults. Both ExportXml and ExportXmlAsync follow the same path: check for a catalogue
 * change, take a run lock chosen by the filter, reload config, decide whether a full export is
 * needed, export each matching item, store the last-export markers, and rotate the status files in
 * a finally block. SaveUserConfig writes only non-default items and keeps a timestamped backup of
 * the old file. The remaining helpers read modification times from the database and from settings;
 * these times feed the full-export decision.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using System.Data;
using System.IO;
using System.Windows.Forms;

using Quaretix.InShop.BasicInterfaces;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.FileLog;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Misc.Profiling;
using Quaretix.InShop.DBEngine;
using System.Diagnostics.Tracing;
using System.Threading.Tasks;
using System.Linq;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    /// <summary>
    /// Contains data, loaded from config xml file and some global utility functions.
    /// </summary>
    public partial class SearchEngineSettings
    {
        /// <summary>
        /// Checks something with the same name is in the listof items.
        /// </summary>
        /// <param name="item"></param>
        bool ItemExists(SettingItem item)
        {
            // Only names are compared, case-insensitively, and the loop stops at the first match.
            // An empty Items list gives false.
            foreach (SettingItem itm in Items)
                if (0 == string.Compare(itm.Name, item.Name, true)) return true;
            return false;
        }

        public EnumFinishState ExportXml(BusinessCore core)
        {
            // Non-forced run; a catalogue change is required before anything is exported.
            return ExportXml(core, false);
        }

        public EnumFinishState ExportXml(BusinessCore core, bool Force)
        {
            // Passes a null filter, which later becomes empty and selects every item. It also
            // passes no translator, no log, no small-change restriction and no abort registration.
            return ExportXml(core, null, Force, null, null, false, null);
        }

        void EnsureReadConfig(BusinessCore core, ILogger fileLog)
        {
            // Once loaded, later calls do nothing, so the files are read at most once per
            // successful load.
            if (_configLoaded) return;
            // Defaults are read from the built-in file into _DefaultItems first. The result of
            // this read is ignored, so a failure here does not stop the user file from loading.
            ReadConfig(_DefaultItems, core, BuiltConfigFile, false, fileLog);
            // Unlike LoadConfig, a failed read throws instead of returning false, and the message
            // carries the file name.
            if (!ReadConfig(core, UserConfigFile, true, fileLog)) throw new ESearchEngineConfigError(UserConfigFile);
            if (Inherit)
                if (!ReadConfig(core, BuiltConfigFile, false, fileLog)) throw new ESearchEngineConfigError(BuiltConfigFile);
            // The flag is set only after every read has succeeded. After an exception it stays
            // false, so the next call reads everything again.
            _configLoaded = true;
        }
        /// <summary>
        /// Main method of module. Performs exports for search engines.
        /// </summary>
        /// <param name="core"></param>
        /// <param name="friendlyFilterTranslator">if null, then qpFriendlyFilter are ignored in external searches</param>
        public EnumFinishState ExportXml(BusinessCore core, IFriendlyFilterTranslator friendlyFilterTranslator, bool Force,
                                 string Filter, FileLog fileLog, bool onlySmallChange, IAbortableAction actionRegistration)
        {
            // Stays UNDEFINED if an exception escapes the item loop, and that value is what the
            // inner finally saves into the status file.
            EnumFinishState result = EnumFinishState.UNDEFINED;

            DateTime lastChangeDate = DateTime.Now;
            // With Force, IsChangeXmlData is never called and lastChangeDate stays at the current
            // time. This does not matter because Force also rules out resuming.
            if (Force || IsChangeXmlData(core, out lastChangeDate))
            {
                // An empty filter and any filter other than "feedproduct" share the main lock.
                // "feedproduct" has its own lock, so the two kinds of run do not block each other.
                RunLock locker = getRunLock(Filter);

                // The lock attempt does not wait. When another run holds the lock, this call
                // returns CANCELLED before any status file is touched.
                if (!locker.TryLock())
                {
                    if (fileLog != null) fileLog.Write("..Cannot start XML feed generation, another one is already running.");
                    return EnumFinishState.CANCELLED;
                }

                try
                {
                    // Clears the static cancel flag so that a cancel left over from an earlier run
                    // does not stop this one at its first item.
                    BusinessCore.ResetXmlExportCancelling();

                    // Config is read again on every run. An early return here happens before the
                    // status objects exist, so only the outer finally (the unlock) runs.
                    if (!ReadConfig(core, UserConfigFile, true, fileLog)) return EnumFinishState.ABORT;
                    if (Inherit) if (!ReadConfig(core, BuiltConfigFile, false, fileLog)) return EnumFinishState.ABORT;

                    // A config saved after the last catalogue change counts as the change time, so
                    // a status started before that config edit cannot be resumed.
                    if (_mainConfigTime > lastChangeDate) lastChangeDate = _mainConfigTime;
                    // Disabled items are taken out of _Items before the loop, so they never reach
                    // ExportXmlForEngine.
                    _Items.RemoveAll(item => item.Disabled);

                    // Switches the session to the anonymous account when it is not already
                    // anonymous. This method does not switch it back afterwards.
                    if (!core.UserSession.UserAccount.IsAnonymous)
                    {
                        core.UserSession.UserAccount = core.GetAnonymousAccount();
                    }

                    // Makes a null filter the same as an empty one for the file names and the
                    // IsNullOrEmpty checks. For example, "feedproduct" gives
                    // "_currentStatusfeedproduct.xml" and an empty filter gives
                    // "_currentStatus.xml".
                    if (Filter == null) Filter = String.Empty;

                    // firstStartTime can be replaced by the earlier run's start when resuming.
                    // startTime always stays this run's start and drives the profiler cut-off.
                    DateTime firstStartTime = DateTime.Now;
                    DateTime startTime = DateTime.Now;

                    string currentStatusFile = Path.Combine(OutputDir, "_currentStatus" + Filter + ".xml");

                    string lastStatusFile = Path.Combine(OutputDir, "_lastStatus" + Filter + ".xml");
                    bool canContinue = false;
                    // If a current-status file still exists, the previous run never reached its
                    // finally block. That file becomes the source to resume from; the last-status
                    // file stays the one that gets rotated.
                    string resumeStatusFile = File.Exists(currentStatusFile) ? currentStatusFile : lastStatusFile;

                    // lastStatus is only read from, for resuming. allStatus targets the
                    // current-status file and is the object that gets saved.
                    var lastStatus = new SearchEnginesExportStatus(resumeStatusFile, true);
                    var allStatus = new SearchEnginesExportStatus(currentStatusFile, false);
                    // Example: the catalogue changed at 10:00 and an unfinished run started at
                    // 11:00, so that run is continued. Had it started at 9:00, the catalogue
                    // changed after it began and the export starts fresh.
                    if (!Force && lastStatus.IsLoaded && !lastStatus.IsFinished && lastStatus.DateStarted > lastChangeDate)
                    {
                        canContinue = true;
                        // Taking over the earlier start means the change marker written later
                        // covers both the interrupted part and the resumed part of the run.
                        firstStartTime = lastStatus.DateStarted;
                        allStatus.Mode = EnumFeedExportMode.CONTINUE;
                        if (fileLog != null)
                        {
                            fileLog.Write(String.Format("..CONTINUING prev XML FEED export from {0}, last catalog change {1}", lastStatus.DateStarted, lastChangeDate));
                        }
                    }

                    bool needFullExport = checkFullExportNeeded(core, Force, lastChangeDate, onlySmallChange, out string fullExportReason);

                    if (onlySmallChange)
                    {
                        // When no duration is stored, the default is 12 hours. A stored full
                        // export shorter than 5 minutes (for example 3) lifts the small-change
                        // restriction, because a full export is cheap.
                        var lastFullDuration = core.readSVRGarbageTime("FULLSEARCHENGINES.Duration", new TimeSpan(12, 0, 0));
                        if (lastFullDuration.TotalMinutes < 5) onlySmallChange = false;
                    }

                    // Dropped when not resuming, so no item receives per-item state from an older
                    // run.
                    if (!canContinue) lastStatus = null;
                    try
                    {
                        foreach (SettingItem item in Items)
                        {
                            // Contains is a substring test on the filter string, so an item
                            // matches whenever its Type appears anywhere in Filter. An empty Type
                            // always matches.
                            if (String.IsNullOrEmpty(Filter) || Filter.Contains(item.Type))
                            {
                                // Registers the item in allStatus before its export starts, so the
                                // saved status also shows items that were in progress.
                                SearchEngineExportStatus itemStatus = allStatus.StartNew(item.Name);

                                SearchEngineExportStatus lastItemStatus = null;
                                if (lastStatus != null) lastItemStatus = lastStatus.FindItemStatus(item.Name);

                                // Each engine gets the current time at its own start, not
                                // firstStartTime.
                                EnumFinishState itemResult = ExportXmlForEngine(core, friendlyFilterTranslator, item, DateTime.Now, fileLog, itemStatus, lastItemStatus,
                                                                                needFullExport, onlySmallChange, actionRegistration);

                                // A differential item export only counts when the run is not a
                                // full export. Once set, allStatus.DifExport blocks the
                                // full-export marker below.
                                if (itemStatus.DifExport && !needFullExport) allStatus.DifExport = true;

                                // Any result other than SUCCESS or SKIPPED stops the whole run and
                                // leaves the remaining items unexported. The finally block then
                                // saves ABORT without marking the run finished, so a later run can
                                // resume from it.
                                if (itemResult != EnumFinishState.SUCCESS && itemResult != EnumFinishState.SKIPPED)
                                {
                                    result = EnumFinishState.ABORT;
                                    itemStatus.Result = result;
                                    return result;
                                }

                                // Marked finished only after a successful or skipped export, so
                                // the saved status tells completed items apart from the one that
                                // was interrupted.
                                itemStatus.SetFinished();

                                // Cancellation is checked only between items, through either the
                                // static flag or the action registration. SetXmlExportCancelled
                                // records that the cancel took effect.
                                if (BusinessCore.IsXmlExportCancelling() || (actionRegistration != null && actionRegistration.IsAbortRequested()))
                                {
                                    BusinessCore.SetXmlExportCancelled();
                                    result = EnumFinishState.ABORT;
                                    return result;
                                }
                            }

                            // Runs for every item, including items the filter skipped. When the
                            // profiler is active, the loop stops after 10 minutes but still
                            // reaches the success path and writes the markers.
                            TimeSpan duration = DateTime.Now - startTime;
                            if (Profiler.IsActive && (duration.TotalMinutes > 10))
                            {
                                break;
                            }
                        }

                        // Markers are written only for unfiltered runs, because a filtered run
                        // covers only some of the items.
                        if (String.IsNullOrEmpty(Filter))
                        {
                            WriteChangeXmlData(core, firstStartTime);
                            if (!allStatus.DifExport) WriteFullXmlExportToSVR(core, firstStartTime);
                        }
                        result = EnumFinishState.SUCCESS;
                    }
                    finally
                    {
                        allStatus.Result = result;
                        // Only a successful run is marked finished. Aborted runs, and runs ended
                        // by an exception, stay unfinished in the file.
                        if (result == EnumFinishState.SUCCESS) allStatus.SetFinished();
                        allStatus.Save();

                        // Keeps one previous last-status file as a "~" copy and replaces any older
                        // copy. After that, the freshly saved current file becomes the last-status
                        // file.
                        if (File.Exists(lastStatusFile))
                        {
                            string lastBackup = lastStatusFile + "~";
                            if (File.Exists(lastBackup)) File.Delete(lastBackup);
                            File.Move(lastStatusFile, lastBackup);
                        }

                        // Relies on the Save above having created the current-status file. Once
                        // moved, no current file is left, so the next run resumes from the
                        // last-status file.
                        File.Move(currentStatusFile, lastStatusFile);
                    }
                }
                finally
                {
                    // Runs on every path after the lock was taken, including the early returns and
                    // exceptions.
                    locker.Unlock();
                }
            }
            else
            {
                if (fileLog != null) fileLog.Write("..exiting XML feed generation, no change in catalogue");
                // No change and no Force: the status files and stored markers stay as they are.
                result = EnumFinishState.SKIPPED;
            }
            return result;
        }

        private static RunLock getRunLock(string filter)
        {
            // The comparison lowercases the filter, so "FeedProduct" also selects the availability
            // lock.
            if (string.IsNullOrEmpty(filter)) return _mainLock;
            else if (filter.ToLower() == "feedproduct") return _availabilityLock;
            else return _mainLock;
        }

        public static RunLock MainLock
        {
            // Gives outside code access to the lock shared by unfiltered runs.
            get { return _mainLock; }
        }

        /// <summary>
        /// Loads config files.
        /// </summary>
        /// <param name="core"></param>
        /// <returns></returns>
        public bool LoadConfig(BusinessCore core, ILogger fileLog)
        {
            // Defaults are loaded first so that the comparison loop below can find them. A failed
            // defaults read is ignored here as well.
            ReadConfig(_DefaultItems, core, BuiltConfigFile, false, fileLog);

            // Returns false before _configLoaded is set, so a later EnsureReadConfig reads
            // everything again.
            if (!ReadConfig(core, UserConfigFile, true, fileLog)) return false;

            // Runs before the inherited built-in file is read below, so it only looks at what
            // _Items holds at this point.
            foreach (SettingItem item in _Items)
            {
                // Name match uses current-culture, case-insensitive comparison, and Find returns
                // the first matching default.
                SettingItem defaultItem = _DefaultItems.Find((defItem) => String.Equals(item.Name, defItem.Name, StringComparison.CurrentCultureIgnoreCase));
                if (defaultItem != null)
                {
                    item.BuiltIn = true;
                    // HasCustomChanges is only ever set to true here and is never cleared by this
                    // method.
                    if (!defaultItem.IsEqual(item)) item.HasCustomChanges = true;
                }
            }

            if (Inherit)
            {
                if (!ReadConfig(core, BuiltConfigFile, false, fileLog)) return false;
            }
            _configLoaded = true;
            return true;
        }

        /// <summary>
        /// Saves user configuration file according the _Items list.
        /// Items are not saved in the case then the item has not been modified from default values.
        /// </summary>
        public void SaveUserConfig(BusinessCore core)
        {
            // Debug.Assert is active only in debug builds. A release build saves whatever Items
            // holds even when config was never loaded.
            Debug.Assert(_configLoaded, "Config was not loaded!");
            XmlDocument xml = new XmlDocument();

            XmlNode root = xml.CreateElement("items");
            xml.AppendChild(root);
            // The root always declares inherit="true", whatever the current Inherit value.
            StaticFunctions.SetAttributeValue(root, "inherit", "true");

            foreach (SettingItem item in Items)
            {
                SettingItem defaultItem = DefaultItems.Find((defItem) => String.Equals(defItem.Name, item.Name, StringComparison.CurrentCultureIgnoreCase));
                // An item is written when no default has its name or when it differs from that
                // default. For example, a built-in item the user renamed finds no default and is
                // saved in full.
                if (defaultItem == null || !defaultItem.IsEqual(item))
                {
                    XmlNode node = xml.CreateElement("item");
                    item.SaveToXml(node);

                    root.AppendChild(node);
                }
            }

            if (File.Exists(UserConfigFile))
            {
                // The existing file gets a timestamp suffix instead of being overwritten.
                RenameFileToBackup(UserConfigFile);
            }

            xml.Save(UserConfigFile);
        }

        internal static void RenameFileToBackup(string target)
        {
            // A 24-hour clock, so the suffix tells the time of the save.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Two saves within the same second produce the same suffix; the overload below handles
            // that collision.
            RenameFileToBackup(target, timestamp);
        }

        internal static void RenameFileToBackup(string target, string suffix)
        {
            // A missing target means nothing is renamed.
            if (File.Exists(target))
            {
                // Example: for config.xml and suffix S, the file becomes config.xml.S. An existing
                // config.xml.S is first moved to config.xml.S~, which replaces any earlier
                // config.xml.S~, so one older copy per suffix survives.
                string newname = target + "." + suffix;
                string newbackup = target + "." + suffix + "~";

                if (File.Exists(newname))
                {
                    if (File.Exists(newbackup)) File.Delete(newbackup);
                    File.Move(newname, newbackup);
                }

                File.Move(target, newname);
            }
        }

        /// <summary>
        /// Async variant. It returns a FeedsExportResult that collects every per-feed result, the
        /// export and full-export reasons, and the domains of unskipped feeds.
        /// </summary>
        public async Task<FeedsExportResult> ExportXmlAsync(BusinessCore core, IFriendlyFilterTranslator friendlyFilterTranslator, bool Force,
                         string Filter, ILogger fileLog, bool onlySmallChange, IAbortableAction actionRegistration)
        {
            var allExportsResult = new FeedsExportResult();

            EnumFinishState result = EnumFinishState.UNDEFINED;

            // lastChangeDate is the last catalogue change, taken from the change check; a newer
            // config time raises it. An interrupted run that started after it can be resumed.
            DateTime lastChangeDate = DateTime.Now;
            string changeReason = string.Empty;
            // Unlike the sync version, the change check runs even with Force. Its message becomes
            // the logged reason and its date becomes lastChangeDate.
            ResultWithDate lastChange = await IsChangeXmlDataAsync(core, onlySmallChange);
            changeReason = lastChange.Message;
            lastChangeDate = lastChange.Date;
            bool canExport = Force || lastChange.Result;
            // Stays null until it is computed after the resume check, inside the lock.
            ResultWithReason needFullExport = null;
            if (canExport)
            {
                RunLock locker = getRunLock(Filter);

                if (!locker.TryLock())
                {
                    if (fileLog != null) fileLog.Write("..Cannot start XML feed generation, another one is already running.");
                    result = EnumFinishState.CANCELLED;
                    allExportsResult.Result = result;
                    return allExportsResult;
                }

                try
                {
                    // With Force the recorded reason is "enforced". The log line below still shows
                    // the change-check message.
                    if (Force) allExportsResult.ExportReason = "enforced";
                    else allExportsResult.ExportReason = changeReason;

                    if (fileLog != null)
                    {
                        fileLog.Write("..Starting XML feed generation, because " + changeReason);
                    }

                    BusinessCore.ResetXmlExportCancelling();

                    // Aborts carry a message in the result instead of only a state, so callers can
                    // tell which config file failed.
                    if (!ReadConfig(core, UserConfigFile, true, fileLog)) {
                        allExportsResult.Result = EnumFinishState.ABORT;
                        allExportsResult.Message = "Cannot load user config file";
                        return allExportsResult;
                    }
                    if (Inherit)
                        if (!ReadConfig(core, BuiltConfigFile, false, fileLog))
                        {
                            allExportsResult.Result = EnumFinishState.ABORT;
                            allExportsResult.Message = "Cannot load built-in config file";
                            return allExportsResult;
                        }

                    // Same rule as in the sync path: a newer config time raises lastChangeDate and
                    // so blocks resuming older runs.
                    if (_mainConfigTime > lastChangeDate) lastChangeDate = _mainConfigTime;

                    if (!core.UserSession.UserAccount.IsAnonymous)
                    {
                        core.UserSession.UserAccount = core.GetAnonymousAccount();
                    }

                    if (Filter == null) Filter = String.Empty;

                    DateTime firstStartTime = DateTime.Now;
                    DateTime startTime = DateTime.Now;

                    string currentStatusFile = Path.Combine(OutputDir, "_currentStatus" + Filter + ".xml");

                    string lastStatusFile = Path.Combine(OutputDir, "_lastStatus" + Filter + ".xml");
                    bool canContinue = false;
                    // A leftover current-status file means the previous run never reached its
                    // finally block, so it is resumed from instead of the last-status file.
                    string resumeStatusFile = File.Exists(currentStatusFile) ? currentStatusFile : lastStatusFile;

                    var lastStatus = new SearchEnginesExportStatus(resumeStatusFile, true);
                    var allStatus = new SearchEnginesExportStatus(currentStatusFile, false);
                    if (!Force && lastStatus.IsLoaded && !lastStatus.IsFinished && lastStatus.DateStarted > lastChangeDate)
                    {
                        canContinue = true;
                        firstStartTime = lastStatus.DateStarted;
                        allStatus.Mode = EnumFeedExportMode.CONTINUE;
                        if (fileLog != null)
                        {
                            fileLog.Write(String.Format("..CONTINUING prev XML FEED export from {0}, last catalog change {1}", lastStatus.DateStarted, lastChangeDate));
                        }
                    }

                    bool isSkippedBigChange = false;

                    // checkElapsedTime is true here, so the 48-hour and night-time rules can
                    // apply.
                    if (needFullExport == null) needFullExport = await checkFullExportNeededAsync(core, Force, lastChangeDate, onlySmallChange, true);

                    // Logs the reason only when a full export is needed.
                    if (needFullExport.Result && fileLog != null) fileLog.Write("..Full export needed, reason: " + needFullExport.Reason);

                    if (onlySmallChange)
                    {
                        var lastFullDuration = await core.readSVRGarbageTimeAsync("FULLSEARCHENGINES.Duration", new TimeSpan(12, 0, 0));
                        // Same override as in the sync path: a full export known to take under 5
                        // minutes lifts the small-change restriction.
                        if (lastFullDuration.TotalMinutes < 5) onlySmallChange = false;
                    }

                    // The start time, mode, full-export flag and reason are stored before any item
                    // runs, so they are recorded even if the run later aborts.
                    await core.writeSVRGarbageAsync("SEARCHENGINES.LastStart", startTime);
                    await core.writeSVRGarbageAsync("SEARCHENGINES.LastMode", allStatus.Mode.ToString());
                    await core.writeSVRGarbageAsync("SEARCHENGINES.NeedFull", needFullExport.Result);
                    await core.writeSVRGarbageAsync("SEARCHENGINES.NeedFullReason", needFullExport.Reason);
                    allExportsResult.FullExportReason = needFullExport.Reason;
                    allExportsResult.IsFull = needFullExport.Result;
                    // Stale per-item state is not handed to items unless the run is a resume.
                    if (!canContinue) lastStatus = null;
                    try
                    {
                        foreach (SettingItem item in Items)
                        {
                            if (String.IsNullOrEmpty(Filter) || Filter.Contains(item.Type))
                            {
                                SearchEngineExportStatus itemStatus = await allStatus.StartNewAsync(item.Name);
                                SearchEngineExportStatus lastItemStatus = null;
                                if (lastStatus != null) lastItemStatus = lastStatus.FindItemStatus(item.Name);
                                FeedExportResult feedResult = await ExportXmlForEngineAsync(core, friendlyFilterTranslator, item, DateTime.Now, fileLog, itemStatus, lastItemStatus,
                                                                                needFullExport.Result, onlySmallChange, actionRegistration);
                                // Every engine result is added before the failure check, so an
                                // aborted run still reports the feed that failed.
                                allExportsResult.Add(feedResult);
                                var itemResult = feedResult.Result;
                                if (itemStatus.DifExport && !needFullExport.Result) allStatus.DifExport = true;
                                // Counts only while the small-change restriction is still active.
                                // A skipped big change stops the markers from being written, so
                                // the next run still sees the change.
                                if (onlySmallChange && itemStatus.SkippedBigChange) isSkippedBigChange = true;

                                if (itemResult != EnumFinishState.SUCCESS && itemResult != EnumFinishState.SKIPPED)
                                {
                                    result = EnumFinishState.ABORT;
                                    itemStatus.Result = result;
                                    allExportsResult.Result = result;
                                    // Returning here leaves the rest of the items unexported. The
                                    // inner finally saves ABORT, keeping the run resumable.
                                    return allExportsResult;
                                }

                                await itemStatus.SetFinishedAsync();

                                // As in the sync path, cancellation is noticed only between items.
                                if (BusinessCore.IsXmlExportCancelling() || (actionRegistration != null && actionRegistration.IsAbortRequested()))
                                {
                                    BusinessCore.SetXmlExportCancelled();
                                    result = EnumFinishState.ABORT;
                                    allExportsResult.Result = result;
                                    return allExportsResult;
                                }
                                lastItemStatus = null;
                            }

                            TimeSpan duration = DateTime.Now - startTime;
                            if (Profiler.IsActive && (duration.TotalMinutes > 10))
                            {
                                break;
                            }
                        }

                        // Markers are skipped for filtered runs and for small-change runs that
                        // left a big change undone.
                        if (String.IsNullOrEmpty(Filter) && !isSkippedBigChange)
                        {
                            if (fileLog != null) fileLog.Write("..marking last xml feed generate time: " + firstStartTime);
                            // _isTest suppresses only the change marker. The full-export marker
                            // below is still written when no item exported differentially.
                            if (!_isTest) await WriteChangeXmlDataAsync(core, firstStartTime);
                            if (!allStatus.DifExport) await WriteFullXmlExportToSVRAsync(core, firstStartTime);
                        }
                        else
                        {
                            if (fileLog != null) fileLog.Write("..NOT marking last xml feed generate time");
                        }

                        result = EnumFinishState.SUCCESS;
                    }
                    finally
                    {
                        allStatus.Result = result;
                        if (result == EnumFinishState.SUCCESS) await allStatus.SetFinishedAsync();
                        // Saved on every path, including aborts and exceptions, before the files
                        // are rotated.
                        await allStatus.SaveAsync();

                        if (File.Exists(lastStatusFile))
                        {
                            string lastBackup = lastStatusFile + "~";
                            if (File.Exists(lastBackup)) File.Delete(lastBackup);
                            File.Move(lastStatusFile, lastBackup);
                        }

                        File.Move(currentStatusFile, lastStatusFile);
                    }
                }
                finally
                {
                    locker.Unlock();
                    // Computed in finally, so aborted and exception-ended runs also fill Domains.
                    allExportsResult.Domains = allExportsResult.getUnskippedDomains();
                }
            }
            else
            {
                if (fileLog != null) fileLog.Write("..exiting XML feed generation, no change in catalogue");
                allExportsResult.Message = "No change in catalogue";
                // This SKIPPED is copied into the result object below together with the message.
                result = EnumFinishState.SKIPPED;
            }
            allExportsResult.Result = result;
            return allExportsResult;
        }

        /// <summary>
        /// Decides whether a full export is needed by comparing change times with the last full
        /// export. That time is read from the stored value, falling back to lastChangeDate. Checks
        /// after the elapsed-time block run only while no earlier check has fired.
        /// </summary>
        private async Task<ResultWithReason> checkFullExportNeededAsync(BusinessCore core, bool Force, DateTime lastChangeDate, bool smallChangeOnly, bool checkElapsedTime)
        {
            bool needFullExport = Force;
            string fullExportReason = string.Empty;
            if (!needFullExport)
            {
                var lastFullExport = await core.readSVRGarbageDateAsync("FULLSEARCHENGINES", lastChangeDate);
                // A config saved after the last full export always forces one.
                // _configPartLastChanged names the part that changed.
                if (_mainConfigTime > lastFullExport)
                {
                    needFullExport = true;
                    fullExportReason = "config changed: " + _configPartLastChanged;
                }
                else
                {
                    // The elapsed time is measured from the last full export, not from the last
                    // change.
                    TimeSpan elapsed = DateTime.Now - lastFullExport;
                    // Elapsed-time rules are skipped for small-change runs and when
                    // checkElapsedTime is false.
                    if (!smallChangeOnly && checkElapsedTime)
                    {
                        // Example: a last full export 50 hours ago sets the flag here. At 04:00
                        // the night rule below fires as well and replaces the reason text.
                        if (elapsed.TotalHours > 48)
                        {
                            needFullExport = true;
                            fullExportReason = "more than 48 hours since last full export: " + lastFullExport;
                        }

                        var hour = DateTime.Now.Hour;
                        // Hours 3, 4 and 5 qualify. Example: 20 hours elapsed at 03:10 gives a
                        // full export, while the same gap at 02:59 does not, because the hour is
                        // 2.
                        if (elapsed.TotalHours > 12 && hour > 2 && hour < 6)
                        {
                            needFullExport = true;
                            fullExportReason = "more than 12 hours and is night time, last full export: " + lastFullExport;
                        }
                    }
                    if (!needFullExport)
                    {
                        // Looks only at categories and products and takes the single most recent
                        // change row.
                        var lastObjectsModification = await getLastISObjectModificationAsync(core, new ISObjectTypeEnum[] { ISObjectTypeEnum.CATEGORY, ISObjectTypeEnum.PRODUCT });
                        if (lastObjectsModification.LastModified > lastFullExport)
                        {
                            needFullExport = true;
                            fullExportReason = "some of " + lastObjectsModification.ISObjectType.ToString() + " modified at " + lastObjectsModification.LastModified + " since last full export: " + lastFullExport;
                        }
                        else
                        {
                            // An else-if chain: only the first newer setting found is reported,
                            // and the later ones are not checked.
                            DateTime seoLastModification = getSeoLastModification(core);
                            if (seoLastModification > lastFullExport)
                            {
                                needFullExport = true;
                                fullExportReason = "SEO settings modified at " + seoLastModification + " since last full export: " + lastFullExport;
                            }
                            else if (core.XmlFeedSettings.LastModification > lastFullExport)
                            {
                                needFullExport = true;
                                fullExportReason = "settings for xml feeds modified at " + core.XmlFeedSettings.LastModification + " since last full export: " + lastFullExport;
                            }
                            else if (core.PriceModule.PriceSettingLastModification > lastFullExport)
                            {
                                needFullExport = true;
                                fullExportReason = "price module settings modified at " + core.PriceModule.PriceSettingLastModification + " since last full export: " + lastFullExport;
                            }
                            else if (core.DeliveryTimeSettings.LastModification > lastFullExport)
                            {
                                needFullExport = true;
                                fullExportReason = "delivery time settings modified at " + core.DeliveryTimeSettings.LastModification + " since last full export: " + lastFullExport;
                            }
                            else
                            {
                                bool deliveriesEnabled = core.XmlFeedSettings.DeliveriesEnabled;
                                // Delivery methods matter only when deliveries are enabled in the
                                // feed settings.
                                if (deliveriesEnabled)
                                {
                                    DateTime deliveryModification = getLastDeliveryChange(core);

                                    if (deliveryModification > lastFullExport)
                                    {
                                        needFullExport = true;
                                        fullExportReason = "some delivery method modified since last full export: " + lastFullExport;
                                    }
                                }

                                if (!needFullExport)
                                {
                                    // Each of the following checks runs only while no earlier one
                                    // has asked for a full export.
                                    DateTime lastLangChange = getLastLanguageChange(core);

                                    if (lastLangChange > lastFullExport)
                                    {
                                        needFullExport = true;
                                        fullExportReason = "some language modified since last full export: " + lastFullExport;
                                    }
                                }

                                if (!needFullExport)
                                {
                                    DateTime lastCountryChange = getLastCountryChange(core);

                                    if (lastCountryChange > lastFullExport)
                                    {
                                        needFullExport = true;
                                        fullExportReason = "some country modified since last full export: " + lastFullExport;
                                    }
                                }

                                if (!needFullExport)
                                {
                                    ISObjectBase profile = core.ActiveProfile;
                                    // A null active profile is skipped rather than treated as
                                    // changed.
                                    if (profile != null && profile.LastModification > lastFullExport)
                                    {
                                        needFullExport = true;
                                        fullExportReason = "profile modified since last full export: " + lastFullExport;
                                    }
                                }
                                if (!needFullExport)
                                {
                                    // Looks for discount changes since the last full export. The
                                    // reason text records the change date that was returned.
                                    ResultWithDate otherDiscountChange = await getIsAnyDiscountChangedAsync(core, lastFullExport, false);
                                    if (otherDiscountChange.Result)
                                    {
                                        needFullExport = true;
                                        fullExportReason = "some discount (unassigned to product) changed: " + otherDiscountChange.Date;
                                    }
                                }
                                if (!needFullExport)
                                {
                                    ResultWithDate discountValidityChange = await getIsActionDiscountValidityChangedAsync(core, lastFullExport, false);
                                    if (discountValidityChange.Result)
                                    {
                                        needFullExport = true;
                                        fullExportReason = "some action discount validity changed: " + discountValidityChange.Date;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else fullExportReason = "forced";
            // Result and Reason are always set; Reason is empty when no full export is needed.
            var result = new ResultWithReason();
            result.Result = needFullExport;
            result.Reason = fullExportReason;
            return result;
        }

        private DateTime getLastCategoryModification(BusinessCore core)
        {
            // DateTime.MinValue is returned when the query gives null or DBNull, for example on an
            // empty table.
            DateTime result = DateTime.MinValue;

            //note: data from deleted categories are accessible also
            string cmd = "Select max( datChangedOn) from ISObject where intIDISObjectType=12";


            // A value that cannot be converted falls back to the default passed in, here MinValue.
            object value = core.DBEngineMod.ExecuteScalar(CommandType.Text, cmd);

            if (value != null && value != DBNull.Value)
            {
                result = StaticFunctions.ConvertToDateTime(value, result);
            }

            return result;
        }

        private async Task<LastModifiedISObjectType> getLastISObjectModificationAsync(BusinessCore core, IEnumerable<ISObjectTypeEnum> isObjectTypes)
        {
            // When the query returns no row, or a column is NULL, the fields keep whatever a new
            // LastModifiedISObjectType holds.
            LastModifiedISObjectType result = new LastModifiedISObjectType();

            //note: data from deleted products are accessible also
            string typeIDs = String.Empty;
            // Builds a comma list of the enum values, for example CATEGORY and PRODUCT give "x, y"
            // for the IN clause.
            foreach (var isoType in isObjectTypes)
            {
                if (!string.IsNullOrEmpty(typeIDs)) typeIDs += ", ";
                typeIDs += ((int)isoType).ToString();
            }

            // TOP 1 with descending order returns the newest row, which gives both the time and
            // the type that caused the change.
            string cmd = "Select TOP 1 datChangedOn, intIDISObjectType from ISObject where intIDISObjectType in (" + typeIDs + ") order by  datChangedOn DESC";

            // The reader is disposed by the using block, even when reading throws.
            using (var reader = await core.DBEngineMod.ExecuteReaderAsync(CommandType.Text, cmd))
            {
                if (reader.Read())
                {
                    if (!await reader.IsDBNullAsync(0))
                    {
                        result.LastModified = await reader.GetFieldValueAsync<DateTime>(0);
                    }
                    if (!await reader.IsDBNullAsync(1))
                    {
                        int objectType = await reader.GetFieldValueAsync<int>(1);
                        result.ISObjectType = (ISObjectTypeEnum)objectType;
                    }
                }
            }

            return result;
        }

        private DateTime getLastISObjectModification(BusinessCore core, IEnumerable<ISObjectTypeEnum> isObjectTypes)
        {
            // Same type list as the async variant, but only the maximum time is fetched, not the
            // type.
            DateTime result = DateTime.MinValue;

            //note: data from deleted products are accessible also
            string typeIDs = String.Empty;
            foreach (var isoType in isObjectTypes)
            {
                if (!string.IsNullOrEmpty(typeIDs)) typeIDs += ", ";
                typeIDs += ((int)isoType).ToString();
            }

            string cmd = "Select max( datChangedOn) from ISObject where intIDISObjectType in (" + typeIDs + ")";

            object value = core.DBEngineMod.ExecuteScalar(CommandType.Text, cmd);

            // MinValue stays when no row matches or the maximum is NULL.
            if (value != null && value != DBNull.Value)
            {
                result = StaticFunctions.ConvertToDateTime(value, result);
            }

            return result;
        }

        private static DateTime getSeoLastModification(BusinessCore core)
        {
            // Returns the later of the SEO settings section change and the FRIENDLY_URL tag group
            // change, or MinValue if neither is found.
            DateTime result = DateTime.MinValue;
            var seoGroup = core.GetGlobalSettSection("SEOSETTINGS");
            if (seoGroup != null) result = seoGroup.LastModification;

            //friendly urls:
            var propertyGroup = new ISObjectType(core, "TAGGROUPS");
            // The tag group is looked up by its external ID; a null result leaves the SEO time as
            // it is.
            var taggroup = core.GetISObjectByExternalID(propertyGroup, "FRIENDLY_URL", false);
            if (taggroup != null && taggroup.LastModification > result) result = taggroup.LastModification;

            return result;
        }

        public Exception LastException
        {
            // Read-only access to the stored exception; it is null when none was stored.
            get { return _LastException; }
        }

        public string LastExceptionMessage
        {
            // Gives an empty string when there is no exception, otherwise the message, a CRLF and
            // the stack trace.
            get { return _LastException == null ? String.Empty :
                     _LastException.Message + "\r\n" + _LastException.StackTrace; }
        }
    }
}
