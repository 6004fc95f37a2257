/*
 * Installer hook that links Exchange to a fax system on the local server when the setup package
 * runs. Install shares the Exchange pickup folder and a drop folder under the install directory.
 * It then builds one PowerShell pipeline that loads the Exchange snap-in, creates a foreign
 * connector for fax:* addresses whose drop directory is the UNC path of the new drop share, adds a
 * mail contact when the machine is in a domain, and updates each offline address book. Uninstall
 * removes the contact and the connector by the same names. Install and Uninstall catch and log
 * every exception through the installer context, so these steps never fail the setup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Management;
using System.Configuration.Install;
using System.IO.Compression;
using System.Windows.Forms;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZetafaxExchange
{
    /// <summary>
    /// The Zetafax Exchange installer class
    /// Installs the Zetafax Exchange link between Exchange and Zetafax     
    /// </summary>
    [RunInstaller(true)]
    public class ZetafaxExchangeInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Registry subkey under HKLM whose path value holds the Exchange pickup folder. The
        /// defaults below are used when the registry read, or the InstallDir parameter, gives
        /// nothing.
        /// </summary>
        private const string ExchangeRegKey = "Software\\Microsoft\\ExchangeServer\\Pickup";
        private const string DefaultDropLocation = "C:\\Program Files\\Zetafax Exchange 2007\\drop";
        private const string DefaultPickupLocation = "C:\\Program Files\\Microsoft\\Exchange Server\\TransportRoles\\Pickup";

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                // The base call runs first. If it throws, the catch below logs the error and none
                // of the sharing or Exchange steps run.
                base.Install(stateSaver);

                Context.LogMessage("ZetafaxExchangeInstall: The 'Install' method has been called");

                //Share pickup folder
                string pickupFolder = GetPickupFolder();
                string dropFolder = GetDropFolder();
                // The share names pickup and drop are fixed. The drop name must match the one used
                // in fullDropFolder below, because the connector writes to that share.
                ShareFolder(pickupFolder, "pickup", "Zetafax Exchange Pickup Folder");

                //Share drop folder
                ShareFolder(dropFolder, "drop", "Zetafax Exchange Drop Folder");

                //Create the Powershell runspace
                using Runspace runspace = RunspaceFactory.CreateRunspace();
                // One runspace and one pipeline carry all the Exchange commands. The script lines
                // are only queued here, and nothing runs until Invoke.
                runspace.Open();

                using ( Pipeline pipeline = runspace.CreatePipeline())
                {
                    //Load the Exchange 2007 snapin
                    pipeline.Commands.AddScript("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin");

                    //Create the Exchange 2007 Zetafax Connector
                    pipeline.Commands.AddScript(String.Format("New-foreignconnector –Name \"Zetafax Exchange Connector {0}\" –AddressSpaces \"fax:*\"", SystemInformation.ComputerName));
                    
                    //Set the drop directory location (e.g. \\SERVER\drop\)
                    string fullDropFolder = String.Format("\\\\{0}\\{1}\\", SystemInformation.ComputerName, "drop");
                    // For a computer named SRV1 the drop directory is \\SRV1\drop\, the share
                    // created above. The connector name ends in the computer name, and Uninstall
                    // later removes the connector by that same identity.
                    pipeline.Commands.AddScript(String.Format("Set-foreignconnector –Identity \"Zetafax Exchange Connector {0}\" –DropDirectory \"{1}\" –DropDirectoryQuota 100MB", SystemInformation.ComputerName, fullDropFolder));

                    //Create Exchange custom recipient (e.g. FAX:+123456789)
                    string domainName = GetDomainName();
                    // The contact is created only on a domain member. For domain corp.example.com
                    // the organizational unit argument becomes 'corp.example.com/Users', quoted so
                    // the domain text stays inside one script string.
                    if (domainName != string.Empty )
                        pipeline.Commands.AddScript(String.Format("New-MailContact –Name \"Zetafax\" –ExternalEmailAddress \"FAX:*\"  –Alias \"Zetafax\" –OrganizationalUnit {0} -DisplayName \"Zetafax\" –FirstName \"Zetafax\"", QuotePowerShell(domainName + "/Users")));                    

                    //Update offline address books on Exchange 2007 Server
                    List<string> offlineAddressBooks = GetAddressBookList();                    
                    // GetAddressBookList runs in its own runspace now, before this pipeline is
                    // invoked. An exception there skips Invoke entirely and is only logged.
                    if (offlineAddressBooks.Count > 0)
                    {
                        foreach (string addressBook in offlineAddressBooks)
                        {
                            pipeline.Commands.AddScript(String.Format("Update-OfflineAddressBook -Identity {0}", QuotePowerShell(addressBook)));
                        }
                    }
                        
                    // Runs the queued scripts in order, with the snap-in loaded first so the later
                    // cmdlets resolve. The output is discarded, and an exception thrown from here
                    // is logged by the catch below.
                    pipeline.Invoke();
                }

                // Close is explicit here. The using declaration still disposes the runspace when
                // the try block exits, including when an exception is thrown.
                runspace.Close();
            }
            catch (Exception ex)
            {
                Context.LogMessage(String.Format("ZetafaxExchangeInstall: {0}", ex.Message));
            }

        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            try
            {
                // As in Install, a failure at any step is only logged, and the removals after that
                // step do not run.
                base.Uninstall(savedState);

                Context.LogMessage("ZetafaxExchangeUninstall: The 'Uninstall' method has been called");                

                //Create the Powershell runspace
                using Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();

                using (Pipeline pipeline = runspace.CreatePipeline())
                {
                    //Load the Exchange 2007 snapin
                    pipeline.Commands.AddScript("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin");
                    
                    //Remove custom recipient
                    pipeline.Commands.AddScript("Remove-MailContact -Identity \"Zetafax\" -Confirm:$False");

                    //Remove connector
                    pipeline.Commands.AddScript(String.Format("Remove-foreignconnector –Identity \"Zetafax Exchange Connector {0}\" -Confirm:$False", SystemInformation.ComputerName, Context.Parameters["drop"]));                    

                    // -Confirm:$False on both removals stops the cmdlets from asking for
                    // confirmation in this non-interactive runspace. The contact and connector
                    // names must stay identical to the ones Install creates.
                    pipeline.Invoke();
                }

                runspace.Close();
            }
            catch (Exception ex)
            {
                Context.LogMessage(String.Format("ZetafaxExchangeUninstall: {0}", ex.Message));
            }

        }

        /// <summary>
        /// Wraps a value in PowerShell single quotes. It doubles the apostrophe and the four
        /// Unicode single-quote marks that PowerShell also accepts as quote delimiters, so a'b
        /// becomes 'a''b' and null becomes ''.
        /// </summary>
        private static string QuotePowerShell(string value)
        {
            string text = (value ?? string.Empty).Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
            return "'" + text + "'";
        }

        private string GetDropFolder()
        {
            try
            {
                // Context.Parameters returns null for a missing InstallDir, so TrimEnd throws and
                // the catch falls back to the default. Trailing backslashes are trimmed, so
                // C:\Apps\Fax\ becomes C:\Apps\Fax\drop.
                return Context.Parameters["InstallDir"].TrimEnd(new char[] { '\\' }) + "\\drop";
            }
            catch (Exception ex)
            {
                Context.LogMessage("ZetafaxExchangeInstall: " + ex.Message);
            }

            return DefaultDropLocation;
        }
   
        /// <summary>
        /// Gets the Exchange 2007 Transport Pickup folder (e.g. C:\Program Files\Microsoft\Exchange Server\TransportRoles\Pickup )
        /// </summary>
        private string GetPickupFolder()
        {
            try
            {                
                // Reads the path value through the 64-bit registry view. An empty string means the
                // key or value could not be read, so the default is used.
                string value = RegKeyReaderX64.GetHKLMKeyValue(ExchangeRegKey, "path");
                if ( value != string.Empty )
                {
                    return value;
                }

                Context.LogMessage("ZetafaxExchangeInstall: Could not read registry key");
            }
            catch (Exception ex)
            {
                Context.LogMessage("ZetafaxExchangeInstall: Error reading registry key");
                Context.LogMessage("ZetafaxExchangeInstall: " + ex.Message);
            }

            return DefaultPickupLocation;
            
        }
                       
        /// <summary>
        /// Grants Everyone full control in three steps: an inheritable NTFS rule on the folder, a
        /// Win32_Share Create call for the disk share, then SetShareInfo to replace the share's own
        /// permissions. Any exception is logged and swallowed, so Install moves on. A non-zero
        /// Create result is only logged, and the permission step still runs against whatever share
        /// has that name.
        /// </summary>
        private void ShareFolder(string path, string name, string description)
        {
            try
            {
                Context.LogMessage("ZetafaxExchangeInstall: Attempting to share folder: " + path);

                DirectoryInfo directory = new DirectoryInfo(path);

                //Add everyone with full control                
                DirectorySecurity sec = directory.GetAccessControl();                
                // With InheritOnly, this rule applies to the subfolders and files the folder
                // contains, not to the folder's own entry. SetAccessControl then writes the change
                // back.
                sec.AddAccessRule(new FileSystemAccessRule("everyone", FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                directory.SetAccessControl(sec);

                ManagementClass shareClass = new ManagementClass("Win32_Share");
                ManagementBaseObject inParams = shareClass.GetMethodParameters("Create");
                inParams["Description"] = description;
                inParams["Name"] = name;
                inParams["Path"] = path;
                // Type 0 requests a disk drive share. A null Access leaves the share with default
                // share permissions until SetShareInfo below replaces them.
                inParams["Type"] = 0x0;                
                inParams["Access"] = null;

                ManagementBaseObject result = shareClass.InvokeMethod("Create", inParams,null);
                // ReturnValue is the WMI method's uint32 status, and 0 means success. The method
                // continues to the permission step on either outcome.
                if ((uint)result.Properties["ReturnValue"].Value != 0)
                {
                    Context.LogMessage("ZetafaxExchangeInstall: Error sharing folder: " + name + result.Properties["ReturnValue"].Value.ToString());
                }
                else
                {
                    Context.LogMessage("ZetafaxExchangeInstall: Successfully shared folder: " + name);
                }

                //Ensure share access is set to everyone, full
                NTAccount everyone = new NTAccount("Everyone");
                // The trustee needs the binary SID, so the account name is translated and copied
                // into a byte array sized to the SID's own length.
                SecurityIdentifier sid = (SecurityIdentifier)everyone.Translate(typeof(SecurityIdentifier));
                byte[] sidArray = new byte[sid.BinaryLength];
                sid.GetBinaryForm(sidArray, 0);

                ManagementObject trustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
                trustee["Name"] = "Everyone";
                trustee["SID"] = sidArray;
                
                ManagementObject ace = new ManagementClass(new ManagementPath("Win32_Ace"), null);
                ace["AccessMask"] = (int)FileSystemRights.FullControl;
                // The share ACE carries the object and container inherit flags. Its access mask
                // reuses the numeric value of FileSystemRights.FullControl.
                ace["AceFlags"] = AceFlags.ObjectInherit | AceFlags.ContainerInherit; 
                ace["AceType"] = AceType.AccessAllowed;
                ace["Trustee"] = trustee;
                
                ManagementObject securityDescriptor = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
                // DiscretionaryAclPresent marks the DACL set below as the one to apply. That DACL
                // holds exactly one entry: Everyone with full control.
                securityDescriptor["ControlFlags"] = (int)ControlFlags.DiscretionaryAclPresent; 
                securityDescriptor["DACL"] = new object[] { ace };
                
                ManagementClass win32Share = new ManagementClass("Win32_Share");
                ManagementObject share = new ManagementObject(win32Share.Path + ".Name='" + name + "'");
                // The object path selects the share by the name just created. The arguments are
                // the maximum connection count (set to Int32.MaxValue), the description and the
                // new security descriptor.
                share.InvokeMethod("SetShareInfo", new object[] { Int32.MaxValue, description, securityDescriptor });
            }
            catch (Exception ex)
            {
                Context.LogMessage("ZetafaxExchangeInstall: Error sharing folder: " + name);
                Context.LogMessage(ex.Message);
            }
        }

        /// <summary>
        /// Queries WMI Win32_ComputerSystem and returns the Domain of the first instance that
        /// reports PartOfDomain as true. A workgroup machine or a null flag gives an empty string,
        /// which makes Install skip the contact.
        /// </summary>
        private string GetDomainName()
        {
            SelectQuery query = new SelectQuery("Win32_ComputerSystem");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject computerSystem in searcher.Get())
                {
                    if (computerSystem["partofdomain"] != null)
                    {
                        if ((bool)computerSystem["partofdomain"])
                        {
                            return computerSystem["domain"].ToString();                            
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs Get-OfflineAddressBook in a separate runspace with the Exchange snap-in and returns
        /// one entry per returned object, holding its Name property as text. An object without a
        /// Name property adds an empty string. Nothing is caught here, so a failure reaches the
        /// catch in Install.
        /// </summary>
        private List<string> GetAddressBookList()
        {
            List<string> list = new List<string>();

            //Create the Powershell runspace
            using Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();

            using ( Pipeline pipeline = runspace.CreatePipeline() )
            {
                //Load the Exchange 2007 snapin
                pipeline.Commands.AddScript("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin");

                //Get off-liner address book names. Addresses book also contains multiple properties:
                //See http://technet.microsoft.com/en-us/library/bd55605f-32fd-4cfd-9995-e8227166116f.aspx
                pipeline.Commands.AddScript("Get-OfflineAddressBook");

                Collection<PSObject> collection = pipeline.Invoke();
                foreach (PSObject obj in collection)
                {
                    string name = string.Empty;

                    PSMemberInfoCollection<PSPropertyInfo> results = obj.Properties;
                    foreach (PSPropertyInfo res in results)
                    {
                        switch (res.Name)
                        {
                            default:
                                break;
                            case "IsDefault":
                                bool defaultValue = Convert.ToBoolean(res.Value);                                
                                break;
                            case "Name":
                                name = Convert.ToString(res.Value);
                                break;
                        }

                        
                    }

                    list.Add(name);
                }                
            }

            runspace.Close();

            return list;
        }

        /// <summary>
        /// Runs the same query as GetAddressBookList, but returns the Name of the first address
        /// book whose IsDefault is true, or an empty string when there is none. Both properties are
        /// read before the check, so their order in the property list does not matter.
        /// </summary>
        private string GetDefaultAddressBook()
        {
            string value = string.Empty;
            
            //Create the Powershell runspace
            using Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();

            using (Pipeline pipeline = runspace.CreatePipeline())
            {
                //Load the Exchange 2007 snapin
                pipeline.Commands.AddScript("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin");

                //Get off-liner address book names. Addresses book also contains multiple properties:
                //See http://technet.microsoft.com/en-us/library/bd55605f-32fd-4cfd-9995-e8227166116f.aspx
                pipeline.Commands.AddScript("Get-OfflineAddressBook");

                Collection<PSObject> collection = pipeline.Invoke();
                foreach (PSObject obj in collection)
                {
                    string name = string.Empty;
                    bool isDefault = false;

                    PSMemberInfoCollection<PSPropertyInfo> results = obj.Properties;
                    foreach (PSPropertyInfo res in results)
                    {
                        switch (res.Name)
                        {
                            default:
                                break;
                            case "IsDefault":
                                isDefault = Convert.ToBoolean(res.Value);
                                break;
                            case "Name":
                                name = Convert.ToString(res.Value);
                                break;
                        }
                    }

                    if (isDefault)
                    {
                        value = name;
                        break;
                    }
                }
            }

            runspace.Close();
            
            return value;
        }

        /// <summary>
        /// Writes each pipeline output object's ToString to the installer log, one line per object,
        /// with the install prefix.
        /// </summary>
        private void Log(Collection<PSObject> collection)
        {
            foreach (PSObject obj in collection)
            {
                Context.LogMessage(String.Format("ZetafaxExchangeInstall: {0}", obj.ToString()));
            }
        }
        
    }
}
