/*
 * Tests how SearchEngineSettings builds its feed list from the built-in and user configuration of
 * a TestShop, reads feed attributes, saves user changes and compares feeds. Each test makes its
 * own TestShop in a using block and, where needed, writes a user config with WriteUserConfig and
 * the Feed helper. It then calls LoadConfig before looking at Items. The inherit attribute of the
 * user config decides whether the built-in feeds, heureka and google here, join the user's own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;

using Xunit;

namespace Quaretix.InShop.DataExchange.SearchEngines.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Single throws when no feed, or more than one feed, has the name, so every look-up also
        /// checks that names stay unique after loading.
        /// </summary>
        private static SettingItem find(SearchEngineSettings settings, string name)
        {
            return settings.Items.Single(item => item.Name == name);
        }

        [Fact]
        public void LoadConfig_JoinsUserAndBuiltInFeeds()
        {
            using (var shop = new TestShop())
            {
                // Copies the built-in transform template into the user folder. The test expects
                // heureka to use this copy and mark it as custom, while the export template, which
                // is not copied, stays built-in.
                File.Copy(Path.Combine(shop.ConfigDir, "heureka.xslt"), Path.Combine(shop.UserDir, "heureka.xslt"));
                shop.WriteUserConfig("true", TestShop.Feed("heureka", "Domain=\"*\" CurrencyCode=\"CZK\""), TestShop.Feed("mine"));
                var settings = shop.Settings();

                Assert.True(settings.LoadConfig(shop.Core, null));

                // User feeds come first in the order written, then the inherited built-ins they do
                // not override. Overriding heureka makes it both BuiltIn and HasCustomChanges,
                // while untouched google has no custom changes.
                Assert.Equal(new[] { "heureka", "mine", "google" }, settings.Items.Select(item => item.Name));
                SettingItem heureka = find(settings, "heureka");
                Assert.True(heureka.BuiltIn && heureka.HasCustomChanges);
                Assert.Equal("CZK", heureka.CurrencyCode);
                Assert.True(heureka.IsCustomTransformTemplate);
                Assert.Equal(Path.Combine(shop.UserDir, "heureka.xslt"), heureka.TransformTemplate);
                Assert.False(heureka.IsCustomExportTemplate);
                Assert.False(find(settings, "mine").BuiltIn);
                Assert.True(find(settings, "google").BuiltIn);
                Assert.False(find(settings, "google").HasCustomChanges);
            }
        }

        [Theory]
        [InlineData("0", false)]
        [InlineData("FALSE", false)]
        [InlineData("yes", true)]
        public void ReadConfig_InheritValues(string inherit, bool inherits)
        {
            using (var shop = new TestShop())
            {
                shop.WriteUserConfig(inherit, TestShop.Feed("mine"));
                var settings = shop.Settings();

                Assert.True(settings.LoadConfig(shop.Core, null));

                Assert.Equal(inherits, settings.Inherit);
                Assert.Equal(inherits ? 3 : 1, settings.Items.Count);
            }
        }

        [Fact]
        public void ReadConfig_ShowFlagRules()
        {
            using (var shop = new TestShop())
            {
                shop.WriteUserConfig("false",
                    TestShop.Feed("forbidden", "ShowForbidden=\"true\" ShowXmlForbidden=\"true\""),
                    TestShop.Feed("xmlForbidden", "ShowForbidden=\"false\" ShowXmlForbidden=\"true\""),
                    TestShop.Feed("saleDisabled", "ShowSaleForbiddenDisabled=\"true\""),
                    TestShop.Feed("saleBoth", "ShowSaleForbidden=\"true\" ShowSaleForbiddenDisabled=\"true\""));
                var settings = shop.Settings();

                Assert.True(settings.LoadConfig(shop.Core, null));

                // With ShowForbidden on, ShowXmlForbidden is not read.
                Assert.True(find(settings, "forbidden").ShowForbidden);
                Assert.False(find(settings, "forbidden").ShowXmlForbidden);
                Assert.True(find(settings, "xmlForbidden").ShowXmlForbidden);
                // ShowSaleForbiddenDisabled alone does not turn ShowSaleForbidden on; only the
                // explicit attribute does.
                Assert.False(find(settings, "saleDisabled").ShowSaleForbidden);
                Assert.True(find(settings, "saleBoth").ShowSaleForbidden);
            }
        }

        /// <summary>
        /// Collects the messages of Trace/Debug failures, which is where a failed Debug.Assert
        /// goes, so the test can check that none fired. Plain Write output is dropped.
        /// </summary>
        private sealed class AssertRecorder : TraceListener
        {
            public readonly List<string> Failures = new List<string>();
            public override void Fail(string message, string detailMessage) { Failures.Add(message); }
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }

        [Fact]
        public void SaveUserConfig_WritesChangedFeedsAndKeepsBackup()
        {
            using (var shop = new TestShop())
            {
                shop.WriteUserConfig("true", TestShop.Feed("mine"));
                var recorder = new AssertRecorder();
                // Added before the settings are made, so asserts during construction, load and
                // save are all caught. It is removed in finally because Trace.Listeners is shared
                // by the whole process.
                Trace.Listeners.Add(recorder);
                var settings = shop.Settings();
                try
                {
                    settings.LoadConfig(shop.Core, null);
                    // Changing one built-in feed marks it as changed, so it is saved next to the
                    // user's own feed, while unchanged google is left out of the file.
                    find(settings, "heureka").SkipOnLevelMissing = false;
                    settings.SaveUserConfig(shop.Core);
                }
                finally
                {
                    Trace.Listeners.Remove(recorder);
                }

                Assert.Empty(recorder.Failures);
                XmlDocument saved = new XmlDocument();
                saved.Load(settings.UserConfigFile);
                Assert.Equal("true", saved.DocumentElement.GetAttribute("inherit"));
                // Sorted because the order of the saved items is not what is being checked.
                Assert.Equal(new[] { "heureka", "mine" }, saved.SelectNodes("/items/item/@Name").Cast<XmlNode>().Select(node => node.Value).OrderBy(name => name));
                // The backup is stamped on a 24-hour clock.
                string backup = Path.GetFileName(Directory.GetFiles(shop.UserDir, "SearchEngines.xml.2*").Single());
                Assert.StartsWith("SearchEngines.xml." + DateTime.Now.ToString("yyyyMMdd-HH"), backup);

                var reloaded = shop.Settings();
                reloaded.LoadConfig(shop.Core, null);
                Assert.False(find(reloaded, "heureka").SkipOnLevelMissing);
                // Each saved item must read back equal; the feed name is the failure message.
                foreach (SettingItem item in settings.Items)
                    Assert.True(item.IsEqual(find(reloaded, item.Name)), item.Name);
            }
        }

        [Fact]
        public void ComparingFeeds()
        {
            using (var shop = new TestShop())
            {
                // No user config is written, so only the built-in feeds load.
                var settings = shop.Settings();
                settings.LoadConfig(shop.Core, null);
                var other = shop.Settings();
                other.LoadConfig(shop.Core, null);
                SettingItem google = find(settings, "google");
                SettingItem heureka = find(settings, "heureka");

                Assert.True(find(other, "google").IsEqual(google));
                Assert.False(find(other, "google").IsEqual(heureka));
                Assert.False(google.IsEqual(null));

                // Same template and context; name and output file are not compared.
                Assert.True(google.IsSameExportSchemaAndContext(heureka));
                // A different Domain makes the contexts differ until both feeds are MultiDomain,
                // after which the domain no longer counts; ShowHidden still does.
                heureka.Domain = "other.example";
                Assert.False(google.IsSameExportSchemaAndContext(heureka));
                google.MultiDomain = heureka.MultiDomain = true;
                Assert.True(google.IsSameExportSchemaAndContext(heureka));
                heureka.ShowHidden = true;
                Assert.False(google.IsSameExportSchemaAndContext(heureka));

                Assert.True(heureka.CheckItem());
                // CheckItem fails once the transform template points at a file that does not
                // exist.
                heureka.TransformTemplate = Path.Combine(shop.ConfigDir, "missing.xslt");
                Assert.False(heureka.CheckItem());
            }
        }
    }
}
