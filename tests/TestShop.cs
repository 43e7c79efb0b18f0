using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

using Quaretix.InShop.BusinessLayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quaretix.InShop.DataExchange.SearchEngines.Tests
{
    /// <summary>
    /// A shop as the host program joins the module: the stand-in BusinessCore on a new SQLite
    /// database in a temporary folder, a copy of the shipped config (dated two days back, so it
    /// counts as old), a user config folder and an output folder.
    /// </summary>
    internal sealed class TestShop : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "feeds-" + Guid.NewGuid().ToString("N"));
        public readonly BusinessCore Core;

        public TestShop()
        {
            Directory.CreateDirectory(UserDir);
            Directory.CreateDirectory(OutputDir);
            Directory.CreateDirectory(ConfigDir);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config")))
            {
                string copy = Path.Combine(ConfigDir, Path.GetFileName(file));
                File.Copy(file, copy);
                File.SetLastWriteTime(copy, DateTime.Now.AddDays(-2));
            }
            Core = new BusinessCore(Path.Combine(Dir, "shop.db"));
        }

        public string ConfigDir { get { return Path.Combine(Dir, "config"); } }
        public string UserDir { get { return Path.Combine(Dir, "user"); } }
        public string OutputDir { get { return Path.Combine(Dir, "out"); } }

        public SearchEngineSettings Settings()
        {
            return new SearchEngineSettings(ConfigDir, UserDir, OutputDir);
        }

        public void Sql(string sql, params object[] values)
        {
            var parameters = values.Select((value, i) => new { Name = "@p" + i, Value = value }).ToDictionary(p => p.Name, p => p.Value);
            Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text, sql, parameters).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Adds a product, changed a minute ago unless given.
        /// </summary>
        public void AddProduct(string code, decimal? price, bool hidden = false, DateTime? changed = null)
        {
            Sql("Insert into ISObject (intIDISObjectType, txtExternalID, txtName, decPrice, intAmountInStore, bitHidden, datChangedOn) values (@p0, @p1, @p1, @p2, 1, @p3, @p4)",
                (int)ISObjectTypeEnum.PRODUCT, code, price, hidden ? 1 : 0, changed ?? DateTime.Now.AddMinutes(-1));
        }

        /// <summary>
        /// Writes the user's SearchEngines.xml with these item elements.
        /// </summary>
        public void WriteUserConfig(string inherit, params string[] items)
        {
            File.WriteAllText(Path.Combine(UserDir, "SearchEngines.xml"), "<items inherit=\"" + inherit + "\">" + string.Concat(items) + "</items>");
        }

        /// <summary>
        /// An item element of a feed on the shipped products.sql and heureka.xslt.
        /// </summary>
        public static string Feed(string name, string attributes = "")
        {
            return "<item Name=\"" + name + "\" ExportTemplate=\"products.sql\" TransformTemplate=\"heureka.xslt\" OutputFile=\"" + name + ".xml\" ResultRecordXPath=\"/SHOP/SHOPITEM\" " + attributes + " />";
        }

        /// <summary>
        /// The ITEM_IDs of a feed written with heureka.xslt.
        /// </summary>
        public List<string> Codes(string outputFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(OutputDir, outputFile));
            return doc.SelectNodes("/SHOP/SHOPITEM/ITEM_ID").Cast<XmlNode>().Select(node => node.InnerText).ToList();
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
