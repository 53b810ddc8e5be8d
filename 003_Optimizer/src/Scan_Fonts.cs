/*
 * Checks that each font registered under the Windows NT Fonts key points to an existing file. It
 * covers the native view and, on 64-bit Windows, the Wow6432Node view. Each value name is a font
 * entry and its data is a file name; absolute paths are tested as given and relative ones against
 * the Fonts folder under windir. An entry whose file is missing is recorded as a single invalid
 * value on the Fonts key.
 */
using System;
using System.Threading;
using Optimizer.Localization;
using Optimizer.Utils;
using Microsoft.Win32;

namespace Optimizer
{
    internal sealed class Scan_Fonts : BaseScanner
    {
        public override ScanSections Section
        {
            get { return ScanSections.Fonts; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_Fonts -- ScanningStarted");

                WaitHandle.WaitAny(PauseHandles);

                SetSection(Section);

                // The native view is always scanned, and the 32-bit view is read only on 64-bit
                // Windows.
                ScanFonts(false);
                if (Reg64Utils.Is64BitOS)
                    ScanFonts(true);

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_Fonts -- ScanningEnd");

                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Fonts\nScanRX");

                if (Problems == null)
                    InitializeProblemObj();

                return Problems;
            }
        }

        private void ScanFonts(bool Wow)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            try
            {
                RegistryKeyEx regKey = null;
                
                if(Wow)
                    regKey = Reg64Utils.OpenRegKey(Registry.LocalMachine, "Software\\Wow6432Node\\Microsoft\\Windows NT\\CurrentVersion\\Fonts");
                else
                    regKey = Reg64Utils.OpenRegKey(Registry.LocalMachine, "Software\\Microsoft\\Windows NT\\CurrentVersion\\Fonts");

                if (regKey == null)
                    return;

                // Relative font entries are resolved against this folder. For example, with windir
                // set to C:\Windows, arial.ttf is looked for as C:\Windows\Fonts\arial.ttf.
                string windowsFontsFolder = Environment.GetEnvironmentVariable("windir") + @"\Fonts";

                if (string.IsNullOrEmpty(windowsFontsFolder))
                    return;

                string filename;

                foreach (string fontId in regKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;

                    try
                    {
                        filename = regKey.GetValue(fontId) as string;

                        // Non-string and empty values are skipped rather than flagged.
                        if (string.IsNullOrEmpty(filename))
                            continue;

                        LastScannedObject = filename + " in " + regKey.Name;

                        if (FileUtils.IsAbsolutePath(filename))
                        {
                            if (FileUtils.FileExists(filename))
                                continue;
                        }
                        else
                        {
                            if (FileUtils.FileExists(windowsFontsFolder + @"\" + filename))
                                continue;
                        }

                        // Reached only when the file check failed. The font value is recorded, not
                        // the whole Fonts key.
                        StoreInvalidValue(Section, SStrings.strInvalid_File, regKey, fontId, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_Fonts\nFonts");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Fonts\nFontsOut");
            }
        }
    }

}
