/*
 * ProgramFilesx86 returns the ProgramFiles(x86) variable in a 64-bit process or a WOW64 one, and
 * the ProgramFiles variable otherwise.
 */
using System;

namespace Optimizer.Utils
{
    class Optimization
    {
        public static string ProgramFilesx86()
        {
            if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }
    }
}
