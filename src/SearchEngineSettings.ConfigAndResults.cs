/*
 * Reads search-engine feed configuration XML files into lists of SettingItem objects, and defines
 * the result types that record how a feed export went. ReadConfig turns each child element of a
 * config file into one item. It takes defaults from the shop's feed settings, picks user or common
 * templates, and tracks the newest write time of config and template files in shared fields. The
 * cache and config helpers build a CacheManager from the shop's "Shop.Cache" settings.
 * FeedsExportResult holds FeedExportResult entries, and each entry holds DomainFeedExportResult
 * entries. The three levels write nested XML together and read it back, and they also build short
 * status lines.
 */
namespace Quaretix.InShop.DataExchange.SearchEngines
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security;
    using System.Text;
    using System.Web;
    using Quaretix.InShop.BusinessLayer;
    using Quaretix.InShop.Misc.Logging;
    using System.Xml;
    using System.Xml.XPath;
    using Quaretix.InShop.Misc.Configuration;
    using Quaretix.InShop.Misc.General;
    using Quaretix.InShop.Modules;
    using System.Linq;
    using static Quaretix.InShop.Misc.General.StaticFunctions;
    using System.Windows.Forms;

    /// <summary>
    /// Parser for configuration files
    /// </summary>
    public partial class SearchEngineSettings
    {
        /// <summary>
        /// Static, so one lock object is shared by every SearchEngineSettings instance in the
        /// process.
        /// </summary>
        private static Quaretix.InShop.Misc.Cache.RunLock _mainLock = new Misc.Cache.RunLock();
        private static Quaretix.InShop.Misc.Cache.RunLock _availabilityLock = new Misc.Cache.RunLock();

        /// <summary>
        /// Appends the valid items of one config file to inItems. Returns true if the file is
        /// missing or every child element was processed. Returns false if loading or processing
        /// threw; the exception is written to fileLog when one is given. Items added before the
        /// exception stay in inItems. For a user file (IsUser), each template is looked up in
        /// _userConfigDir first, then in ConfigDir. Items from a non-user file are marked BuiltIn
        /// and use ConfigDir only.
        /// </summary>
        private bool ReadConfig(List<SettingItem> inItems, BusinessCore core, string cfg, bool IsUser, ILogger fileLog)
        {
            bool result = false;
            if (File.Exists(cfg))
            {
                // _mainConfigTime keeps the newest write time seen across config files.
                // _configPartLastChanged names the file that raised it, so callers can tell which
                // part changed last.
                DateTime fileLastChange = File.GetLastWriteTime(cfg);
                if (fileLastChange > _mainConfigTime)
                {
                    _configPartLastChanged = "Config file " + trimPath(cfg);
                    _mainConfigTime = fileLastChange;
                }
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.Load(cfg);
                    XmlNode node;
                    if (IsUser)
                    {
                        // Only user files read the inherit attribute. If the attribute is missing
                        // or empty, Inherit keeps its current value. Any other value sets Inherit
                        // to true, except "0" or "false" in any case, which set it to false.
                        XmlNode nd = doc.SelectSingleNode("/items/@inherit");
                        if (nd != null)
                        {
                            string inherit = nd.Value;
                            if (!string.IsNullOrEmpty(inherit))
                            {
                                Inherit = true;
                                if (inherit == "0") Inherit = false;
                                else if (inherit.ToLower() == "false") Inherit = false;
                                // Turning inheritance off drops every item already in inItems,
                                // including items from files read earlier. Only this file's items
                                // remain.
                                if (!Inherit) inItems.Clear();
                            }
                        }
                    }
                    // The test flag can only be switched on here, by "1" or "true" in any case.
                    // Once any file sets it, later files cannot reset _isTest to false.
                    node = doc.SelectSingleNode("/items/@test");
                    if (node != null)
                    {
                        string testValue = node.InnerText;
                        if (testValue == "1" || testValue.ToLower() == "true") _isTest = true;
                    }

                    // Each child element of the root becomes one candidate item.
                    foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                    {
                        SettingItem item = new SettingItem();
                        // Defaults are loaded before any attribute is read. The later
                        // GetAttributeValue calls pass the item's current value as their fallback,
                        // so an absent attribute keeps the feed-settings default.
                        item.InitializeFromBasicSetting(core.XmlFeedSettings);
                        item.DefExportTemplate = n.GetAttributeValue("ExportTemplate");
                        item.DefTransformTemplate = n.GetAttributeValue("TransformTemplate");

                        //first look into user configuration file . then into exchanger config file.
                        string userExportTemplate = Path.Combine(_userConfigDir, item.DefExportTemplate); //custom folder = User setting is inherited = User configs exitst
                        string commonExportTemplate = Path.Combine(ConfigDir, item.DefExportTemplate); //Commmon directory where are Common base config files
                        string userTransformTemplate = Path.Combine(_userConfigDir, item.DefTransformTemplate);
                        string commonTransformTemplate = Path.Combine(ConfigDir, item.DefTransformTemplate);

                        // Example: if _userConfigDir holds its own copy of the transform template
                        // but not the export template, the item gets the user transform path with
                        // IsCustomTransformTemplate set, and the common export path.
                        if (IsUser)
                        {
                            string template = userExportTemplate;
                            if (!File.Exists(template)) template = commonExportTemplate;
                            else item.IsCustomExportTemplate = true;
                            item.ExportTemplate = template;
                            template = userTransformTemplate;
                            if (!File.Exists(template)) template = commonTransformTemplate;
                            else item.IsCustomTransformTemplate = true;
                            item.TransformTemplate = template;
                        }
                        else
                        {

                            // Built-in items never look in the user directory. Their template
                            // paths are set even when the file does not exist; only the time
                            // checks below test for existence.
                            item.BuiltIn = true;
                            item.ExportTemplate = commonExportTemplate;
                            item.TransformTemplate = commonTransformTemplate;
                        }

                        // _configTime is the newest template write time across all items, while
                        // LastTemplateChange is kept per item. _configPartLastChanged is shared
                        // with the config-file check above, so it names whichever file last raised
                        // either time.
                        if (File.Exists(item.TransformTemplate))
                        {
                            DateTime transformTemplateTime = File.GetLastWriteTime(item.TransformTemplate);
                            if (transformTemplateTime > _configTime)
                            {
                                _configTime = transformTemplateTime;
                                _configPartLastChanged = "xsltemplate file " + trimPath(item.TransformTemplate);
                            }
                            if (transformTemplateTime > item.LastTemplateChange)
                                item.LastTemplateChange = transformTemplateTime;
                        }
                        // Same tracking for the export template. The per-item time goes to
                        // LastExportTemplateChange, but the file-wide time is the same _configTime
                        // used for transform templates.
                        if (File.Exists(item.ExportTemplate))
                        {
                            DateTime exportTemplateTime = File.GetLastWriteTime(item.ExportTemplate);
                            if (exportTemplateTime > item.LastExportTemplateChange)
                                item.LastExportTemplateChange = exportTemplateTime;
                            if (exportTemplateTime > _configTime)
                            {
                                _configTime = exportTemplateTime;
                                _configPartLastChanged = "exportTemplate file " + trimPath(item.ExportTemplate);
                            }
                        }
                        string outputFile = n.GetAttributeValue("OutputFile");
                        item.DefOutputFile = outputFile;
                        // When a subdirectory is in use, a path that already climbs with ".." gets
                        // one more "..\" so it still reaches the same place. Example:
                        // "..\feeds\a.xml" becomes "..\..\feeds\a.xml" before it is combined with
                        // _outputdir.
                        if (_isSubdirUsed && outputFile.StartsWith(".."))
                        {
                            outputFile = @"..\" + outputFile;
                        }
                        // GetFullPath collapses the ".." segments into an absolute path, and
                        // DefOutputFile keeps the attribute exactly as written.
                        item.OutputFile = Path.GetFullPath(Path.Combine(_outputdir, outputFile));
                        item.LangCode = n.GetAttributeValue("LangCode");
                        item.Type = n.GetAttributeValue("ObjectType", item.Type);
                        item.CurrencyCode = n.GetAttributeValue("CurrencyCode", string.Empty);
                        item.VATCountryCode = n.GetAttributeValue("VATCountryCode", string.Empty);
                        item.TargetCountryCode = n.GetAttributeValue("TargetCountryCode", string.Empty);
                        item.XsltParams = n.GetAttributeValue("XsltParams", string.Empty);
                        item.MultiDomain = n.GetAttributeValue("MultiDomain", typeof(bool), false);
                        item.Name = n.GetAttributeValue("Name");
                        item.Description = n.GetAttributeValue("Description");
                        item.Domain = n.GetAttributeValue("Domain", string.Empty);
                        item.LevelTextID = n.GetAttributeValue("LevelTextID", string.Empty);
                        item.DepartmentTextID = n.GetAttributeValue("DepartmentTextID", string.Empty);
                        item.XsltAssembly = n.GetAttributeValue("XsltAssembly", string.Empty);
                        item.XsltType = n.GetAttributeValue("XsltType", string.Empty);
                        item.Disabled = n.GetAttributeValue("Disabled", typeof(bool), item.Disabled);
                        item.SkipOnCurencyMissing = n.GetAttributeValue("SkipOnCurrencyMissing", typeof(bool), item.SkipOnCurencyMissing);
                        item.SkipOnLanguageMissing = n.GetAttributeValue("SkipOnLanguageMissing", typeof(bool), item.SkipOnLanguageMissing);
                        item.SkipOnLevelMissing = n.GetAttributeValue("SkipOnLevelMissing", typeof(bool), item.SkipOnLevelMissing);
                        item.SkipOutputFileIfExists = n.GetAttributeValue("SkipOutputFileIfExists", typeof(bool), item.SkipOutputFileIfExists);
                        // Each nullable Def* value is set only when its attribute is present. A
                        // null Def* therefore means the config left the option at its default, and
                        // the matching Show* property mirrors the value when one was given.
                        if (n.GetAttributeExists("ShowForbidden"))
                        {
                            item.DefShowForbidden = n.GetAttributeValue("ShowForbidden", typeof(bool), item.ShowForbidden);
                            item.ShowForbidden = item.DefShowForbidden.Value;
                        }
                        // ShowXmlForbidden is read only when forbidden items are not already
                        // shown. With ShowForbidden true, that attribute is ignored.
                        if (!item.ShowForbidden)
                        {
                            if (n.GetAttributeExists("ShowXmlForbidden"))
                            {
                                item.DefShowXmlForbidden = n.GetAttributeValue("ShowXmlForbidden", typeof(bool), item.ShowXmlForbidden);
                                item.ShowXmlForbidden = item.DefShowXmlForbidden.Value;
                            }
                        }
                        if (n.GetAttributeExists("ShowHidden"))
                        {
                            item.DefShowHidden = n.GetAttributeValue("ShowHidden", typeof(bool), item.ShowHidden);
                            item.ShowHidden = item.DefShowHidden.Value;
                        }
                        // ShowSaleForbidden wins if both attributes are present. Otherwise
                        // ShowSaleForbiddenDisabled is read and inverted. Example:
                        // ShowSaleForbiddenDisabled="true" gives ShowSaleForbidden false.
                        if (n.GetAttributeExists("ShowSaleForbidden"))
                        {
                            item.DefShowSaleForbidden = n.GetAttributeValue("ShowSaleForbidden", typeof(bool), item.ShowSaleForbidden);
                            item.ShowSaleForbidden = item.DefShowSaleForbidden.Value;
                        }
                        else if (n.GetAttributeExists("ShowSaleForbiddenDisabled"))
                        {
                            item.DefShowSaleForbidden = !n.GetAttributeValue("ShowSaleForbiddenDisabled", typeof(bool), item.ShowSaleForbiddenDisabled);
                            item.ShowSaleForbidden = item.DefShowSaleForbidden.Value;
                        }
                        item.WriteSettings = n.GetAttributeValue("WriteSettings", typeof(bool), item.WriteSettings);
                        if (n.GetAttributeExists("ShowPreparing"))
                        {
                            item.DefShowPreparing = n.GetAttributeValue("ShowPreparing", typeof(bool), item.ShowPreparing);
                            item.ShowPreparing = item.DefShowPreparing.Value;
                        }

                        if (n.GetAttributeExists("ShowWithNullPrice"))
                        {
                            item.DefShowWithNullPrice = n.GetAttributeValue("ShowWithNullPrice", typeof(bool), item.ShowWithNullPrice);
                            item.ShowWithNullPrice = item.DefShowWithNullPrice.Value;
                        }

                        // The attribute is named IncludeMainProducts, but it sets ShowMainProducts
                        // and DefShowMainProducts.
                        if (n.GetAttributeExists("IncludeMainProducts"))
                        {
                            item.DefShowMainProducts = n.GetAttributeValue("IncludeMainProducts", typeof(bool), item.ShowMainProducts);
                            item.ShowMainProducts = item.DefShowMainProducts.Value;
                        }
                        if (n.GetAttributeExists("ShowOnlyInStore"))
                        {
                            item.DefShowOnlyInStore = n.GetAttributeValue("ShowOnlyInStore", typeof(bool), item.ShowOnlyInStore);
                            item.ShowOnlyInStore = item.DefShowOnlyInStore.Value;
                        }
                        // Numeric limits fall back to the item's current values when the attribute
                        // is absent.
                        item.MinAmountInStore = n.GetAttributeValue("MinAmountInStore", typeof(int), item.MinAmountInStore);
                        item.MaxDeliveryTime = n.GetAttributeValue("MaxDeliveryTime", typeof(int), item.MaxDeliveryTime);
                        item.SkipRoot = n.GetAttributeValue("SkipRoot", typeof(bool), item.SkipRoot);
                        item.SkipDepartment = n.GetAttributeValue("SkipDepartment", typeof(bool), item.SkipDepartment);
                        item.SkipCategorization = n.GetAttributeValue("SkipCategorization", typeof(bool), item.SkipCategorization);
                        item.NoWatermarking = n.GetAttributeValue("NoWatermarking", typeof(bool), item.NoWatermarking);
                        item.FeedMode = n.GetAttributeValue("FeedMode", typeof(bool), item.FeedMode);

                        item.SqlViewName = n.GetAttributeValue("SqlViewName", typeof(string), item.SqlViewName);
                        // LimitMaxItemsCount is a long; the attribute is read as an int.
                        item.LimitMaxItemsCount = n.GetAttributeValue("LimitMaxItemsCount", typeof(int), (int)item.LimitMaxItemsCount);
                        // A size such as "1.5 MB" is converted to bytes by strToFileSize. A value
                        // it cannot parse throws, which ends processing of the whole file with a
                        // false result.
                        string limitMaxSize = n.GetAttributeValue("LimitMaxSize");
                        if (!string.IsNullOrEmpty(limitMaxSize))
                            item.LimitMaxSize = strToFileSize(limitMaxSize);
                        item.ResultRecordXPath = n.GetAttributeValue("ResultRecordXPath", "//*");
                        //Check the data and let in only valid items
                        if (item.CheckItem() && !ItemExists(item))
                            inItems.Add(item);
                    }
                    // Reached only after every child element was handled without an exception.
                    result = true;
                }
                catch (Exception ex) { if (fileLog != null) fileLog.Write(ex); }
            }
            else
                result = true;
            // A config file that does not exist is not an error. The method returns true and adds
            // nothing.
            return result;
        }

        /// <summary>
        /// Convert file size value to long size
        /// </summary>
        /// <param name="sValue"></param>
        /// <returns></returns>
        private long strToFileSize(string sValue)
        {
            // The input must be non-empty, and the suffix check ignores case. With GB, MB or KB,
            // the number in front may have a fraction and is multiplied by a power of 1024.
            // Example: "1.5 MB" gives sCopy "1.5" and multi 1048576, so 1572864 bytes; "2GB" gives
            // 2147483648. Without a suffix, spaces are removed and the rest must be a whole
            // number, so "1 000" gives 1000.
            if (string.IsNullOrEmpty(sValue))
                throw new ArgumentNullException();
            long result = 0;
            long multi = 1;  //remains byte
            double dVal = 0;
            string sCopy = sValue;
            if (sValue.ToUpper().EndsWith("GB"))
            {
                sCopy = sValue.Substring(0, sValue.Length - 2).Trim();
                multi = 1024 * 1024 * 1024;
            }
            else if (sValue.ToUpper().EndsWith("MB"))
            {
                sCopy = sValue.Substring(0, sValue.Length - 2).Trim();
                multi = 1024 * 1024;
            }
            else if (sValue.ToUpper().EndsWith("KB"))
            {
                sCopy = sValue.Substring(0, sValue.Length - 2).Trim();
                multi = 1024;
            }
            else
            {
                // Values with no unit go straight to long.Parse and skip the multiplier and
                // rounding below. A decimal such as "1.5" throws a FormatException here.
                result = long.Parse(sCopy.Replace(" ", ""));
                return result;
            }
            // double.Parse follows the current culture, so the decimal separator it accepts
            // depends on that culture.
            dVal = double.Parse(sCopy);
            // The product is rounded to the nearest whole byte before the cast. Example: "0.3 KB"
            // is 307.2, which gives 307.
            result = (long)(Math.Round(dVal * multi, 0));
            return result; // return bytes
        }

        /// <summary>
        /// Create cacheManger with current shop settings
        /// </summary>
        /// <returns></returns>
        private Quaretix.InShop.Misc.Cache.CacheManager createCacheManager()
        {
            // Inside a web request the application's physical path is used; otherwise the
            // process's current directory is used. Both the config file and the cache directory
            // are resolved from this path.
            string appPath;
            if (HttpContext.Current != null)
                appPath = HttpContext.Current.Request.PhysicalApplicationPath;
            else
                appPath = Path.GetFullPath(".");

            // In a web request this may return the manager already held in application state, so
            // repeated calls do not reload the file.
            ConfigManager cfg = getConfigManager(appPath);
            Quaretix.InShop.Misc.Cache.CacheManager cacheManager = new Quaretix.InShop.Misc.Cache.CacheManager
                (cfg.ReadValue("Shop.Cache", "DiskImplementationName"),
                cfg.ReadValue("Shop.Cache", "MemoryImplementationName"),
                Path.Combine(appPath, cfg.ReadValue("Shop.Cache", "CacheDirectory")));

            // Convert.ToInt32 throws a FormatException if one of these "Shop.Cache" values is not
            // a whole number.
            cacheManager.MaxCacheMemoryCapacity = Convert.ToInt32(cfg.ReadValue("Shop.Cache", "MemoryCacheCapacity"));
            cacheManager.MaxCacheDiskCapacity = Convert.ToInt32(cfg.ReadValue("Shop.Cache", "DiskCacheCapacity"));
            // These three options are fixed to false and are not read from the config.
            cacheManager.RemoveUnsavedCollection = false;
            cacheManager.RandomCollectionCaching = false;
            cacheManager.CollectionSaveUsedQuery = false;
            cacheManager.RemoveFactorMemory = Convert.ToInt32(cfg.ReadValue("Shop.Cache", "MemoryCacheRemoveFactor"));
            cacheManager.RemoveFactorDisk = Convert.ToInt32(cfg.ReadValue("Shop.Cache", "DiskCacheRemoveFactor"));
            cacheManager.UsageWeight = Convert.ToInt32(cfg.ReadValue("Shop.Cache", "CacheUsageWeight"));
            cacheManager.PriorityWeight = Convert.ToInt32(cfg.ReadValue("Shop.Cache", "CachePriorityWeight"));
            // Only the exact string "1" turns these on. Values such as "true" or "yes" leave them
            // off.
            cacheManager.UseMemoryTableTypes = cfg.ReadValue("Shop.Cache", "UseMemoryTableTypes") == "1";
            cacheManager.UseDiskTableTypes = cfg.ReadValue("Shop.Cache", "UseDiskTableTypes") == "1";
            return cacheManager;
        }

        /// <summary>
        /// Note: its here only for compatibility with web app, which our modules use ...
        /// Get config manager, either from HttpContext or create from path
        /// </summary>
        /// <param name="physicalAppPath"></param>
        /// <returns></returns>
        private ConfigManager getConfigManager(string physicalAppPath)
        {
            // The manager is loaded from bin\config\config.xml under the application path. In a
            // web request it is cached in application state under "objectConfigManager" the first
            // time it is needed; outside one a new manager is loaded on each call.
            ConfigManager cfg = null;
            if (HttpContext.Current != null)
            {
                //try get config
                try
                {
                    // If the stored object is missing or cannot be cast, cfg ends up null and a
                    // new manager is loaded and stored below.
                    cfg = (ConfigManager)HttpContext.Current.Application.Get("objectConfigManager");
                }
                catch { cfg = null; }

                //If not exist, create new and keep it in context
                if (cfg == null)
                {
                    cfg = new ConfigManager();
                    cfg.LoadConfig(Path.Combine(physicalAppPath, @"bin\config\config.xml"));
                    HttpContext.Current.Application.Add("objectConfigManager", cfg);
                }
            }
            else
            {
                cfg = new ConfigManager();
                cfg.LoadConfig(Path.Combine(physicalAppPath, @"bin\config\config.xml"));
            }
            return cfg;
        }


        /// <summary>
        /// Whether to inherit global xml settings
        /// </summary>
        public bool Inherit
        {
            // ReadConfig sets this when a user config file has a non-empty inherit attribute.
            // False there also clears the items collected so far.
            get { return _Inherit; }
            set { _Inherit = value; }
        }

        public Dictionary<string, InShopModuleParametersTable> StartupConditionsForDomains { get; set; }

        public string DomainForSeo { get; set; }

        public string ProtocolForSeo { get; set; }

        private class ResultWithDate
        {
            /// <summary>
            /// Holds a success flag together with the time it applies to and a text message.
            /// </summary>
            public bool Result;
            public System.DateTime Date;
            public string Message;

            public ResultWithDate(bool result, DateTime date, string message)
            {
                this.Result = result;
                this.Date = date;
                this.Message = message;
            }
        }

        /// <summary>
        /// The overall outcome of one export run, holding one FeedExportResult per feed. ToXml and
        /// FromXml use the same element names, so the information file they write can be read back
        /// into an equal set of values.
        /// </summary>
        public class FeedsExportResult : List<FeedExportResult>
        {
            /// <summary>
            /// Stays UNDEFINED until the export sets a final state. ToBriefMessage prints it as the
            /// first word of its summary.
            /// </summary>
            public EnumFinishState Result = EnumFinishState.UNDEFINED;
            public string Message = string.Empty;
            public bool IsFull = false;
            public string FullExportReason = string.Empty;
            public List<string> Domains = new List<string>();
            public string ExportReason = string.Empty;

            public FeedsExportResult() : base() { }

            /// <summary>
            /// Create XML string for information files
            /// </summary>
            /// <returns></returns>
            public string ToXml()
            {
                StringBuilder sb = new StringBuilder();
                // Text values are escaped, so a message containing "<" or "&" still loads in
                // FromXml.
                sb.AppendLine("<FeedsExportResult>");
                // Enum values are written by name, and FromXml reads them back with Enum.Parse.
                // That parse is case-sensitive and throws for a name that is not an
                // EnumFinishState member.
                sb.AppendLine("  <Result>" + Result.ToString() + "</Result>");
                sb.AppendLine("  <Message>" + SecurityElement.Escape(Message) + "</Message>");
                sb.AppendLine("  <ExportReason>" + SecurityElement.Escape(ExportReason) + "</ExportReason>");
                // Domains are stored as one ";"-separated string. A domain name that itself
                // contains ";" would come back as two entries.
                sb.AppendLine("  <Domains>" + SecurityElement.Escape(string.Join(";", Domains)) + "</Domains>");
                // bool.ToString writes "True" or "False". FromXml reads the value back through
                // ConvertToBool with false as its fallback.
                sb.AppendLine("  <IsFull>" + IsFull.ToString() + "</IsFull>");
                sb.AppendLine("  <FullExportReason>" + SecurityElement.Escape(FullExportReason) + "</FullExportReason>");
                foreach (FeedExportResult item in this)
                {
                    item.ToXml(sb);
                }
                sb.AppendLine("</FeedsExportResult>");
                return sb.ToString();
            }

            /// <summary>
            /// Create Results from XML node
            /// </summary>
            /// <returns></returns>
            public void FromXml(XmlNode node)
            {
                // Scalar fields are overwritten, but feed results are appended to this list
                // without clearing it. Calling FromXml twice on the same object duplicates its
                // feeds.
                Result = (EnumFinishState)Enum.Parse(typeof(EnumFinishState), node.GetNodeValue("Result"));
                Message = node.GetNodeValue("Message");
                ExportReason = node.GetNodeValue("ExportReason");
                IsFull = StaticFunctions.ConvertToBool(node.GetNodeValue("IsFull"), false);
                FullExportReason = node.GetNodeValue("FullExportReason");


                string domains = node.GetNodeValue("Domains");
                if (!string.IsNullOrEmpty(domains))
                {
                    // Split keeps empty entries, so "a;;b" gives three domains. An empty or
                    // missing value gives an empty list rather than one blank domain.
                    Domains = new List<string>(domains.Split(';'));
                }
                else
                    Domains = new List<string>();

                // Only direct FeedResult children are read, matching what FeedExportResult.ToXml
                // writes.
                XmlNodeList nodeList = node.SelectNodes("FeedResult");
                foreach (XmlNode item in nodeList)
                {
                    FeedExportResult fer = new FeedExportResult();
                    fer.FromXml(item);
                    this.Add(fer);
                }
            }

            /// <summary>
            /// With no itemName, returns summary lines for the whole run; with an itemName, returns
            /// only the lines of the first feed with that name, or nothing if none matches. Example
            /// summary start: Result SUCCESS, empty Message and Domains ["a", "b"] give "SUCCESS
            /// for domains: a, b". A SKIPPED run stops after that first line.
            /// </summary>
            public List<string> ToBriefMessage(string itemName)
            {
                List<string> messageLines = new List<string>();

                string message = string.Empty;
                if (string.IsNullOrEmpty(itemName))
                {
                    message = Result.ToString();
                    if (!string.IsNullOrEmpty(Message))
                        message += ": " + Message;
                    if (Domains != null && Domains.Count > 0)
                        message += " for domains: " + string.Join(", ", Domains);
                    messageLines.Add(message);
                    message = string.Empty;
                    // Counts feeds by their own Result, not by their domain reports. A feed with
                    // some successful domains but a non-SUCCESS state is not counted.
                    int successfulReports = FindAll(result => result.Result == EnumFinishState.SUCCESS).Count;
                    if (Result!=EnumFinishState.SKIPPED)
                    {
                        message += "Successfully finished " + successfulReports.ToString() + " feeds.";
                        List<FeedExportResult> feeds = getLongestFeedResults();
                        if (feeds != null && feeds.Count > 0)
                        {
                            message += " Longest: ";
                            string names = string.Empty;
                            foreach (FeedExportResult feed in feeds)
                            {
                                if (!string.IsNullOrEmpty(names))
                                    names += ", ";
                                names += feed.ItemName + " (" + StaticFunctions.FormatDuration(feed.FullDuration) + ")";

                            }
                            message += names;
                        }
                        messageLines.Add(message);
                        // The export reason and full/differential lines are added only for runs
                        // that were not skipped.
                        message = "Export reason: " + ExportReason;
                        messageLines.Add(message);

                        if (IsFull)
                            message = "Full export needed, reason: " + FullExportReason;
                        else
                            message = "Differential export enabled";
                        messageLines.Add(message);
                    }
              }
                if (!string.IsNullOrEmpty(itemName))
                {
                    FeedExportResult fer = Find(result => result.ItemName == itemName);
                    if (fer != null)
                    {
                        messageLines.AddRange(fer.ToBriefMessage());
                    }
                }
                return messageLines;
            }

            private List<FeedExportResult> getLongestFeedResults()
            {
                if (this.Count > 0)
                {
                    // Returns up to three feeds with the longest FullDuration, longest first.
                    // Feeds with equal durations keep their list order.
                    return this.OrderByDescending(item => item.FullDuration).Take(3).ToList();
                }
                else return new List<FeedExportResult>();
            }

            /// <summary>
            /// Collects the distinct domain names, case-sensitive and in first-seen order, across
            /// all feeds. A domain report is left out if it was skipped for a big change or has the
            /// SKIPPED state. A domain counts once if any feed exported it.
            /// </summary>
            internal List<string> getUnskippedDomains()
            {
                List<string> domains = new List<string>();
                foreach (FeedExportResult fr in this)
                {
                    foreach (var dr in fr.DomainReports)
                    {
                        if (!dr.IsSkippedBigChange && dr.Result != EnumFinishState.SKIPPED)
                        {
                            string d = dr.DomainName;
                            if (!domains.Contains(d))
                                domains.Add(d);
                        }
                    }
                }
                return domains;
            }
        }
        /// <summary>
        /// The outcome of one configured feed item, with one DomainFeedExportResult per domain it
        /// was produced for.
        /// </summary>
        public class FeedExportResult
        {
            public EnumFinishState Result = EnumFinishState.UNDEFINED;
            public string Message = string.Empty;
            public string ItemName;
            public string FileName;
            public List<DomainFeedExportResult> DomainReports;
            public string ObjectType;
            /// <summary>
            /// Can only be set from within this assembly. It is the whole feed's time, separate
            /// from each domain's FullDuration.
            /// </summary>
            public TimeSpan FullDuration { get; internal set; }

            public FeedExportResult() : base()
            {
                DomainReports = new List<DomainFeedExportResult>();
            }

            /// <summary>
            /// Create data for information files
            /// </summary>
            /// <param name="sb"></param>
            internal void ToXml(StringBuilder sb)
            {
                string indent = "  ";
                // SecurityElement.Escape also escapes quote characters, so item and file names are
                // safe inside these attribute values.
                sb.AppendLine(indent + "<FeedResult ItemName=\"" + SecurityElement.Escape(ItemName) + "\" FileName=\"" + SecurityElement.Escape(FileName) + "\">");
                string indent2 = indent + indent;
                sb.AppendLine(indent2 + "<Result>" + Result.ToString() + "</Result>");
                sb.AppendLine(indent2 + "<Message>" + SecurityElement.Escape(Message) + "</Message>");
                // TimeSpan.ToString uses the constant format, such as "00:01:30.5000000". FromXml
                // converts that text back into a TimeSpan.
                sb.AppendLine(indent2 + "<FullDuration>" + FullDuration.ToString() + "</FullDuration>");
                foreach (DomainFeedExportResult drep in DomainReports)
                {
                    drep.ToXml(sb, indent2);
                }
                sb.AppendLine(indent + "</FeedResult>");
            }

            /// <summary>
            /// Load results from xml node
            /// </summary>
            internal void FromXml(XmlNode node)
            {
                // The "@" paths read the ItemName and FileName attributes that ToXml wrote on the
                // FeedResult element.
                ItemName = node.GetNodeValue("@ItemName");
                FileName = node.GetNodeValue("@FileName");
                Result = (EnumFinishState)Enum.Parse(typeof(EnumFinishState), node.GetNodeValue("Result"));
                Message = node.GetNodeValue("Message");
                FullDuration = StaticFunctions.ConvertTo<TimeSpan>(node.GetNodeValue("FullDuration"));
                // Domain results are appended to the list created in the constructor, so calling
                // this twice duplicates them.
                XmlNodeList nodes = node.SelectNodes("DomainResult");
                foreach (XmlNode item in nodes)
                {
                    DomainFeedExportResult dres = new DomainFeedExportResult();
                    dres.FromXml(item);
                    DomainReports.Add(dres);
                }
            }

            /// <summary>
            /// The lines contain HTML markup (strong and u), so they are meant to be shown as HTML.
            /// An ABORT line and a SUCCEEDED line can both appear for the same feed. Example: two
            /// SUCCESS domains and one SKIPPED give the line "... for 2 domains SUCCEEDED
            /// (duration)", followed by the lines of the two non-skipped domains only.
            /// </summary>
            internal List<string> ToBriefMessage()
            {
                List<string> messageLines = new List<string>();

                string msg;

                if (Result == EnumFinishState.ABORT)
                {
                    msg = "<strong>Feed <u>\"" + ItemName + "\"</u></strong> to output file \"" + FileName + "\" FAILED";
                    messageLines.Add(msg);
                }
                // The success line is added only if at least one domain report has the SUCCESS
                // state.
                int successfulReports = DomainReports.FindAll(item => item.Result == EnumFinishState.SUCCESS).Count;
                if (successfulReports > 0)
                {
                    msg = "<strong>Feed <u>\"" + ItemName + "\"</u></strong> to output file \"" + FileName + "\" for " + successfulReports.ToString() + " domains SUCCEEDED";
                    msg += " (" + StaticFunctions.FormatDuration(FullDuration) + ")";
                    messageLines.Add(msg);
                }
                foreach (DomainFeedExportResult domainReport in DomainReports)
                {
                    if (domainReport.Result != EnumFinishState.SKIPPED)
                    {
                        messageLines.AddRange(domainReport.ToBriefMessage());
                    }
                }
                return messageLines;
            }
        }

        public partial class DomainFeedExportResult
        {
            public string DomainName;
            public string Lang;
            public string Currency;
            public int FullCount;
            /// <summary>
            /// getUnskippedDomains leaves out domains whose report has this flag set.
            /// </summary>
            public bool IsSkippedBigChange;

            public bool IsReused;
            public bool IsDiff;
            public string NoDiffReason;
            public int ExportedCount;
            public TimeSpan ExportDuration;
            public TimeSpan UpdateDuration;
            public TimeSpan FilterDuration;
            public TimeSpan TransformDuration;
            public TimeSpan DomainReplaceDuration;
            public TimeSpan SplittingDuration;
            public TimeSpan PostProcessingDuration;
            /// <summary>
            /// The total time for this domain, separate from the feed-level FullDuration.
            /// </summary>
            public TimeSpan FullDuration;

            /// <summary>
            /// Writes one DomainResult element, indented one level deeper than its parent
            /// FeedResult. The attributes are named Domain, Lang and Currency; DomainName is stored
            /// under Domain, so code reading this element back must use those names. Bool fields
            /// are written as "True" or "False".
            /// </summary>
            internal void ToXml(StringBuilder sb, string indent)
            {
                sb.AppendLine(indent + "<DomainResult Domain=\"" + SecurityElement.Escape(DomainName) + "\" Lang=\"" + SecurityElement.Escape(Lang) + "\" Currency=\"" + SecurityElement.Escape(Currency) + "\">");
                string indent1 = indent + "  ";
                sb.AppendLine(indent1 + "<Result>" + Result.ToString() + "</Result>");
                sb.AppendLine(indent1 + "<Message>" + SecurityElement.Escape(Message) + "</Message>");
                sb.AppendLine(indent1 + "<IsDiff>" + IsDiff + "</IsDiff>");
                sb.AppendLine(indent1 + "<NoDiffReason>" + SecurityElement.Escape(NoDiffReason) + "</NoDiffReason>");
                sb.AppendLine(indent1 + "<IsSkippedBigChange>" + IsSkippedBigChange + "</IsSkippedBigChange>");
                sb.AppendLine(indent1 + "<IsReused>" + IsReused + "</IsReused>");
                // Phases are written as enum names separated by commas; an empty sequence gives an
                // empty element. Enum names contain no XML-special characters, so this value is
                // not escaped.
                sb.AppendLine(indent1 + "<Phases>" + string.Join<SearchEngineSettings.FeedExportPhaseEnum>(",", Phases) + "</Phases>");
                sb.AppendLine(indent1 + "<FullCount>" + FullCount.ToString() + "</FullCount>");
                sb.AppendLine(indent1 + "<ExportedCount>" + ExportedCount.ToString() + "</ExportedCount>");
                sb.AppendLine(indent1 + "<RemovedCount>" + RemovedCount.ToString() + "</RemovedCount>");
                // Every duration is written in TimeSpan's constant format, the same format
                // FeedExportResult uses for its own FullDuration.
                sb.AppendLine(indent1 + "<FullDuration>" + FullDuration.ToString() + "</FullDuration>");
                sb.AppendLine(indent1 + "<ExportDuration>" + ExportDuration.ToString() + "</ExportDuration>");
                sb.AppendLine(indent1 + "<UpdateDuration>" + UpdateDuration.ToString() + "</UpdateDuration>");
                sb.AppendLine(indent1 + "<FilterDuration>" + FilterDuration.ToString() + "</FilterDuration>");
                sb.AppendLine(indent1 + "<TransformDuration>" + TransformDuration.ToString() + "</TransformDuration>");
                sb.AppendLine(indent1 + "<DomainReplaceDuration>" + DomainReplaceDuration.ToString() + "</DomainReplaceDuration>");
                sb.AppendLine(indent1 + "<SplittingDuration>" + SplittingDuration.ToString() + "</SplittingDuration>");
                sb.AppendLine(indent1 + "<PostProcessingDuration>" + PostProcessingDuration.ToString() + "</PostProcessingDuration>");

                sb.AppendLine(indent + "</DomainResult>");
            }

        }
    }
}
