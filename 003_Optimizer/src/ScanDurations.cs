/*
 * Maps each scan section to a fixed time budget. The static constructor builds the table once, and
 * get reads it by section. Entries are keyed by the section's enum name string, not by the enum
 * value.
 */
using System;
using System.Collections.Generic;

namespace Optimizer
{
    public struct ScanDurations
    {
        private static Dictionary<string, TimeSpan> durations;

        /// <summary>
        /// Runs once before first use. Dictionary.Add throws on a repeated key, so each section may
        /// appear only once. TemporaryFiles gets ten minutes, FilePathReference and ShellExtensions
        /// thirty seconds, and every other listed section fifty seconds.
        /// </summary>
        static ScanDurations()
        {
            durations = new Dictionary<string, TimeSpan>();

            durations.Add(ScanSections.Explorer.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.FilePathReference.ToString(), new TimeSpan(0, 0, 30));
            durations.Add(ScanSections.HelpFiles.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.Fonts.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.ShellExtensions.ToString(), new TimeSpan(0, 0, 30));
            durations.Add(ScanSections.UninstallEntries.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.ActiveXComObjects.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.SharedDLLs.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.StartUpItems.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.ApplicationPaths.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.ApplicationSettings.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.JunkFiles.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.RecentDocs.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.Shortcuts.ToString(), new TimeSpan(0, 0, 50));
            durations.Add(ScanSections.TemporaryFiles.ToString(), new TimeSpan(0, 10, 0));
        }

        /// <summary>
        /// Looks the section up by its ToString() name. A section with no entry, or a value
        /// combining several sections whose name matches no entry, throws KeyNotFoundException.
        /// </summary>
        public static TimeSpan get(ScanSections section)
        {
            return durations[section.ToString()];
        }
    }
}
