/*
 * Holds one persisted on/off flag per optimizer area in a process-wide instance, all stored under
 * the group named after the class. GetSections turns fourteen of the flags into a ScanSections bit
 * mask, parseJSON writes every flag from a JSON object, and toJSON serializes the whole instance.
 * Each flag writes through when it changes, so parseJSON also updates the settings file.
 */
using System;
using ValleMex.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Optimizer;

namespace ValleMex.UserSettings
{
    public class OptimizerAreas
    {
        /// <summary>
        /// Created on the first GetInstance call.
        /// </summary>
        private static OptimizerAreas _this;

        /// <summary>
        /// Each flag reads its saved value at construction and defaults to true; this flag and the
        /// other three *_errors flags are stored and serialized but not mapped to any scan section.
        /// </summary>
        public PersistentBool System_related_errors = new PersistentBool("System_related_errors",
            typeof (OptimizerAreas).Name);

        public PersistentBool Explorer = new PersistentBool("Explorer", typeof (OptimizerAreas).Name);
        public PersistentBool File_Path_Reference = new PersistentBool("File_Path_Reference", typeof (OptimizerAreas).Name);
        public PersistentBool Help_Files = new PersistentBool("Help_Files", typeof (OptimizerAreas).Name);
        public PersistentBool Fonts = new PersistentBool("Fonts", typeof (OptimizerAreas).Name);
        public PersistentBool Shell_Extensions = new PersistentBool("Shell_Extensions", typeof (OptimizerAreas).Name);
        public PersistentBool Uninstall_Entries = new PersistentBool("Uninstall_Entries", typeof (OptimizerAreas).Name);

        public PersistentBool COM_and_ActiveX_errors = new PersistentBool("COM_and_ActiveX_errors",
            typeof (OptimizerAreas).Name);

        public PersistentBool ActiveX_and_COM = new PersistentBool("ActiveX_and_COM", typeof (OptimizerAreas).Name);
        public PersistentBool Shared_Dlls = new PersistentBool("Shared_Dlls", typeof (OptimizerAreas).Name);

        public PersistentBool Startup_errors = new PersistentBool("Startup_errors", typeof (OptimizerAreas).Name);
        public PersistentBool Application_Paths = new PersistentBool("Application_Paths", typeof (OptimizerAreas).Name);
        public PersistentBool Application_Settings = new PersistentBool("Application_Settings", typeof (OptimizerAreas).Name);
        public PersistentBool Startup_Items = new PersistentBool("Startup_Items", typeof (OptimizerAreas).Name);

        public PersistentBool Junk_files_errors = new PersistentBool("Junk_files_errors",
            typeof (OptimizerAreas).Name);

        public PersistentBool Junk_Files = new PersistentBool("Junk_Files", typeof (OptimizerAreas).Name);
        public PersistentBool Recent_Docs = new PersistentBool("Recent_Docs", typeof (OptimizerAreas).Name);
        public PersistentBool Shortcuts = new PersistentBool("Shortcuts", typeof (OptimizerAreas).Name);

        private OptimizerAreas()
        {
        }

        public static OptimizerAreas GetInstance()
        {
            // The first call builds the instance, which reads all eighteen flags from the settings
            // file.
            return _this ?? (_this = new OptimizerAreas());
        }

        public ScanSections GetSections()
        {
            var sections = new ScanSections();

            try
            {
                // i is the bit position: each check ORs in 2^i and then advances i, so the order
                // of these blocks fixes the bits, from ActiveX_and_COM at 1 up to
                // Uninstall_Entries at 8192; with only Fonts (i=5) and Junk_Files (i=7) on, the
                // result is 32 + 128 = 160.
                var i = 0;

                if (ActiveX_and_COM.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Application_Paths.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Application_Settings.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Explorer.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (File_Path_Reference.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Fonts.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Help_Files.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Junk_Files.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Recent_Docs.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Shared_Dlls.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Shell_Extensions.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Shortcuts.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Startup_Items.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
                if (Uninstall_Entries.Value)
                    sections |= (ScanSections) Math.Pow(2, i);
                i++;
            }
            catch
            {
            }

            // An exception is swallowed and the bits set so far are returned; with every flag off
            // the result is the value from new ScanSections().
            return sections;
        }

        public void parseJSON(string json)
        {
            // Flags are assigned one by one and each changed flag is saved at once, so if a later
            // cast throws, the earlier flags stay changed.
            var jsonObject = (JObject) JsonConvert.DeserializeObject(json);
            System_related_errors.Value = (bool) jsonObject["System_related_errors"];
            Explorer.Value = (bool) jsonObject["Explorer"];
            File_Path_Reference.Value = (bool) jsonObject["File_Path_Reference"];
            Help_Files.Value = (bool) jsonObject["Help_Files"];
            Fonts.Value = (bool) jsonObject["Fonts"];
            Shell_Extensions.Value = (bool) jsonObject["Shell_Extensions"];
            Uninstall_Entries.Value = (bool) jsonObject["Uninstall_Entries"];
            COM_and_ActiveX_errors.Value = (bool) jsonObject["COM_and_ActiveX_errors"];
            ActiveX_and_COM.Value = (bool) jsonObject["ActiveX_and_COM"];
            Shared_Dlls.Value = (bool) jsonObject["Shared_Dlls"];
            Startup_errors.Value = (bool) jsonObject["Startup_errors"];
            Application_Paths.Value = (bool) jsonObject["Application_Paths"];
            Application_Settings.Value = (bool) jsonObject["Application_Settings"];
            Startup_Items.Value = (bool) jsonObject["Startup_Items"];
            Junk_files_errors.Value = (bool) jsonObject["Junk_files_errors"];
            Junk_Files.Value = (bool) jsonObject["Junk_Files"];
            Recent_Docs.Value = (bool) jsonObject["Recent_Docs"];
            Shortcuts.Value = (bool) jsonObject["Shortcuts"];
        }

        public string toJSON()
        {
            // Serializes the public flag fields, each as an object of its own public members, so
            // every value is nested instead of appearing as a bare boolean.
            return JsonConvert.SerializeObject(this);
        }
    }
}
