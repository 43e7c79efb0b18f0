/*
 * Tests the feed export of SearchEngineSettings against a TestShop whose products and discounts
 * live in SQLite. The tests cover which feeds run and what they contain, and why a run is full,
 * skipped, resumed, aborted or cancelled. They also check the status files and SVRGarbage marks a
 * run leaves behind. Most tests call the export helper and then read output files through
 * shop.Codes. The SEARCHENGINES and FULLSEARCHENGINES marks in BusinessCore are the stored times
 * the tests seed or read.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Quaretix.InShop.BasicInterfaces;
using Quaretix.InShop.BusinessLayer;
using Xunit;

namespace Quaretix.InShop.DataExchange.SearchEngines.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Blocks on the task with GetAwaiter().GetResult(), so the tests stay synchronous and
        /// exceptions surface unwrapped. Null settings means a fresh SearchEngineSettings for each
        /// call. The action, when given, is handed to the run as its source of abort requests.
        /// </summary>
        private static SearchEngineSettings.FeedsExportResult export(TestShop shop, bool force = false, IAbortableAction action = null, SearchEngineSettings settings = null)
        {
            return (settings ?? shop.Settings()).ExportXmlAsync(shop.Core, null, force, null, null, false, action).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reads a time stored in SVRGarbage; DateTime.MinValue means the mark was never written.
        /// </summary>
        private static DateTime mark(TestShop shop, string name)
        {
            return shop.Core.readSVRGarbageDateAsync(name, DateTime.MinValue).GetAwaiter().GetResult();
        }

        [Fact]
        public void ExportXmlAsync_WritesFeedsWhenCatalogueChanged()
        {
            using (var shop = new TestShop())
            {
                shop.AddProduct("P1", 10m);
                shop.AddProduct("P2", 20m);
                // Under the default show flags, heureka leaves out the hidden P3 and the
                // null-priced P4.
                shop.AddProduct("P3", 30m, hidden: true);
                shop.AddProduct("P4", null);

                var result = export(shop);

                Assert.Equal(EnumFinishState.SUCCESS, result.Result);
                Assert.StartsWith("some of PRODUCT modified", result.ExportReason);
                Assert.Equal(new[] { "google", "heureka" }, result.Select(feed => feed.ItemName));
                Assert.Equal(new[] { "P1", "P2" }, shop.Codes("heureka.xml"));
                Assert.Contains("<g:id>P2</g:id>", File.ReadAllText(Path.Combine(shop.OutputDir, "google.xml")));
                Assert.True(File.Exists(Path.Combine(shop.OutputDir, "_lastStatus.xml")));
                Assert.False(File.Exists(Path.Combine(shop.OutputDir, "_currentStatus.xml")));
                // After a first, full run both marks hold the same time, and the second run,
                // finding nothing modified since, is skipped.
                DateTime exported = mark(shop, "SEARCHENGINES");
                Assert.True(exported > DateTime.Now.AddMinutes(-1));
                Assert.Equal(exported, mark(shop, "FULLSEARCHENGINES"));

                var again = export(shop);

                Assert.Equal(EnumFinishState.SKIPPED, again.Result);
                Assert.Equal("No change in catalogue", again.Message);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExportXml_ResumesUnfinishedRun(bool async)
        {
            using (var shop = new TestShop())
            {
                shop.AddProduct("P1", 10m);
                // A run that died after writing google leaves its current status file behind.
                var dying = new SearchEnginesExportStatus(Path.Combine(shop.OutputDir, "_currentStatus.xml"), false);
                dying.StartNew("google").SetFinished();
                dying.StartNew("heureka");

                // The run continues the unfinished one instead of starting over. Google, already
                // finished, is not written again and is recorded as SKIPPED, while heureka is
                // written. The current status file is replaced by a last status file with mode
                // CONTINUE.
                Assert.Equal(EnumFinishState.SUCCESS, async ? export(shop).Result : shop.Settings().ExportXml(shop.Core));

                Assert.False(File.Exists(Path.Combine(shop.OutputDir, "google.xml")));
                Assert.Equal(new[] { "P1" }, shop.Codes("heureka.xml"));
                Assert.False(File.Exists(Path.Combine(shop.OutputDir, "_currentStatus.xml")));
                var last = new SearchEnginesExportStatus(Path.Combine(shop.OutputDir, "_lastStatus.xml"), true);
                Assert.True(last.IsFinished);
                Assert.Equal(EnumFeedExportMode.CONTINUE, last.Mode);
                Assert.Equal(EnumFinishState.SKIPPED, last.FindItemStatus("google").Result);
            }
        }

        [Fact]
        public void ExportXml_FilterRunsOnlyFeedsOfThatType()
        {
            using (var shop = new TestShop())
            {
                shop.AddProduct("P1", 10m);
                shop.WriteUserConfig("true", TestShop.Feed("categories", "ObjectType=\"CATEGORY\""));

                // The fourth argument is the object-type filter. Only feeds with a matching
                // ObjectType run, the status file name gets the filter as a suffix, and the
                // SEARCHENGINES mark is not written.
                Assert.Equal(EnumFinishState.SUCCESS, shop.Settings().ExportXml(shop.Core, null, false, "CATEGORY", null, false, null));

                Assert.True(File.Exists(Path.Combine(shop.OutputDir, "categories.xml")));
                Assert.False(File.Exists(Path.Combine(shop.OutputDir, "google.xml")));
                Assert.True(File.Exists(Path.Combine(shop.OutputDir, "_lastStatusCATEGORY.xml")));
                Assert.Equal(DateTime.MinValue, mark(shop, "SEARCHENGINES"));
            }
        }

        [Fact]
        public void ExportXmlForEngine_WritesFeedSettingsThroughTemplates()
        {
            using (var shop = new TestShop())
            {
                shop.AddProduct("P1", 10m);
                shop.AddProduct("P3", 30m, hidden: true);
                shop.AddProduct("P4", null);
                // Not well-formed XML, so this feed's transform fails and the feed aborts.
                File.WriteAllText(Path.Combine(shop.UserDir, "broken.xslt"), "<xsl:stylesheet");
                shop.WriteUserConfig("false", TestShop.Feed("hidden", "ShowHidden=\"true\""), TestShop.Feed("nullPrice", "ShowWithNullPrice=\"true\""),
                    "<item Name=\"broken\" ExportTemplate=\"products.sql\" TransformTemplate=\"broken.xslt\" OutputFile=\"broken.xml\" />");
                var settings = shop.Settings();

                // Forced, so the run goes ahead without any catalogue change. The broken feed
                // makes the whole result ABORT, yet the other two feeds are still written, and the
                // exception's message is kept on the broken feed's report.
                var result = export(shop, true, null, settings);

                Assert.Equal(new[] { "P1", "P3" }, shop.Codes("hidden.xml"));
                Assert.Equal(new[] { "P1", "P4" }, shop.Codes("nullPrice.xml"));
                Assert.Equal(EnumFinishState.ABORT, result.Result);
                var broken = result.Single(feed => feed.ItemName == "broken");
                Assert.Equal(EnumFinishState.ABORT, broken.Result);
                Assert.NotNull(settings.LastException);
                Assert.Equal(settings.LastException.Message, broken.Message);
                Assert.False(File.Exists(Path.Combine(shop.OutputDir, "broken.xml")));
            }
        }

        [Fact]
        public void Limits_LeaveOutRecordsPastCountAndSize()
        {
            using (var shop = new TestShop())
            {
                // P1 to P4 are priced 10, 20, 30 and 40.
                for (int i = 1; i <= 4; i++) shop.AddProduct("P" + i, 10m * i);
                shop.WriteUserConfig("false", TestShop.Feed("count", "LimitMaxItemsCount=\"1\""), TestShop.Feed("size", "LimitMaxSize=\"0.3 KB\""));

                // Each feed has a single domain here, so Single picks its report.
                var result = export(shop, true).ToDictionary(feed => feed.ItemName, feed => feed.DomainReports.Single());

                Assert.Equal(new[] { "P1" }, shop.Codes("count.xml"));
                Assert.Equal(4, result["count"].FullCount);
                Assert.Equal(1, result["count"].ExportedCount);
                // FullCount 4 is ExportedCount 1 plus RemovedCount 3.
                Assert.Equal(3, result["count"].RemovedCount);
                Assert.Equal("EXPORT,TRANSFORM,SPLITTING,POSTPROCESSING", string.Join(",", result["count"].Phases));
                // 0.3 KB is 0.3 × 1024 = 307.2 bytes, so the file may hold at most 307. P1 and P2
                // fit, and P3 and P4 are removed.
                Assert.True(new FileInfo(Path.Combine(shop.OutputDir, "size.xml")).Length <= 307);
                Assert.Equal(new[] { "P1", "P2" }, shop.Codes("size.xml"));
                Assert.Equal(2, result["size"].RemovedCount);
            }
        }

        [Theory]
        [InlineData("Disabled=\"true\"", "Feed is disabled")]
        [InlineData("SkipOutputFileIfExists=\"true\"", "Output file exists")]
        [InlineData("SkipOnLanguageMissing=\"true\" LangCode=\"de\"", "Language de is missing")]
        [InlineData("SkipOnCurrencyMissing=\"true\" CurrencyCode=\"USD\"", "Currency USD is missing")]
        [InlineData("LevelTextID=\"VIP\"", "Level VIP is missing")]
        [InlineData("SkipOnLanguageMissing=\"true\" LangCode=\"en\"", "")]
        public void SkipRules(string attributes, string message)
        {
            using (var shop = new TestShop())
            {
                shop.AddProduct("P1", 10m);
                shop.Sql("Insert into ISObject (intIDISObjectType, txtExternalID, datChangedOn) values (@p0, 'en', @p1)", (int)ISObjectTypeEnum.LANGUAGE, DateTime.Now.AddDays(-1));
                // An existing f.xml is what the SkipOutputFileIfExists row relies on.
                File.WriteAllText(Path.Combine(shop.OutputDir, "f.xml"), "<old/>");
                shop.WriteUserConfig("false", TestShop.Feed("f", attributes));

                var feed = export(shop, true).Single();

                Assert.Equal(message == "" ? EnumFinishState.SUCCESS : EnumFinishState.SKIPPED, feed.Result);
                Assert.Equal(message, feed.Message);
            }
        }

        [Theory]
        [InlineData("none", "")]
        [InlineData("forced", "forced")]
        [InlineData("config", "config changed: ")]
        [InlineData("object", "some of PRODUCT modified")]
        [InlineData("discount", "some discount (unassigned to product) changed")]
        [InlineData("action", "some action discount validity changed")]
        public async Task FullExportDecision(string change, string reason)
        {
            using (var shop = new TestShop())
            {
                DateTime now = DateTime.Now;
                await shop.Core.writeSVRGarbageAsync("FULLSEARCHENGINES", now.AddHours(-1));
                // Only the object row modifies the product after the mark; in every other row the
                // product is two hours old.
                shop.AddProduct("P1", 10m, changed: change == "object" ? now.AddMinutes(-1) : now.AddHours(-2));
                // A changed discount of one product does not need a full export.
                shop.Sql("Insert into Discount (intIDISObject, bitAction, datChangedOn) values (1, 0, @p0)", now.AddMinutes(-1));
                if (change == "config") shop.WriteUserConfig("true");
                if (change == "discount") shop.Sql("Insert into Discount (intIDISObject, bitAction, datChangedOn) values (null, 0, @p0)", now.AddMinutes(-1));
                // This action discount changed three hours ago, before the mark, yet its validity
                // began a minute ago, and that alone calls for a full export.
                if (change == "action")
                    shop.Sql("Insert into Discount (intIDISObject, bitAction, datValidFrom, datValidTo, datChangedOn) values (null, 1, @p0, @p1, @p2)", now.AddMinutes(-1), now.AddDays(1), now.AddHours(-3));

                var result = export(shop, change == "forced");

                Assert.Equal(EnumFinishState.SUCCESS, result.Result);
                Assert.Equal(change != "none", result.IsFull);
                // For "none" the empty prefix matches any reason, so only IsFull matters.
                Assert.StartsWith(reason, result.FullExportReason);
            }
        }

        private sealed class AbortRequest : IAbortableAction
        {
            /// <summary>
            /// Requests an abort on every check.
            /// </summary>
            public bool IsAbortRequested() { return true; }
        }

        [Fact]
        public void StoppingARun()
        {
            using (var shop = new TestShop())
            {
                shop.AddProduct("P1", 10m);

                // The abort is seen after the first feed, so only google is reported.
                var aborted = export(shop, true, new AbortRequest());

                Assert.Equal(EnumFinishState.ABORT, aborted.Result);
                Assert.Equal("google", aborted.Single().ItemName);

                // TryLock succeeding shows that the aborted run released MainLock. Holding the
                // lock here makes the next run end as CANCELLED. MainLock is static, so the
                // finally block frees it for the other tests.
                Assert.True(SearchEngineSettings.MainLock.TryLock());
                try
                {
                    Assert.Equal(EnumFinishState.CANCELLED, export(shop, true).Result);
                }
                finally
                {
                    SearchEngineSettings.MainLock.Unlock();
                }
            }
        }
    }
}
