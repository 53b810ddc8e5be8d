using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Holds the information of a particular section.
    /// </summary>
    public class SectionInfo
    {
        /// <summary>
        /// Gets/Sets the last inspected object of the associated section
        /// </summary>
        public string LastInspectedObject { get; set; }

        /// <summary>
        /// Gets/Sets the value whether the section is enabled or not.
        /// </summary>
        public bool SectionEnabled { get; private set; }

        /// <summary>
        /// Gets/Sets the last processed object of the associated section
        /// </summary>
        public string LastProcessedObject { get; set; }

        /// <summary>
        /// Gets/Sets the total inspected object of the associated section
        /// </summary>
        public int InspectedObjectsCount { get; set; }

        /// <summary>
        /// Gets/Sets the total processed objects of the associated section
        /// </summary>
        public int ProcessedObjectsCount { get; set; }

        /// <summary>
        /// Gets the scanning section associated to this structure
        /// </summary>
        public ScanSections Section { get; private set; }

        /// <summary>
        /// Creates an instance of SectionInfo using the provided arguments.
        /// </summary>
        /// <param name="section">Associated section of the structure</param>
        /// <param name="sectionEnabled">Indicates whether the section is enabled or not</param>
        public SectionInfo(ScanSections section, bool sectionEnabled = true):
            this(section, "", 0, "", 0, sectionEnabled)
        {
        }

        /// <summary>
        /// Creates an instance of SectionInfo using the provided arguments.
        /// </summary>
        /// <param name="section">Associated section of the structure</param>
        /// <param name="sectionEnabled">Indicates whether the section is enabled or not</param>
        /// <param name="lastInspectedObject">Last inspected object of associated section</param>
        /// <param name="lastProcessedObject">Last processed object of associated section</param>
        /// <param name="processedObjectsCount">Number of processed objects</param>
        /// <param name="inspectedObjectsCount">Number of inspected objects</param>
        public SectionInfo(ScanSections section, string lastInspectedObject,
            int inspectedObjectsCount, string lastProcessedObject, int processedObjectsCount, 
            bool sectionEnabled = true)
        {
            // The counts and object names describe the progress of one section and are overwritten
            // as scanning moves on.
            Section = section;
            SectionEnabled = sectionEnabled;
            LastInspectedObject = lastInspectedObject;
            LastProcessedObject = lastProcessedObject;
            ProcessedObjectsCount = processedObjectsCount;
            InspectedObjectsCount = inspectedObjectsCount;
        }
    }
}
