// Stands in for the shop platform (the host program): the business layer the feed module calls,
// with its data in SQLite in place of the shop's SQL Server database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using Quaretix.InShop.DBEngine;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Object types; the number is the intIDISObjectType stored in table ISObject.
    /// </summary>
    public enum ISObjectTypeEnum
    {
        CATEGORY = 12,
        PRODUCT,
        DELIVERY,
        LANGUAGE,
        COUNTRY,
        CURRENCY,
        LEVEL,
        TAGGROUPS
    }

    public enum EnumFinishState
    {
        UNDEFINED,
        SUCCESS,
        SKIPPED,
        ABORT,
        CANCELLED
    }

    /// <summary>
    /// A shop object; the stand-in keeps only its last modification.
    /// </summary>
    public class ISObjectBase
    {
        public DateTime LastModification { get; set; }
    }

    /// <summary>
    /// An object type, given by its enum name (for example "TAGGROUPS").
    /// </summary>
    public class ISObjectType
    {
        public ISObjectType(BusinessCore core, string name)
        {
            Type = (ISObjectTypeEnum)Enum.Parse(typeof(ISObjectTypeEnum), name);
        }

        public ISObjectTypeEnum Type { get; }
    }

    /// <summary>
    /// The shop-wide settings for xml feeds.
    /// </summary>
    public class XmlFeedSettings
    {
        public bool IncludeHidden { get; set; }
        public bool IncludeSaleForbidden { get; set; }
        public bool IncludePreparing { get; set; }
        public bool IncludeNullPrice { get; set; }
        public bool DeliveriesEnabled { get; set; }
        public DateTime LastModification { get; set; } = DateTime.MinValue;
    }

    public class UserAccount
    {
        public bool IsAnonymous { get; set; }
    }

    /// <summary>
    /// The current session; by default a signed-in (not anonymous) account.
    /// </summary>
    public class UserSession
    {
        public UserAccount UserAccount { get; set; } = new UserAccount();
    }

    public class PriceModule
    {
        public DateTime PriceSettingLastModification { get; set; } = DateTime.MinValue;
    }

    public class DeliveryTimeSettings
    {
        public DateTime LastModification { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// The core of the shop: database, settings, session, object look-ups, and the SVRGarbage
    /// key/value store (a table, so its values persist between runs).
    /// </summary>
    public class BusinessCore
    {
        private static volatile bool _xmlExportCancelling;

        public BusinessCore(string databaseFile)
        {
            DBEngineMod = new DBEngineModule(databaseFile);
        }

        public DBEngineModule DBEngineMod { get; }
        public XmlFeedSettings XmlFeedSettings { get; } = new XmlFeedSettings();
        public UserSession UserSession { get; } = new UserSession();
        public PriceModule PriceModule { get; } = new PriceModule();
        public DeliveryTimeSettings DeliveryTimeSettings { get; } = new DeliveryTimeSettings();
        public ISObjectBase ActiveProfile { get; set; }

        public UserAccount GetAnonymousAccount()
        {
            return new UserAccount { IsAnonymous = true };
        }

        /// <summary>
        /// The global settings section with this external ID, or null.
        /// </summary>
        public ISObjectBase GetGlobalSettSection(string name)
        {
            return findISObject(name, null);
        }

        /// <summary>
        /// The object of this type and external ID, or null. The stand-in has no cache, so
        /// useCache is not used.
        /// </summary>
        public ISObjectBase GetISObjectByExternalID(ISObjectType type, string externalID, bool useCache)
        {
            return findISObject(externalID, (int)type.Type);
        }

        /// <summary>
        /// Looks the object up in table ISObject by external ID, and by type when one is given.
        /// </summary>
        private ISObjectBase findISObject(string externalID, int? type)
        {
            string cmd = "Select datChangedOn from ISObject where txtExternalID = @ExternalID and (@Type is null or intIDISObjectType = @Type) LIMIT 1";
            var parameters = new Dictionary<string, object> { { "@ExternalID", externalID }, { "@Type", type } };
            using (var reader = DBEngineMod.ExecuteReaderAsync(CommandType.Text, cmd, parameters).GetAwaiter().GetResult())
            {
                if (!reader.Read()) return null;
                return new ISObjectBase { LastModification = reader.IsDBNull(0) ? DateTime.MinValue : reader.GetDateTime(0) };
            }
        }

        /// <summary>
        /// Stores a value under the name, replacing any earlier one. A DateTime is stored as
        /// "yyyy-MM-dd HH:mm:ss.fffffff", anything else as its invariant text.
        /// </summary>
        public async Task writeSVRGarbageAsync(string name, object value)
        {
            string text = value is DateTime date
                ? date.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            await DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                "Insert or replace into SVRGarbage (txtName, txtValue) values (@Name, @Value)",
                new Dictionary<string, object> { { "@Name", name }, { "@Value", text } });
        }

        public async Task<DateTime> readSVRGarbageDateAsync(string name, DateTime defaultValue)
        {
            string text = await readSVRGarbageAsync(name);
            return text == null ? defaultValue : StaticFunctions.ConvertToDateTime(text, defaultValue);
        }

        public async Task<TimeSpan> readSVRGarbageTimeAsync(string name, TimeSpan defaultValue)
        {
            string text = await readSVRGarbageAsync(name);
            return text == null ? defaultValue : StaticFunctions.ConvertTo<TimeSpan>(text);
        }

        public TimeSpan readSVRGarbageTime(string name, TimeSpan defaultValue)
        {
            return readSVRGarbageTimeAsync(name, defaultValue).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The stored text, or null when the name is absent.
        /// </summary>
        private async Task<string> readSVRGarbageAsync(string name)
        {
            using (var reader = await DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "Select txtValue from SVRGarbage where txtName = @Name",
                new Dictionary<string, object> { { "@Name", name } }))
            {
                if (!reader.Read() || reader.IsDBNull(0)) return null;
                return reader.GetString(0);
            }
        }

        public static void ResetXmlExportCancelling()
        {
            _xmlExportCancelling = false;
        }

        public static bool IsXmlExportCancelling()
        {
            return _xmlExportCancelling;
        }

        public static void SetXmlExportCancelled()
        {
            _xmlExportCancelling = true;
        }
    }
}
