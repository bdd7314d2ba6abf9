/*
 * Keeps the host-level SqlClient connection options as a property-grid object, moves them to and
 * from a SqlConnectionStringBuilder, and stores them in a text file. The attributes on each
 * property supply the grid's category, caption, default and help text. fromBuilder reads values
 * out of a builder, and applyTo writes back only the values that differ from their defaults, so
 * options already set in the connection string survive. AdvancedSettingsStore finds the properties
 * to persist by reflection, so a new read/write property on the settings class is saved and loaded
 * with no change to the store. Every load and save opens the file under
 * DILMConnectConfig.StorageFolder again.
 */
namespace LMEnterpriseTiers
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Windows.Forms;
    using Microsoft.Data.SqlClient;

    // .NET-side settings for a SQL connection: the host-level SqlConnectionStringBuilder options.
    // Encrypt and TrustServerCertificate live on the tier and are not duplicated here.
    public class AdvancedConnectionSettings
    {
        /// <summary>
        /// Unlike the other settings, applyTo always writes this one, so its value here replaces
        /// whatever the connection string held.
        /// </summary>
        [Category("Advanced")]
        [DisplayName("Multiple Active Result Sets")]
        [DefaultValue(true)]
        [Description("Allows more than one active result set per connection (MARS). DILM Suite applications connect with MARS enabled by default.")]
        public bool MultipleActiveResultSets { get; set; } = true;

        /// <summary>
        /// This property has no initializer, so it starts at the enum's zero value; applyTo treats
        /// Disabled as the value to skip.
        /// </summary>
        [Category("Always Encrypted")]
        [DisplayName("Column Encryption Setting")]
        [DefaultValue(SqlConnectionColumnEncryptionSetting.Disabled)]
        [Description("Enables Always Encrypted functionality for this connection.")]
        public SqlConnectionColumnEncryptionSetting ColumnEncryptionSetting { get; set; }

        [Category("Always Encrypted")]
        [DisplayName("Attestation Protocol")]
        [DefaultValue(SqlConnectionAttestationProtocol.NotSpecified)]
        [Description("Attestation protocol for Always Encrypted with secure enclaves.")]
        public SqlConnectionAttestationProtocol AttestationProtocol { get; set; }

        [Category("Always Encrypted")]
        [DisplayName("Enclave Attestation URL")]
        [DefaultValue("")]
        [Description("Enclave attestation service URL for Always Encrypted with secure enclaves.")]
        public string EnclaveAttestationUrl { get; set; } = "";

        /// <summary>
        /// The number 8000 appears three times: in the initializer, in the attribute and in the
        /// skip test in applyTo. Changing one of them without the others makes a real choice of
        /// 8000 be treated as "leave the builder alone", or the reverse.
        /// </summary>
        [Category("Advanced")]
        [DisplayName("Packet Size")]
        [DefaultValue(8000)]
        [Description("Size in bytes of the network packets used to communicate with the server.")]
        public int PacketSize { get; set; } = 8000;

        [Category("Advanced")]
        [DisplayName("Transaction Binding")]
        [DefaultValue("Implicit Unbind")]
        [Description("Connection association with an enlisted System.Transactions transaction: Implicit Unbind or Explicit Unbind.")]
        public string TransactionBinding { get; set; } = "Implicit Unbind";

        [Category("Advanced")]
        [DisplayName("Type System Version")]
        [DefaultValue("Latest")]
        [Description("SQL Server type system version the application expects.")]
        public string TypeSystemVersion { get; set; } = "Latest";

        /// <summary>
        /// Nothing in this class checks the 0-255 range in the description. applyTo passes any
        /// value other than 1 straight to the builder's setter.
        /// </summary>
        [Category("Connection Resiliency")]
        [DisplayName("Connect Retry Count")]
        [DefaultValue(1)]
        [Description("Number of reconnection attempts after an idle connection failure (0-255).")]
        public int ConnectRetryCount { get; set; } = 1;

        [Category("Connection Resiliency")]
        [DisplayName("Connect Retry Interval")]
        [DefaultValue(10)]
        [Description("Seconds between reconnection attempts (1-60).")]
        public int ConnectRetryInterval { get; set; } = 10;

        [Category("Context")]
        [DisplayName("Workstation ID")]
        [DefaultValue("")]
        [Description("Name of the workstation connecting to SQL Server. Blank = the local computer name.")]
        public string WorkstationID { get; set; } = "";

        [Category("Initialization")]
        [DisplayName("Application Intent")]
        [DefaultValue(ApplicationIntent.ReadWrite)]
        [Description("Declares the application workload type when connecting to an Always On availability group.")]
        public ApplicationIntent ApplicationIntent { get; set; }

        [Category("Initialization")]
        [DisplayName("Command Timeout")]
        [DefaultValue(30)]
        [Description("Default seconds to wait for a command to execute. 0 = no timeout.")]
        public int CommandTimeout { get; set; } = 30;

        [Category("Initialization")]
        [DisplayName("Current Language")]
        [DefaultValue("")]
        [Description("SQL Server language record name.")]
        public string CurrentLanguage { get; set; } = "";

        [Category("Replication")]
        [DisplayName("Replication")]
        [DefaultValue(false)]
        [Description("True if replication is supported using the connection.")]
        public bool Replication { get; set; }

        [Category("Security")]
        [DisplayName("Host Name In Certificate")]
        [DefaultValue("")]
        [Description("Host name expected in the server certificate when encryption is validated.")]
        public string HostNameInCertificate { get; set; } = "";

        [Category("Security")]
        [DisplayName("IP Address Preference")]
        [DefaultValue(SqlConnectionIPAddressPreference.IPv4First)]
        [Description("IP address family preference when establishing TCP connections.")]
        public SqlConnectionIPAddressPreference IPAddressPreference { get; set; }

        [Category("Security")]
        [DisplayName("Server Certificate")]
        [DefaultValue("")]
        [Description("Path to a certificate file to match against the server certificate.")]
        public string ServerCertificate { get; set; } = "";

        [Category("Source")]
        [DisplayName("Attach DB File Name")]
        [DefaultValue("")]
        [Description("Full path of an attachable primary database file.")]
        public string AttachDBFilename { get; set; } = "";

        [Category("Source")]
        [DisplayName("Failover Partner")]
        [DefaultValue("")]
        [Description("Name of the failover partner server (database mirroring).")]
        public string FailoverPartner { get; set; } = "";

        [Category("Source")]
        [DisplayName("Failover Partner SPN")]
        [DefaultValue("")]
        [Description("Service principal name of the failover partner.")]
        public string FailoverPartnerSPN { get; set; } = "";

        [Category("Source")]
        [DisplayName("Multi Subnet Failover")]
        [DefaultValue(false)]
        [Description("Enables faster failover to multi-subnet Always On availability group listeners.")]
        public bool MultiSubnetFailover { get; set; }

        [Category("Source")]
        [DisplayName("Server SPN")]
        [DefaultValue("")]
        [Description("Service principal name of the server.")]
        public string ServerSPN { get; set; } = "";

        [Category("Source")]
        [DisplayName("Transparent Network IP Resolution")]
        [DefaultValue(true)]
        [Description("Tries all resolved IP addresses of the host in parallel during connection.")]
        public bool TransparentNetworkIPResolution { get; set; } = true;

        [Category("Source")]
        [DisplayName("User Instance")]
        [DefaultValue(false)]
        [Description("Redirects the connection to a runtime-initiated user instance of SQL Server Express.")]
        public bool UserInstance { get; set; }

        [Category("Initialization")]
        [DisplayName("Connect Timeout")]
        [DefaultValue(0)]
        [Description("Seconds to wait for a connection. 0 = automatic: 30 for Windows Authentication, 90 for all other modes (interactive Entra sign-in needs the extra time).")]
        public int ConnectTimeout { get; set; }

        /// <summary>
        /// The copy is shallow, but every member is a bool, int, enum or immutable string, so the
        /// clone can be changed without affecting the original.
        /// </summary>
        public AdvancedConnectionSettings Clone()
        {
            return (AdvancedConnectionSettings)MemberwiseClone();
        }

        // SqlConnectionStringBuilder exposes every host-level setting as a settable property, so
        // the pass-through is direct property-to-property.
        internal static AdvancedConnectionSettings fromBuilder(SqlConnectionStringBuilder builder)
        {
            // Each value is read from the builder as it stands: the connection string's value
            // where it set one, otherwise the builder's own default. Strings are not trimmed.
            // ConnectTimeout is left at 0 in the result.
            return new AdvancedConnectionSettings
            {
                MultipleActiveResultSets = builder.MultipleActiveResultSets,
                ColumnEncryptionSetting = builder.ColumnEncryptionSetting,
                AttestationProtocol = builder.AttestationProtocol,
                EnclaveAttestationUrl = builder.EnclaveAttestationUrl,
                PacketSize = builder.PacketSize,
                TransactionBinding = builder.TransactionBinding,
                TypeSystemVersion = builder.TypeSystemVersion,
                ConnectRetryCount = builder.ConnectRetryCount,
                ConnectRetryInterval = builder.ConnectRetryInterval,
                WorkstationID = builder.WorkstationID,
                ApplicationIntent = builder.ApplicationIntent,
                CommandTimeout = builder.CommandTimeout,
                CurrentLanguage = builder.CurrentLanguage,
                Replication = builder.Replication,
                HostNameInCertificate = builder.HostNameInCertificate,
                IPAddressPreference = builder.IPAddressPreference,
                ServerCertificate = builder.ServerCertificate,
                AttachDBFilename = builder.AttachDBFilename,
                FailoverPartner = builder.FailoverPartner,
                FailoverPartnerSPN = builder.FailoverPartnerSPN,
                MultiSubnetFailover = builder.MultiSubnetFailover,
                ServerSPN = builder.ServerSPN,
                TransparentNetworkIPResolution = builder.TransparentNetworkIPResolution,
                UserInstance = builder.UserInstance
                // ConnectTimeout is not taken from the builder - its 0 means "wait forever".
            };
        }

        // Push the settings into the host-level builder. Defaults are skipped rather than
        // overwritten so a connection string that already set one of these wins.
        internal void applyTo(SqlConnectionStringBuilder builder)
        {
            // This runs unconditionally. For example, false here turns MARS off even when the
            // connection string said "MultipleActiveResultSets=True".
            builder.MultipleActiveResultSets = MultipleActiveResultSets;
            // Each test below compares against the same value the property starts with, and a
            // setting equal to that value leaves the builder untouched. For example, with the
            // default PacketSize of 8000 and "Packet Size=4096" in the string, the builder keeps
            // 4096.
            if (ColumnEncryptionSetting != SqlConnectionColumnEncryptionSetting.Disabled)
                builder.ColumnEncryptionSetting = ColumnEncryptionSetting;
            if (AttestationProtocol != SqlConnectionAttestationProtocol.NotSpecified)
                builder.AttestationProtocol = AttestationProtocol;
            // The string properties must not be null here, because each one is trimmed directly. A
            // whitespace-only value counts as blank and is skipped, and " x " is written as "x".
            if (EnclaveAttestationUrl.Trim() != "")
                builder.EnclaveAttestationUrl = EnclaveAttestationUrl.Trim();
            if (PacketSize != 8000)
                builder.PacketSize = PacketSize;
            // The comparison is exact and case-sensitive, so "implicit unbind" differs from the
            // default text and is passed to the builder.
            if (TransactionBinding.Trim() != "" &&
                TransactionBinding.Trim() != "Implicit Unbind")
                builder.TransactionBinding = TransactionBinding.Trim();
            if (TypeSystemVersion.Trim() != "" &&
                TypeSystemVersion.Trim() != "Latest")
                builder.TypeSystemVersion = TypeSystemVersion.Trim();
            if (ConnectRetryCount != 1)
                builder.ConnectRetryCount = ConnectRetryCount;
            if (ConnectRetryInterval != 10)
                builder.ConnectRetryInterval = ConnectRetryInterval;
            if (WorkstationID.Trim() != "")
                builder.WorkstationID = WorkstationID.Trim();
            if (ApplicationIntent != ApplicationIntent.ReadWrite)
                builder.ApplicationIntent = ApplicationIntent;
            if (CommandTimeout != 30)          // matches SqlCommand.CommandTimeout default
                builder.CommandTimeout = CommandTimeout;
            if (CurrentLanguage.Trim() != "")
                builder.CurrentLanguage = CurrentLanguage.Trim();
            // Each flag is pushed in its non-default direction only: true for Replication,
            // MultiSubnetFailover and UserInstance, and false for TransparentNetworkIPResolution.
            // A flag the connection string already turned on cannot be turned off from here.
            if (Replication)
                builder.Replication = true;
            if (HostNameInCertificate.Trim() != "")
                builder.HostNameInCertificate = HostNameInCertificate.Trim();
            if (IPAddressPreference != SqlConnectionIPAddressPreference.IPv4First)
                builder.IPAddressPreference = IPAddressPreference;
            if (ServerCertificate.Trim() != "")
                builder.ServerCertificate = ServerCertificate.Trim();
            if (AttachDBFilename.Trim() != "")
                builder.AttachDBFilename = AttachDBFilename.Trim();
            if (FailoverPartner.Trim() != "")
                builder.FailoverPartner = FailoverPartner.Trim();
            if (FailoverPartnerSPN.Trim() != "")
                builder.FailoverPartnerSPN = FailoverPartnerSPN.Trim();
            if (MultiSubnetFailover)
                builder.MultiSubnetFailover = true;
            if (ServerSPN.Trim() != "")
                builder.ServerSPN = ServerSPN.Trim();
            if (!TransparentNetworkIPResolution)
                builder.TransparentNetworkIPResolution = false;
            if (UserInstance)
                builder.UserInstance = true;
        }
    }

    // Persists the advanced settings as name=value lines in StorageFolder, keyed by property
    // name (invariant culture for numbers/bools). Properties missing from the file keep their
    // defaults, so the file can be hand-edited or replaced at any time.
    public static class AdvancedSettingsStore
    {
        private const string fileName = "AdvancedSettings.txt";

        /// <summary>
        /// The path is recomputed on every access, so a change to StorageFolder redirects the next
        /// load or save.
        /// </summary>
        private static string storePath
        {
            get { return Path.Combine(DILMConnectConfig.StorageFolder, fileName); }
        }

        // never throws - a missing or unreadable file returns defaults
        public static AdvancedConnectionSettings load()
        {
            // The result starts from the constructor defaults, and each line that parses
            // overwrites one property.
            AdvancedConnectionSettings s = new AdvancedConnectionSettings();
            string raw;
            // A missing file gives "", which splits into no lines and so returns pure defaults. A
            // read error returns defaults straight away.
            try { raw = File.Exists(storePath) ? File.ReadAllText(storePath) : ""; }
            catch (Exception) { return s; }

            Dictionary<string, PropertyInfo> props = writableProperties();
            // The text is split on '\n' alone. The '\r' left by a CRLF edit ends up at the end of
            // the value and is removed by the Trim below. RemoveEmptyEntries drops blank lines.
            foreach (string line in raw.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                // A line with no '=', or one that starts with '=', is skipped. Only the first '='
                // splits the line, so "Key=a=b" gives the value "a=b".
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                PropertyInfo prop;
                // Lookup ignores case because of the dictionary's comparer, and unknown keys are
                // ignored. If a key appears twice, the later line wins.
                if (!props.TryGetValue(key, out prop)) continue;
                try
                {
                    // The converter for each property type parses the text: enum member names for
                    // enums, "True" or "False" for bools, and invariant digits for ints. A value
                    // that fails to convert leaves that one property unchanged and does not stop
                    // the remaining lines.
                    TypeConverter conv = TypeDescriptor.GetConverter(prop.PropertyType);
                    prop.SetValue(s, conv.ConvertFromInvariantString(val), null);
                }
                catch (Exception) {}
            }
            return s;
        }

        public static void save(AdvancedConnectionSettings settings)
        {
            // A null settings object writes nothing, so the existing file is kept.
            if (settings == null) return;
            List<string> lines = new List<string>();
            // One name=value line is written per readable and writable property.
            foreach (PropertyInfo prop in writableProperties().Values)
            {
                string text;
                try
                {
                    TypeConverter conv = TypeDescriptor.GetConverter(prop.PropertyType);
                    // The invariant form used here is what load's ConvertFromInvariantString reads
                    // back, so numbers and enums round-trip regardless of the current culture.
                    text = conv.ConvertToInvariantString(prop.GetValue(settings, null));
                }
                catch (Exception) { continue; }
                // CR and LF are removed so a value cannot spill onto a second line that load would
                // read as another entry. A null result becomes an empty value.
                text = (text ?? "").Replace("\r", "").Replace("\n", "");
                lines.Add(prop.Name + "=" + text);
            }
            try
            {
                // The folder is created first, and the whole file is then replaced. Any failure is
                // swallowed, so a save that fails is silent.
                Directory.CreateDirectory(DILMConnectConfig.StorageFolder);
                File.WriteAllText(storePath, string.Join("\n", lines));
            }
            catch (Exception) {}
        }

        private static Dictionary<string, PropertyInfo> writableProperties()
        {
            // Keys are matched case-insensitively, so a hand-edited "packetsize=4096" still sets
            // PacketSize.
            Dictionary<string, PropertyInfo> props = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo prop in typeof(AdvancedConnectionSettings).GetProperties())
            {
                // Only read/write properties without parameters are kept, which excludes indexers
                // and read-only properties from both saving and loading.
                if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                    props[prop.Name] = prop;
            }
            return props;
        }
    }
}
