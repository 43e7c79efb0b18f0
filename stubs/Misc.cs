// Stands in for the shop platform (the host program): logging, cache, configuration,
// profiling, the interfaces the host hands in, and the module parameters.
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Misc.Logging
{
    public interface ILogger
    {
        void Write(string message);
        void Write(Exception ex);
    }
}

namespace Quaretix.InShop.Misc.FileLog
{
    /// <summary>
    /// A logger that appends lines "yyyy-MM-dd HH:mm:ss message" to a file.
    /// </summary>
    public class FileLog : ILogger
    {
        private readonly string _fileName;
        private readonly object _sync = new object();

        public FileLog(string fileName)
        {
            _fileName = fileName;
        }

        public void Write(string message)
        {
            lock (_sync)
            {
                File.AppendAllText(_fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        public void Write(Exception ex)
        {
            Write(ex.ToString());
        }
    }
}

namespace Quaretix.InShop.Misc.Cache
{
    /// <summary>
    /// A lock that is taken only when free; TryLock never waits.
    /// </summary>
    public class RunLock
    {
        private int _locked;

        public bool TryLock()
        {
            return Interlocked.CompareExchange(ref _locked, 1, 0) == 0;
        }

        public void Unlock()
        {
            Interlocked.Exchange(ref _locked, 0);
        }
    }

    /// <summary>
    /// The shop's cache manager; the stand-in only keeps the settings it is given.
    /// </summary>
    public class CacheManager
    {
        public CacheManager(string diskImplementationName, string memoryImplementationName, string cacheDirectory)
        {
        }

        public int MaxCacheMemoryCapacity { get; set; }
        public int MaxCacheDiskCapacity { get; set; }
        public int RemoveFactorMemory { get; set; }
        public int RemoveFactorDisk { get; set; }
        public int UsageWeight { get; set; }
        public int PriorityWeight { get; set; }
        public bool RemoveUnsavedCollection { get; set; }
        public bool RandomCollectionCaching { get; set; }
        public bool CollectionSaveUsedQuery { get; set; }
        public bool UseMemoryTableTypes { get; set; }
        public bool UseDiskTableTypes { get; set; }
    }
}

namespace Quaretix.InShop.Misc.Configuration
{
    /// <summary>
    /// Reads settings from an XML file such as &lt;config&gt;&lt;Shop.Cache CacheDirectory="cache"/&gt;&lt;/config&gt;.
    /// </summary>
    public class ConfigManager
    {
        private readonly XmlDocument _document = new XmlDocument();

        public void LoadConfig(string path)
        {
            _document.Load(path);
        }

        /// <summary>
        /// The attribute key of the element section under the root, or null when absent.
        /// </summary>
        public string ReadValue(string section, string key)
        {
            return _document.DocumentElement?[section]?.GetAttributeNode(key)?.Value;
        }
    }
}

namespace Quaretix.InShop.Misc.Profiling
{
    public static class Profiler
    {
        public static bool IsActive { get; set; }
    }
}

namespace Quaretix.InShop.BasicInterfaces
{
    /// <summary>
    /// Translates friendly filters; handed in by the host.
    /// </summary>
    public interface IFriendlyFilterTranslator
    {
    }

    /// <summary>
    /// An action the host can ask to abort.
    /// </summary>
    public interface IAbortableAction
    {
        bool IsAbortRequested();
    }
}

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// The module parameters the host passes in.
    /// </summary>
    public class InShopModuleParametersTable
    {
    }
}
