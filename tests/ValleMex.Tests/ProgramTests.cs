/*
 * Feeds argument arrays to the program's private argument parser and checks which of five bool
 * flags the returned object has set.
 */
using System.Reflection;
using ValleMex.GUI.Forms;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// Program.ProcessCommandLineArgs, the parser Main starts with.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Reaches the private static parser by reflection and returns whatever object it builds.
        /// </summary>
        private static object Parse(params string[] args)
        {
            MethodInfo parse = typeof(WebForm).Assembly.GetType("ValleMex.Program")
                .GetMethod("ProcessCommandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
            return parse.Invoke(null, new object[] { args });
        }

        private static bool Flag(object parsed, string name)
        {
            return (bool)parsed.GetType().GetField(name).GetValue(parsed);
        }

        /// <summary>
        /// expected is a comma list of the flags that must be true; all other flags must be false.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "")]
        [InlineData(new[] { "-silent" }, "SilentMode")]
        [InlineData(new[] { "-boot", "-scheduled" }, "IsLaunchOnBoot,IsScheduled")]
        [InlineData(new[] { "-dailyScan", "-silent" }, "IsDailyScan,SilentMode")]
        [InlineData(new[] { "-uninstall" }, "IsUninstall")]
        // Switches match exactly: other case or unknown words set nothing; a bad delay is ignored.
        [InlineData(new[] { "-Silent", "silent", "-delay=soon", "/x" }, "")]
        public void SwitchesSetTheirFlags(string[] args, string expected)
        {
            object parsed = Parse(args);
            // Wrapping both sides in commas matches whole names only. For example,
            // ",IsLaunchOnBoot,IsScheduled," contains ",IsScheduled,", while "" becomes ",," and
            // matches no flag.
            foreach (var name in new[] { "SilentMode", "IsUninstall", "IsLaunchOnBoot", "IsScheduled", "IsDailyScan" })
                Assert.Equal(("," + expected + ",").Contains("," + name + ","), Flag(parsed, name));
        }
    }
}
