/*
 * Tests both version lookups against three temporary Uninstall entries. Alpha has a name, a
 * version and the WindowsInstaller flag, Beta has only a name, and Gamma has a version without the
 * flag. Each lookup is checked for a match, a missing version or flag, and a missing product.
 */
using Microsoft.Win32;
using Xunit;

namespace EvtaNia.Tests
{
    public class VersionTests
    {
        /// <summary>
        /// The path ends in a backslash, so appending an entry name forms the subkey path.
        /// </summary>
        private const string Uninstall = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        // Writes Uninstall entries into Mono's registry, runs the check, then removes them
        private static void WithEntries(System.Action check)
        {
            using (RegistryKey alpha = Registry.LocalMachine.CreateSubKey(Uninstall + "LorvoTestAlpha"))
            using (RegistryKey beta = Registry.LocalMachine.CreateSubKey(Uninstall + "LorvoTestBeta"))
            using (RegistryKey gamma = Registry.LocalMachine.CreateSubKey(Uninstall + "LorvoTestGamma"))
            {
                alpha.SetValue("DisplayName", "LorvoTest Alpha Suite");
                alpha.SetValue("DisplayVersion", "2.3.4");
                alpha.SetValue("WindowsInstaller", 1);
                beta.SetValue("DisplayName", "LorvoTest Beta Suite");
                gamma.SetValue("DisplayName", "LorvoTest Gamma Suite");
                gamma.SetValue("DisplayVersion", "7.0");
            }
            try
            {
                // The keys are closed before the check runs and are deleted in finally even when
                // an assertion fails; passing false makes a missing key no error.
                check();
            }
            finally
            {
                foreach (string name in new[] { "LorvoTestAlpha", "LorvoTestBeta", "LorvoTestGamma" })
                {
                    Registry.LocalMachine.DeleteSubKeyTree(Uninstall + name, false);
                }
            }
        }

        [Fact]
        public void RegistryVersionOfTheMatchingEntry()
        {
            WithEntries(() =>
            {
                LorvoDor service = new LorvoDor();
                // A lower-case partial name still matches "LorvoTest Alpha Suite", so matching
                // ignores case and needs only part of the display name.
                Assert.Equal("2.3.4", service.GetSoftwareVersionRegistry("lorvotest alpha"));
                Assert.Equal("Version not found", service.GetSoftwareVersionRegistry("LorvoTest Beta"));
                Assert.Equal("Application not found.", service.GetSoftwareVersionRegistry("LorvoTest Delta"));
            });
        }

        [Fact]
        public void WmiVersionOfTheMatchingWindowsInstallerProduct()
        {
            WithEntries(() =>
            {
                LorvoDor service = new LorvoDor();
                Assert.Equal("2.3.4", service.GetSoftwareVersionWMI("LORVOTEST ALPHA"));
                // Gamma has a version but no WindowsInstaller flag, so the WMI lookup treats it
                // the same as an absent product.
                Assert.Equal("Software not found.", service.GetSoftwareVersionWMI("LorvoTest Gamma"));
                Assert.Equal("Software not found.", service.GetSoftwareVersionWMI("LorvoTest Delta"));
            });
        }
    }
}
