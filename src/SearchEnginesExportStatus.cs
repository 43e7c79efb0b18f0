using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    /// <summary>
    /// How an export run started: from scratch, or continuing an interrupted run.
    /// </summary>
    public enum EnumFeedExportMode
    {
        NORMAL,
        CONTINUE
    }

    /// <summary>
    /// Status of one export run, kept in a status file, so that an interrupted run can be resumed
    /// and a finished one told apart from an unfinished one.
    /// </summary>
    public class SearchEnginesExportStatus
    {
        private readonly string _file;
        private readonly List<SearchEngineExportStatus> _items = new List<SearchEngineExportStatus>();

        public bool IsLoaded { get; private set; }
        public bool IsFinished { get; private set; }
        public DateTime DateStarted { get; private set; } = DateTime.Now;
        public EnumFeedExportMode Mode { get; set; } = EnumFeedExportMode.NORMAL;
        public bool DifExport { get; set; }
        public EnumFinishState Result { get; set; } = EnumFinishState.UNDEFINED;

        /// <summary>
        /// A new status that is saved to the file, or, when load is set and the file exists, the
        /// status read from it.
        /// </summary>
        public SearchEnginesExportStatus(string file, bool load)
        {
            _file = file;
            if (load && File.Exists(file))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                XmlNode root = doc.DocumentElement;
                // The start is kept to the tick, since it decides whether the run may be resumed.
                DateStarted = DateTime.Parse(root.GetAttributeValue("Started"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                IsFinished = root.GetAttributeValue("Finished", typeof(bool), false);
                Mode = (EnumFeedExportMode)Enum.Parse(typeof(EnumFeedExportMode), root.GetAttributeValue("Mode"));
                DifExport = root.GetAttributeValue("DifExport", typeof(bool), false);
                Result = (EnumFinishState)Enum.Parse(typeof(EnumFinishState), root.GetAttributeValue("Result"));
                foreach (XmlNode node in root.SelectNodes("item"))
                {
                    var item = new SearchEngineExportStatus(this, node.GetAttributeValue("Name"));
                    item.Result = (EnumFinishState)Enum.Parse(typeof(EnumFinishState), node.GetAttributeValue("Result"));
                    item.IsFinished = node.GetAttributeValue("Finished", typeof(bool), false);
                    item.DifExport = node.GetAttributeValue("DifExport", typeof(bool), false);
                    item.SkippedBigChange = node.GetAttributeValue("SkippedBigChange", typeof(bool), false);
                    _items.Add(item);
                }
                IsLoaded = true;
            }
        }

        /// <summary>
        /// Adds the status of a feed that starts now, and saves the file.
        /// </summary>
        public SearchEngineExportStatus StartNew(string name)
        {
            return StartNewAsync(name).GetAwaiter().GetResult();
        }

        public async Task<SearchEngineExportStatus> StartNewAsync(string name)
        {
            var item = new SearchEngineExportStatus(this, name);
            _items.Add(item);
            await SaveAsync();
            return item;
        }

        public SearchEngineExportStatus FindItemStatus(string name)
        {
            return _items.Find(item => item.Name == name);
        }

        public void SetFinished()
        {
            IsFinished = true;
        }

        public Task SetFinishedAsync()
        {
            SetFinished();
            return Task.CompletedTask;
        }

        public void Save()
        {
            File.WriteAllText(_file, toXml());
        }

        public async Task SaveAsync()
        {
            using (var writer = new StreamWriter(_file, false))
            {
                await writer.WriteAsync(toXml());
            }
        }

        private string toXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("status"));
            root.SetAttributeValue("Started", DateStarted.ToString("o", CultureInfo.InvariantCulture));
            root.SetAttributeValue("Finished", IsFinished);
            root.SetAttributeValue("Mode", Mode);
            root.SetAttributeValue("DifExport", DifExport);
            root.SetAttributeValue("Result", Result);
            foreach (SearchEngineExportStatus item in _items)
            {
                XmlNode node = root.AppendChild(doc.CreateElement("item"));
                node.SetAttributeValue("Name", item.Name);
                node.SetAttributeValue("Result", item.Result);
                node.SetAttributeValue("Finished", item.IsFinished);
                node.SetAttributeValue("DifExport", item.DifExport);
                node.SetAttributeValue("SkippedBigChange", item.SkippedBigChange);
            }
            return doc.OuterXml;
        }
    }

    /// <summary>
    /// Status of one feed within an export run.
    /// </summary>
    public class SearchEngineExportStatus
    {
        private readonly SearchEnginesExportStatus _owner;

        public string Name { get; }
        public EnumFinishState Result { get; set; } = EnumFinishState.UNDEFINED;
        public bool IsFinished { get; internal set; }
        public bool DifExport { get; set; }
        public bool SkippedBigChange { get; set; }

        internal SearchEngineExportStatus(SearchEnginesExportStatus owner, string name)
        {
            _owner = owner;
            Name = name;
        }

        /// <summary>
        /// Marks the feed finished and saves the owning status file, so a run that dies later
        /// leaves the finished feeds on record.
        /// </summary>
        public void SetFinished()
        {
            IsFinished = true;
            _owner.Save();
        }

        public Task SetFinishedAsync()
        {
            IsFinished = true;
            return _owner.SaveAsync();
        }
    }
}
