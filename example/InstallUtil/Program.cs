using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using ZetafaxExchange;

namespace InstallUtil
{
    /// <summary>
    /// Does the installer host's part, as InstallUtil does: InstallUtil [/Name=Value ...] [/u]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ZetafaxExchangeInstaller installer = new ZetafaxExchangeInstaller();
            // Mono's InstallContext keeps the leading '/' in a parameter's name
            string[] commandLine = args.Select(arg => arg.TrimStart('/')).Concat(new[] { "LogToConsole=true" }).ToArray();
            installer.Context = new InstallContext(null, commandLine);

            IDictionary state = new Hashtable();
            if (commandLine.Any(arg => arg.Equals("u", StringComparison.OrdinalIgnoreCase) || arg.Equals("uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                installer.Uninstall(state);
            }
            else
            {
                installer.Install(state);
                installer.Commit(state);
            }
        }
    }
}
