// Stand-in for Windows PowerShell with the Exchange 2007 Management snap-in: only the members
// that the installer calls. Scripts run against a stand-in Exchange organisation kept in the
// folder named by EXCHANGE_ORG (the current folder when unset): Get-OfflineAddressBook lists
// OfflineAddressBooks.txt (Name<TAB>IsDefault a line), every other script is appended to commands.log.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();
    }

    public class PSMemberInfoCollection<T> : Collection<T>
    {
    }

    public class PSPropertyInfo
    {
        public PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }

        public void Dispose()
        {
        }
    }

    public class CommandCollection : Collection<string>
    {
        public void AddScript(string scriptContents)
        {
            Add(scriptContents);
        }
    }

    public class Pipeline : IDisposable
    {
        public CommandCollection Commands { get; } = new CommandCollection();

        /// <summary>
        /// Runs the scripts in order and returns the output of the last one
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            string organisation = Environment.GetEnvironmentVariable("EXCHANGE_ORG") ?? Directory.GetCurrentDirectory();
            Collection<PSObject> output = new Collection<PSObject>();
            foreach (string script in Commands)
            {
                output = new Collection<PSObject>();
                string command = script.Trim().Split(' ')[0];
                if (!string.Equals(command, "Get-OfflineAddressBook", StringComparison.OrdinalIgnoreCase))
                {
                    File.AppendAllText(Path.Combine(organisation, "commands.log"), script + Environment.NewLine);
                    continue;
                }

                string books = Path.Combine(organisation, "OfflineAddressBooks.txt");
                if (!File.Exists(books))
                    continue;
                foreach (string line in File.ReadAllLines(books))
                {
                    string[] fields = line.Split('\t');
                    PSObject book = new PSObject();
                    book.Properties.Add(new PSPropertyInfo("Name", fields[0]));
                    book.Properties.Add(new PSPropertyInfo("IsDefault", fields.Length > 1 && bool.Parse(fields[1])));
                    output.Add(book);
                }
            }
            return output;
        }

        public void Dispose()
        {
        }
    }
}
