using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace LMEnterpriseTiers
{
    internal static class ServerBrowser
    {
        // SQL Server instances registered on this machine, from the registry (both 64 and 32 bit
        // views, since an installation under WOW64 writes to the 32 bit hive only) plus SQL
        // Server Express LocalDB.
        internal static List<string> getLocalServers()
        {
            // Sorted and case-insensitive so the same instance from both registry views or in
            // different casing appears once.
            SortedSet<string> servers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    // Each view is opened separately; a failure in one view is swallowed and the
                    // other view is still read.
                    using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        using (RegistryKey instances = local.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                        {
                            if (instances != null)
                            {
                                foreach (string name in instances.GetValueNames())
                                {
                                    // The value name is the instance name; its value is an internal InstanceId.
                                    servers.Add(string.Equals(name, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                                        ? Environment.MachineName
                                        : Environment.MachineName + "\\" + name);
                                }
                            }
                        }
                    }

                    using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        using (RegistryKey localDb = local.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions"))
                        {
                            // Any installed LocalDB version provides the automatic MSSQLLocalDB
                            // instance, so the subkey count alone is checked.
                            if (localDb != null && localDb.GetSubKeyNames().Length > 0)
                            {
                                servers.Add(@"(localdb)\MSSQLLocalDB");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return servers.ToList();
        }

        // Instances announced on the local network through the SQL Server Browser broadcast;
        // reaches SQL Server hosts that are not in the local registry.
        internal static List<string> getNetworkServers()
        {
            SortedSet<string> servers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // This broadcast waits for replies and can take several seconds; results depend on
                // which hosts answer.
                DataTable instances = SqlDataSourceEnumerator.Instance.GetDataSources();
                foreach (DataRow row in instances.Rows)
                {
                    string machine = Convert.ToString(row["ServerName"]).Trim();
                    if (machine == "")
                    {
                        continue;
                    }
                    // InstanceName is blank for default instances, which then use the machine name
                    // alone.
                    string instance = instances.Columns.Contains("InstanceName")
                        ? Convert.ToString(row["InstanceName"]).Trim()
                        : "";
                    servers.Add(instance != "" ? machine + "\\" + instance : machine);
                }
            }
            catch (Exception)
            {
                // The instance browser can be blocked by firewall or policy; caller still has
                // local registry results and the typed value.
            }
            return servers.ToList();
        }

        // Server entries saved by SQL Server Management Studio's registered servers list.
        internal static List<string> getRegisteredServers()
        {
            SortedSet<string> servers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in registeredServerStoreCandidates())
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    XDocument xml = XDocument.Load(path);
                    // Matched by local name only, so ServerName elements in any XML namespace are
                    // collected.
                    foreach (XElement element in xml.Descendants().Where(e => e.Name.LocalName == "ServerName"))
                    {
                        string value = element.Value.Trim();
                        if (value != "")
                        {
                            servers.Add(value);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return servers.ToList();
        }

        // RegSrvr.xml lives in the per-user SSMS folder, whose versioned subfolders (18.0, 19.0,
        // 20.0...) change with every SSMS release, so check the base folder and any per-version
        // subfolders that exist.
        private static IEnumerable<string> registeredServerStoreCandidates()
        {
            List<string> candidates = new List<string>();
            string ssms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft\\SQL Server Management Studio");
            // The base-folder path is always tried; missing files are skipped by the caller.
            candidates.Add(Path.Combine(ssms, "RegSrvr.xml"));
            try
            {
                if (Directory.Exists(ssms))
                {
                    candidates.AddRange(Directory.GetDirectories(ssms)
                        .Select(folder => Path.Combine(folder, "RegSrvr.xml")));
                }
            }
            catch (Exception)
            {
            }
            return candidates;
        }
    }
}
