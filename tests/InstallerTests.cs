using System;
using System.IO;
using Xunit;
using ZetafaxExchange;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZetafaxExchange.Tests
{
    /// <summary>
    /// Runs the installer through the example host against a stand-in Exchange organisation and registry
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Random folder names keep each test's organisation and registry apart, and Dispose
        /// deletes both folders recursively.
        /// </summary>
        private readonly string organisation = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string registry = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// This is the connector name the Exchange commands are expected to carry, so the
        /// assertions depend on the name of the machine running the tests.
        /// </summary>
        private readonly string connector = "Zetafax Exchange Connector " + Environment.MachineName;

        public InstallerTests()
        {
            Environment.SetEnvironmentVariable("EXCHANGE_ORG", organisation);
            Environment.SetEnvironmentVariable("REGISTRY_ROOT", registry);
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("EXCHANGE_ORG", null);
            Environment.SetEnvironmentVariable("REGISTRY_ROOT", null);
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", null);
            Directory.Delete(organisation, true);
            Directory.Delete(registry, true);
        }

        private void SetRegistryValue(string key, string valueName, string value)
        {
            // Replacing backslashes makes each key segment a nested folder, so
            // "HKEY_LOCAL_MACHINE\Software\Zetafax" with value "path" becomes the file
            // registry/HKEY_LOCAL_MACHINE/Software/Zetafax/path.
            string folder = Directory.CreateDirectory(Path.Combine(registry, key.Replace('\\', '/'))).FullName;
            // The trailing newline is written on purpose, and the reads at 421 and 422 expect the
            // value back without it.
            File.WriteAllText(Path.Combine(folder, valueName), value + "\n");
        }

        private string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Because the example host passes LogToConsole=true, the installer's log goes to
            // Console.Out and is captured here.
            Console.SetOut(log);
            try
            {
                InstallUtil.Program.Main(args);
            }
            finally
            {
                // The finally block restores the real console even when Main throws, so one
                // failing test cannot swallow the output of later tests.
                Console.SetOut(console);
            }
            return log.ToString();
        }

        private string Commands()
        {
            // This throws FileNotFoundException if no script other than Get-OfflineAddressBook has
            // run, because only those other scripts create commands.log.
            return File.ReadAllText(Path.Combine(organisation, "commands.log"));
        }

        [Fact]
        public void InstallCreatesConnectorContactAndAddressBookUpdates()
        {
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", "corp.example");
            File.WriteAllText(Path.Combine(organisation, "OfflineAddressBooks.txt"), "Default Offline Address Book\tTrue\nSales' Book\tFalse\n");
            SetRegistryValue("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\ExchangeServer\\Pickup", "path", "/srv/Exchange/Pickup");

            string log = Run("/InstallDir=/tmp/zfx");

            Assert.Contains("The 'Install' method has been called", log);
            Assert.Contains("Attempting to share folder: /srv/Exchange/Pickup", log);
            Assert.Contains("Attempting to share folder: /tmp/zfx\\drop", log);
            string commands = Commands();
            Assert.Contains("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin", commands);
            // The dashes before Name, AddressSpaces and Identity are en dashes, not hyphens, so a
            // command written with a plain hyphen would not match.
            Assert.Contains("New-foreignconnector –Name \"" + connector + "\" –AddressSpaces \"fax:*\"", commands);
            Assert.Contains("Set-foreignconnector –Identity \"" + connector + "\" –DropDirectory \"\\\\" + Environment.MachineName + "\\drop\\\"", commands);
            Assert.Contains("–OrganizationalUnit 'corp.example/Users'", commands);
            Assert.Contains("Update-OfflineAddressBook -Identity 'Default Offline Address Book'", commands);
            Assert.Contains("Update-OfflineAddressBook -Identity 'Sales'' Book'", commands);
        }

        [Fact]
        public void InstallWithoutDomainOrInstallDirTakesDefaults()
        {
            // No domain is set and no Pickup path is in the registry, so the folders at 398 and
            // 399 come from defaults, and no mail contact is created.
            string log = Run();

            Assert.Contains("Attempting to share folder: C:\\Program Files\\Microsoft\\Exchange Server\\TransportRoles\\Pickup", log);
            Assert.Contains("Attempting to share folder: C:\\Program Files\\Zetafax Exchange 2007\\drop", log);
            Assert.Contains("New-foreignconnector", Commands());
            Assert.DoesNotContain("New-MailContact", Commands());
        }

        [Fact]
        public void UninstallRemovesContactAndConnector()
        {
            string log = Run("/u");

            Assert.Contains("The 'Uninstall' method has been called", log);
            Assert.DoesNotContain("Install' method", log);
            Assert.Contains("Remove-MailContact -Identity \"Zetafax\"", Commands());
            Assert.Contains("Remove-foreignconnector –Identity \"" + connector + "\"", Commands());
        }

        [Fact]
        public void RegistryReadsValuesOrEmpty()
        {
            SetRegistryValue("HKEY_LOCAL_MACHINE\\Software\\Zetafax", "path", "C:\\Zetafax");
            SetRegistryValue("HKEY_CURRENT_USER\\Software\\Zetafax", "user", "Fax Operator");

            Assert.Equal("C:\\Zetafax", RegKeyReaderX64.GetHKLMKeyValue("Software\\Zetafax", "path"));
            Assert.Equal("Fax Operator", RegKeyReaderX64.GetHKCUKeyValue("Software\\Zetafax", "user"));
            // A missing value (423) or a missing key (424) reads as an empty string rather than
            // null.
            Assert.Equal(string.Empty, RegKeyReaderX64.GetHKLMKeyValue("Software\\Zetafax", "missing"));
            Assert.Equal(string.Empty, RegKeyReaderX64.GetHKCUKeyValue("Software\\Missing", "user"));

            // Each read closes the key it opened: the stand-in's key handles are open descriptors
            int descriptors = Directory.GetFileSystemEntries("/proc/self/fd").Length;
            for (int i = 0; i < 100; i++)
            {
                RegKeyReaderX64.GetHKLMKeyValue("Software\\Zetafax", "path");
                RegKeyReaderX64.GetHKCUKeyValue("Software\\Zetafax", "user");
            }
            // The 100 iterations make 200 reads, so if each read left one descriptor open, the
            // count would grow by at least 200. The bound of 100 leaves room for unrelated
            // descriptors the runtime opens. This check reads /proc/self/fd, so it depends on
            // Linux.
            Assert.True(Directory.GetFileSystemEntries("/proc/self/fd").Length < descriptors + 100);
        }
    }
}
