/*
 * Runs a feeds export on a temporary shop with one product and a user config. It writes the result
 * to XML, loads that into a fresh result object, and checks that the XML matches and that the
 * brief summaries come from the loaded copy.
 */
using System.Threading.Tasks;
using System.Xml;

using Quaretix.InShop.BusinessLayer;
using Xunit;

namespace Quaretix.InShop.DataExchange.SearchEngines.Tests
{
    public class ReportTests
    {
        [Fact]
        public async Task ExportReport_ReadsBackWhatItWrites()
        {
            using (var shop = new TestShop())
            {
                shop.AddProduct("P1", 10m);
                // The escaped ampersand and angle bracket in the name test that characters needing
                // XML escaping survive the round trip; this disabled item is expected back as
                // SKIPPED.
                shop.WriteUserConfig("true", "<item Name=\"Books &amp; &lt;Music>\" ExportTemplate=\"products.sql\" TransformTemplate=\"heureka.xslt\" OutputFile=\"books.xml\" Disabled=\"true\" />");
                var result = await shop.Settings().ExportXmlAsync(shop.Core, null, false, null, null, false, null);
                // Set after the export, so the angle bracket, ampersand and quotes in the message
                // must be escaped by ToXml and restored by FromXml.
                result[1].DomainReports[0].Message = "price < 0 & \"more\"";

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(result.ToXml());
                var loaded = new SearchEngineSettings.FeedsExportResult();
                loaded.FromXml(doc.DocumentElement);

                Assert.Equal(result.ToXml(), loaded.ToXml());
                Assert.Equal("Books & <Music>", loaded[0].ItemName);
                Assert.Equal(EnumFinishState.SKIPPED, loaded[0].Result);
                // Passing null asks for the summary of all feeds, while passing a feed name, as
                // below, asks for that feed's lines.
                var summary = loaded.ToBriefMessage(null);
                Assert.Equal("SUCCESS for domains: *", summary[0]);
                Assert.StartsWith("Successfully finished 2 feeds. Longest: ", summary[1]);
                Assert.StartsWith("Export reason: some of PRODUCT modified", summary[2]);
                var google = loaded.ToBriefMessage("google");
                Assert.Equal(2, google.Count);
                Assert.StartsWith("<strong>Feed <u>\"google\"</u></strong> to output file ", google[0]);
                Assert.StartsWith("Domain \"*\"  EUR: SUCCESS, 1 of 1 items exported (", google[1]);
                Assert.EndsWith("): price < 0 & \"more\"", google[1]);
                // The skipped feed yields no lines of its own.
                Assert.Empty(loaded.ToBriefMessage("Books & <Music>"));
            }
        }
    }
}
