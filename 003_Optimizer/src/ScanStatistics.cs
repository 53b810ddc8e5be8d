using Optimizer.Utils;
using System;
using System.Collections.Generic;

namespace Optimizer
{
    /// <summary>
    /// A class that holds the statistics of the scanning operation e.g. 
    /// the section, number of elements inspected and processed etc
    /// </summary>
    public class ScanStatistics: Dictionary<ScanSections, SectionInfo>
    {
        /// <summary>
        /// Creates an instance of ScanStatistics using the provided sections.
        /// </summary>
        public ScanStatistics(ScanSections sections)
        {
            AddEmptySectionInfo(sections);
        }

        /// <summary>
        /// Creates the SectionInfo for the given sections and adds to the dictionary.
        /// </summary>
        /// <param name="sections">The flag containig the selected sections of the scanning operation</param>
        private void AddEmptySectionInfo(ScanSections sections)
        {
            // Each flag is tested on its own so several sections can be selected together;
            // TaskScheduler is never added.
            if ((sections & ScanSections.ActiveXComObjects) == ScanSections.ActiveXComObjects)
            {
                Add(ScanSections.ActiveXComObjects);
            }
            if ((sections & ScanSections.ApplicationPaths) == ScanSections.ApplicationPaths)
            {
                Add(ScanSections.ApplicationPaths);
            }
            if((sections & ScanSections.ApplicationSettings) == ScanSections.ApplicationSettings)
            {
                Add(ScanSections.ApplicationSettings);
            }
            if((sections & ScanSections.Explorer) == ScanSections.Explorer)
            {
                Add(ScanSections.Explorer);
            }
            if((sections & ScanSections.FilePathReference) == ScanSections.FilePathReference)
            {
                Add(ScanSections.FilePathReference);
            }
            if((sections & ScanSections.Fonts) == ScanSections.Fonts)
            {
                Add(ScanSections.Fonts);
            }
            if((sections & ScanSections.HelpFiles) == ScanSections.HelpFiles)
            {
                Add(ScanSections.HelpFiles);
            }
            if((sections & ScanSections.JunkFiles) == ScanSections.JunkFiles)
            {
                Add(ScanSections.JunkFiles);
            }
            if((sections & ScanSections.RecentDocs) == ScanSections.RecentDocs)
            {
                Add(ScanSections.RecentDocs);
            }
            if((sections & ScanSections.SharedDLLs) == ScanSections.SharedDLLs)
            {
                Add(ScanSections.SharedDLLs);
            }
            if((sections & ScanSections.ShellExtensions) == ScanSections.ShellExtensions)
            {
                Add(ScanSections.ShellExtensions);
            }
            if((sections & ScanSections.Shortcuts) == ScanSections.Shortcuts)
            {
                Add(ScanSections.Shortcuts);
            }
            if((sections & ScanSections.StartUpItems) == ScanSections.StartUpItems)
            {
                Add(ScanSections.StartUpItems);
            }
            if((sections & ScanSections.UninstallEntries) == ScanSections.UninstallEntries)
            {
                Add(ScanSections.UninstallEntries);
            }
            if ((sections & ScanSections.TemporaryFiles) == ScanSections.TemporaryFiles)
            {
                Add(ScanSections.TemporaryFiles);
            }
        }

        /// <summary>
        /// Adds a new entry for the section and SectionInfo pair
        /// </summary>
        /// <param name="section">Associated section to add</param>
        private void Add(ScanSections section)
        {
            // Calling Add twice for the same section throws, because the dictionary keys must be
            // unique.
            base.Add(section, new SectionInfo(section, true));
        }

        /// <summary>
        /// Sets the last processed object and associated total count for the given item.
        /// </summary>
        /// <param name="section">Key of the section to update</param>
        /// <param name="Object">Processed object</param>
        /// <param name="Count">Total count of processed objects</param>
        public void UpdateProcessedObject(ScanSections section, string Object, int Count)
        {
            // An update for a section that was not selected throws KeyNotFoundException, which is
            // logged and swallowed.
            try
            {
                this[section].ProcessedObjectsCount = Count;
                this[section].LastProcessedObject = Object;
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Statistics\nUpdateProcessedObject");
            }
        }

        /// <summary>
        /// Sets the last inspected object and associated total count for the given item.
        /// </summary>
        /// <param name="section">Key of the section to update</param>
        /// <param name="Object">Inspected object</param>
        /// <param name="Count">Total count of inspected objects</param>
        public void UpdateInspectedObject(ScanSections section, string Object, int Count)
        {
            try
            {
                // The count replaces the stored value instead of adding to it, so callers pass the
                // running total.
                this[section].InspectedObjectsCount = Count;
                this[section].LastInspectedObject = Object;
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Statistics\nUpdateInspectedObject");
            }
        }

        /// <summary>
        /// Returns a List<SectionInfo> of section which are enabled for scanning
        /// </summary>
        /// <returns>List<SectionInfo> containing information of sections</returns>
        public List<SectionInfo> GetInfoOfEnabledSections()
        {
            // Every entry is created enabled, so this returns all the sections that were selected.
            List<SectionInfo> list = new List<SectionInfo>();
            foreach (KeyValuePair<ScanSections, SectionInfo> info in this)
            {
                if (info.Value.SectionEnabled)
                {
                    list.Add(info.Value);
                }
            }
            return list;
        }
    }
}
