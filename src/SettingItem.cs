/*
 * Holds the settings for one search engine feed export: its templates, output file, language,
 * currency, domain and country context, and the flags that decide which products go into the feed.
 * The export and transform templates each fall back to a Def value when no value of their own is
 * set. SaveToXml persists the item as attributes on an XML node, and writes most optional
 * attributes only when they differ from their defaults. IsSameExportSchemaAndContext tests whether
 * two items would export the same data. IsEqual compares the stored settings field by field.
 */
using System;
using System.IO;

using Quaretix.InShop.Misc.General;
using Quaretix.InShop.BusinessLayer;
using System.Xml;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    public class SettingItem
    {
        private string _Name;
        /// <summary>
        /// Type starts as "PRODUCT", so SaveToXml writes an ObjectType attribute unless Type is
        /// later set to null or empty.
        /// </summary>
        private string _Type = "PRODUCT";
        private string _LevelTextID;
        private string _ExportTemplate;
        private string _TransformTemplate;
        private string _OutputFile;
        private bool _IsUser = false;
		private string _LangCode;
		private string _CurrencyCode;
		private string _Domain;
        private string _VATCountryCode;

        private bool _SkipOnCurencyMissing = false;
        /// <summary>
        /// Of the three skip flags, only a missing level skips by default.
        /// </summary>
        private bool _SkipOnLevelMissing = true;
		private bool _SkipOnLanguageMissing = false;

		private bool _Disabled = false;
        private bool _ShowHidden = false;
        private bool _ShowOnlyInStore = false;
        #region Properties
        public bool ShowForbidden { get; set; } = false;
        public bool ShowXmlForbidden { get; set; } = false;
        /// <summary>
        /// Defaults to true, so a new item reports ShowSaleForbiddenDisabled as false.
        /// </summary>
        public bool ShowSaleForbidden { get; set; } = true;
        /// <summary>
        /// Both change stamps start at DateTime.MinValue and can only be set from within this
        /// assembly.
        /// </summary>
        public DateTime LastTemplateChange { get; internal set; } = DateTime.MinValue;
        public DateTime LastExportTemplateChange { get; internal set; } = DateTime.MinValue;

        /// <summary>
        /// int.MinValue marks the amount and delivery limits as unset. SaveToXml writes them only
        /// when they are above it, so an explicit 0 is saved but the default is not.
        /// </summary>
        public SettingItem()
        {
            MinAmountInStore = int.MinValue;
            MaxDeliveryTime = int.MinValue;
            FeedMode = true;
            WriteSettings = true;
        }
        public bool BuiltIn { get; set; }
        public bool HasCustomChanges { get; set; }
        public string XsltAssembly { get; set; }
        public string XsltType { get; set; }
        public string SqlViewName { get; set; }

        public string Name { get { return _Name; } set { _Name = value; } }

        public string Description { get; set; }

        public string Type { get { return _Type; }set { _Type = value; } }
        public bool WriteSettings { get; set; }

        /// <summary>
        /// Copies the four include flags and leaves every other setting untouched.
        /// IncludeSaleForbidden is negated into ShowSaleForbiddenDisabled, which negates it again.
        /// For example, IncludeSaleForbidden true gives ShowSaleForbiddenDisabled false, which
        /// gives ShowSaleForbidden true.
        /// </summary>
        public void InitializeFromBasicSetting(XmlFeedSettings settings)
        {
            ShowHidden = settings.IncludeHidden;
            ShowSaleForbiddenDisabled = !settings.IncludeSaleForbidden;
            ShowPreparing = settings.IncludePreparing;
            ShowWithNullPrice = settings.IncludeNullPrice;
        }
        public string LevelTextID { get { return _LevelTextID; } set { _LevelTextID = value; } }
        public bool FeedMode { get; set; }

        public bool SkipOnCurencyMissing { get { return _SkipOnCurencyMissing; } set { _SkipOnCurencyMissing = value; } }
        public bool SkipOnLevelMissing { get { return _SkipOnLevelMissing; } set { _SkipOnLevelMissing = value; } }
        public bool SkipOnLanguageMissing { get { return _SkipOnLanguageMissing; } set { _SkipOnLanguageMissing = value; } }

        public bool Disabled { get { return _Disabled; } set { _Disabled = value; } }
        /// <summary>
        /// Maps null to an empty string, so a null country code and an empty one compare as equal.
        /// </summary>
        private string CheckNull(string value)
        {
            if (value == null) return string.Empty;
            return value;
        }
        /// <summary>
        /// Compares the effective export templates first, after the Def fallback, and returns false
        /// at once if they differ. All string comparisons here ignore case. Item must not be null,
        /// because its ExportTemplate is read at once. The name, output file, transform template
        /// and stock or delivery limits are not compared.
        /// </summary>
        public bool IsSameExportSchemaAndContext(SettingItem Item)
        {
            bool result = String.Compare(Item.ExportTemplate, ExportTemplate, true) == 0;
            if (result)
            {
				// Domains match when they are equal or when both items are MultiDomain. For
				// example, "a.com" and "b.com" match when both have MultiDomain true. Only the two
				// country codes go through CheckNull; for the other strings, String.Compare sorts
				// null before "", so null and "" do not match.
				result = String.Compare(LangCode, Item.LangCode, true) == 0
				  && String.Compare(CurrencyCode, Item.CurrencyCode, true) == 0
				  &&
						(String.Compare(_Domain, Item._Domain, true) == 0 ||
						(MultiDomain && Item.MultiDomain)
						)          
				  && String.Compare(LevelTextID, Item.LevelTextID, true) == 0
                  && String.Compare(CheckNull(VATCountryCode), CheckNull(Item.VATCountryCode), true) == 0
                  && String.Compare(CheckNull(TargetCountryCode), CheckNull(Item.TargetCountryCode), true) == 0
                  && String.Compare(Type, Item.Type, true) == 0
				  && ShowHidden == Item.ShowHidden
                  && ShowForbidden == Item.ShowForbidden
                  && ShowXmlForbidden == Item.ShowXmlForbidden
                  && ShowSaleForbidden == Item.ShowSaleForbidden
                  && ShowPreparing == Item.ShowPreparing
                  && ShowMainProducts == Item.ShowMainProducts
                  && MultiDomain == Item.MultiDomain
                    && NoWatermarking == Item.NoWatermarking
                ;
            }
            return result;
        }

		public int MinAmountInStore { get; set; }
		public int MaxDeliveryTime { get; set; }
		public bool SkipOutputFileIfExists { get; set; }
		#endregion
		/// <summary>
		/// Builds a temporary file path next to OutputFile, not DefOutputFile. For example,
		/// OutputFile "C:\feeds\out.xml" with Name "shop" gives "C:\feeds\~shop.xml". If OutputFile
		/// is null, GetDirectoryName returns null and Path.Combine throws.
		/// </summary>
		public string GetTempFile()
        {
            return Path.Combine(Path.GetDirectoryName(_OutputFile), "~" + Name + ".xml");
        }

        /// <summary>
        /// Same directory as the other overload, but uses the caller's file name as given.
        /// </summary>
        public string GetTempFile(string fileName)
        {
            return Path.Combine(Path.GetDirectoryName(_OutputFile), fileName);
        }


        public string DefExportTemplate { get; set; }
        /// <summary>
        /// Returns the value set on this item when it is non-empty, and DefExportTemplate
        /// otherwise. Setting null or "" therefore brings the default back.
        /// </summary>
        public string ExportTemplate
        {
            get
            {
                if (!string.IsNullOrEmpty(_ExportTemplate)) return _ExportTemplate;
                return DefExportTemplate;
            }
            set { _ExportTemplate = value; }
        }

        public string DefTransformTemplate { get; set; }

        /// <summary>
        /// Same fallback as ExportTemplate: a null or empty value falls back to
        /// DefTransformTemplate.
        /// </summary>
        public string TransformTemplate
        {
            get
            {
                if (!string.IsNullOrEmpty(_TransformTemplate)) return _TransformTemplate;
                return DefTransformTemplate;
            }
            set
            {
                _TransformTemplate = value;
            }
        }

        /// <summary>
        /// DefOutputFile is the value SaveToXml persists as OutputFile. The separate OutputFile
        /// property is what GetTempFile and CheckItem read.
        /// </summary>
        public string DefOutputFile { get; set; }
        public string OutputFile { get { return _OutputFile; } set { _OutputFile = value; } }

        public bool IsUser { get { return _IsUser; } set { _IsUser = value; } }

        /// <summary>
        /// When a Def flag has a value, SaveToXml writes the current value of the matching Show
        /// flag, not the Def value itself. When it is null, that Show flag is not persisted.
        /// </summary>
        public bool? DefShowHidden { get; set; }
        public bool ShowHidden { get { return _ShowHidden; } set { _ShowHidden = value; } }

        public bool? DefShowForbidden { get; set; }
        public bool? DefShowXmlForbidden { get; set; }
        public bool? DefShowSaleForbidden { get; set; }
        /// <summary>
        /// Stores nothing of its own; it reads and writes ShowSaleForbidden inverted.
        /// </summary>
        public bool ShowSaleForbiddenDisabled { get { return !ShowSaleForbidden; } set { ShowSaleForbidden = !value; } }
        public bool? DefShowOnlyInStore { get; set; }
        public bool ShowOnlyInStore { get { return _ShowOnlyInStore; } set { _ShowOnlyInStore = value; } }

        public bool? DefShowPreparing { get; set; }
        public bool ShowPreparing { get; set; }

        public bool? DefShowWithNullPrice { get; set; }
        public bool ShowWithNullPrice { get; set; }

        /// <summary>
        /// Persisted under the attribute name IncludeMainProducts.
        /// </summary>
        public bool? DefShowMainProducts { get; set; }
        public bool ShowMainProducts { get; set; }


        public string LangCode { get { return _LangCode; } set { _LangCode = value; } }
        public string CurrencyCode { get { return _CurrencyCode; } set { _CurrencyCode = value; } }
        public string Domain { get { return _Domain; } set { _Domain = value; } }
        public string VATCountryCode { get { return _VATCountryCode; } set { _VATCountryCode = value; } }
        public string TargetCountryCode { get; set; }
        public  bool SkipRoot { get; set; }
        public bool SkipDepartment { get; set; }
        public bool SkipCategorization { get; set; }
        /// <summary>
        /// Only positive limits are written by SaveToXml, so 0 and negative values are not
        /// persisted.
        /// </summary>
        public long LimitMaxSize { get; internal set; } = 0;
        public long LimitMaxItemsCount { get; internal set; } = 0;
        public string ResultRecordXPath { get; internal set; } = null;
        public bool NoWatermarking { get; set; }
        /// <summary>
        /// Reads the template fields set on this item directly, not the Def fallbacks. An item
        /// whose templates come only from the Def values therefore returns false, since
        /// File.Exists(null) is false. Name and OutputFile must also be non-empty.
        /// </summary>
        public bool CheckItem()
        {
            return (!string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(_OutputFile) && File.Exists(_TransformTemplate) && File.Exists(_ExportTemplate));
        }

        public string XsltParams { get; set; }
        public bool MultiDomain { get; set; }

        public string DepartmentTextID { get; set; }

        public string PreferredCurrencies { get; internal set; }
        public string PreferredLanguages { get; internal set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every field holds a string, number, bool, nullable
        /// bool or DateTime, so changing a property on the copy does not change the original.
        /// </summary>
        internal SettingItem Clone()
        {
            return this.MemberwiseClone() as SettingItem;
        }

        public bool IsCustomExportTemplate { get; internal set; }
        public bool IsCustomTransformTemplate { get; internal set; }

        /// <summary>
        /// Always writes Name, Description, the two Def templates, LangCode, CurrencyCode, Domain,
        /// DefOutputFile, LevelTextID and the language and currency skip flags. The remaining
        /// attributes are written only when they differ from their defaults. Nothing here removes
        /// an attribute that already exists on the node.
        /// </summary>
        public void SaveToXml(System.Xml.XmlNode node)
        {
            node.SetAttributeValue("Name", Name);
            node.SetAttributeValue("Description", Description);
            if (Disabled)
                node.SetAttributeValue("Disabled", Disabled);
            if (!WriteSettings)
                node.SetAttributeValue("WriteSettings", WriteSettings);
            node.SetAttributeValue("ExportTemplate", DefExportTemplate);
            node.SetAttributeValue("TransformTemplate", DefTransformTemplate);
            node.SetAttributeValue("LangCode", LangCode);
            node.SetAttributeValue("CurrencyCode", CurrencyCode);
            // Saving changes the item itself: an empty Domain becomes "*". Later IsEqual or
            // IsSameExportSchemaAndContext calls therefore see "*" instead of null or "".
            if (string.IsNullOrEmpty(Domain))
                Domain = "*";
            node.SetAttributeValue("Domain", Domain);
            node.SetAttributeValue("OutputFile", DefOutputFile);
            node.SetAttributeValue("SkipOnLanguageMissing", SkipOnLanguageMissing);
            // The attribute is spelled SkipOnCurrencyMissing, unlike the property name.
            node.SetAttributeValue("SkipOnCurrencyMissing", SkipOnCurencyMissing);
            // Written only when false, since the field defaults to true.
            if (!SkipOnLevelMissing)
                node.SetAttributeValue("SkipOnLevelMissing", SkipOnLevelMissing);
            if (!string.IsNullOrEmpty(PreferredCurrencies))
                node.SetAttributeValue("PreferredCurrencies", PreferredCurrencies);
            if (!string.IsNullOrEmpty(PreferredLanguages))
                node.SetAttributeValue("PreferredLanguages", PreferredLanguages);
            node.SetAttributeValue("LevelTextID", LevelTextID);
            if (!string.IsNullOrEmpty(DepartmentTextID))
                node.SetAttributeValue("DepartmentTextID", DepartmentTextID);
            if (MultiDomain)
                node.SetAttributeValue("MultiDomain", MultiDomain);
            // Type is stored under the attribute name ObjectType.
            if (!string.IsNullOrEmpty(Type))
                node.SetAttributeValue("ObjectType", Type);
            if (!string.IsNullOrEmpty(VATCountryCode))
                node.SetAttributeValue("VATCountryCode", VATCountryCode);
            if (!string.IsNullOrEmpty(TargetCountryCode))
                node.SetAttributeValue("TargetCountryCode", TargetCountryCode);
            if (SkipOutputFileIfExists)
                node.SetAttributeValue("SkipOutputFileIfExists", SkipOutputFileIfExists);
            if (DefShowForbidden.HasValue)
                node.SetAttributeValue("ShowForbidden", ShowForbidden);
            if (DefShowXmlForbidden.HasValue)
                node.SetAttributeValue("ShowXmlForbidden", ShowXmlForbidden);
            if (DefShowSaleForbidden.HasValue)
                node.SetAttributeValue("ShowSaleForbidden", ShowSaleForbidden);
            if (DefShowHidden.HasValue)
                node.SetAttributeValue("ShowHidden", ShowHidden);
            if (DefShowOnlyInStore.HasValue)
                node.SetAttributeValue("ShowOnlyInStore", ShowOnlyInStore);
            if (DefShowWithNullPrice.HasValue)
                node.SetAttributeValue("ShowWithNullPrice", ShowWithNullPrice);
            if (DefShowMainProducts.HasValue)
                node.SetAttributeValue("IncludeMainProducts", ShowMainProducts);
            // Skips the int.MinValue value the constructor sets as unset.
            if (MinAmountInStore > int.MinValue)
                node.SetAttributeValue("MinAmountInStore", MinAmountInStore);
            if (MaxDeliveryTime > int.MinValue)
                node.SetAttributeValue("MaxDeliveryTime", MaxDeliveryTime);
            if (SkipRoot)
                node.SetAttributeValue("SkipRoot", SkipRoot);
            if (SkipDepartment)
                node.SetAttributeValue("SkipDepartment", SkipDepartment);
            if (SkipCategorization)
                node.SetAttributeValue("SkipCategorization", SkipCategorization);
            if (LimitMaxSize > 0)
                node.SetAttributeValue("LimitMaxSize", LimitMaxSize);
            if (LimitMaxItemsCount > 0)
                node.SetAttributeValue("LimitMaxItemsCount", LimitMaxItemsCount);
            if (!string.IsNullOrEmpty(ResultRecordXPath))
                node.SetAttributeValue("ResultRecordXPath", ResultRecordXPath);
            if (NoWatermarking)
                node.SetAttributeValue("NoWatermarking", NoWatermarking);
            // XsltType is written only together with a non-empty XsltAssembly.
            if (!string.IsNullOrEmpty(XsltAssembly))
            {
                node.SetAttributeValue("XsltAssembly", XsltAssembly);
                node.SetAttributeValue("XsltType", XsltType);
            }
        }

        /// <summary>
        /// Returns false for a null target, then checks field after field and returns false at the
        /// first difference. The templates and output file are compared by their Def values, not
        /// the effective ones. The Def flags and change stamps are not compared.
        /// </summary>
        public bool IsEqual(SettingItem targetItem)
        {
            if (targetItem == null)
                return false;
            // String != is an ordinal, case-sensitive test, so "EN" and "en" differ, and so do
            // null and "", unlike in IsSameExportSchemaAndContext.
            if (targetItem.Name != Name)
                return false;
            if (targetItem.Description != Description) return false;
            if (!(targetItem.Disabled == Disabled)) return false;
            if (!(this.WriteSettings == targetItem.WriteSettings)) return false;
            if (targetItem.DefExportTemplate != DefExportTemplate) return false;
            if (targetItem.DefTransformTemplate != DefTransformTemplate) return false;
            if (targetItem.LangCode != LangCode) return false;
            if (targetItem.CurrencyCode != CurrencyCode) return false;
            if (targetItem.Domain != Domain) return false;
            if (targetItem.DefOutputFile != DefOutputFile) return false;
            if (!(targetItem.SkipOnLanguageMissing == SkipOnLanguageMissing)) return false;
            if (!(targetItem.SkipOnCurencyMissing == SkipOnCurencyMissing)) return false;
            if (targetItem.PreferredCurrencies != PreferredCurrencies) return false;
            if (targetItem.PreferredLanguages != PreferredLanguages) return false;
            if (targetItem.LevelTextID != LevelTextID) return false;
            if (targetItem.DepartmentTextID != DepartmentTextID) return false;
            if (!(targetItem.MultiDomain == MultiDomain)) return false;
            if (targetItem.Type != Type) return false;
            if (targetItem.VATCountryCode != VATCountryCode) return false;
            if (targetItem.TargetCountryCode != TargetCountryCode) return false;
            if (!(targetItem.SkipOnLevelMissing == SkipOnLevelMissing)) return false;
            if (!(targetItem.SkipOutputFileIfExists == SkipOutputFileIfExists)) return false;
            if (!(targetItem.ShowSaleForbidden == ShowSaleForbidden)) return false;
            if (!(targetItem.ShowXmlForbidden == ShowXmlForbidden)) return false;
            if (!(targetItem.ShowHidden == ShowHidden)) return false;
            if (!(targetItem.ShowForbidden == ShowForbidden)) return false;
            if (!(targetItem.ShowXmlForbidden == ShowXmlForbidden)) return false;
            if (!(targetItem.ShowOnlyInStore == ShowOnlyInStore)) return false;
            if (!(targetItem.ShowWithNullPrice == ShowWithNullPrice)) return false;
            if (!(targetItem.ShowMainProducts == ShowMainProducts)) return false;
            if (!(targetItem.SkipRoot == SkipRoot)) return false;
            if (!(targetItem.SkipDepartment == SkipDepartment)) return false;
            if (!(targetItem.SkipCategorization == SkipCategorization)) return false;
            if (!(targetItem.LimitMaxSize == LimitMaxSize)) return false;
            if (!(targetItem.LimitMaxItemsCount == LimitMaxItemsCount)) return false;
            if (targetItem.ResultRecordXPath != ResultRecordXPath) return false;
            // Two unset limits both hold int.MinValue and so compare as equal.
            if (!(targetItem.MinAmountInStore == MinAmountInStore)) return false;
            if (!(targetItem.MaxDeliveryTime == MaxDeliveryTime)) return false;
            if (!(targetItem.NoWatermarking == NoWatermarking)) return false;
            // XsltAssembly and XsltType are compared separately, even though SaveToXml writes
            // XsltType only when an assembly is set.
            if (targetItem.XsltAssembly != XsltAssembly) return false;
            if (targetItem.XsltType != XsltType) return false;
            return true;
        }
    }
}
