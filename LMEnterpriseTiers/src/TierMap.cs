using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace LMEnterpriseTiers
{
    /// <summary>
    /// Builds the SQL Server objects under a connection-tier mapping database's lm schema: the connectionTier
    /// table (one row per mapped server) and the schemaVersion table (one row per schema change - its highest
    /// versionNumber is the database version). Every statement is idempotent, so Create / Upgrade Database can
    /// always be re-run to reach the desired schema.
    /// </summary>
    public class TierMap
    {
        /// <summary>The current schema version provisionAsync() lands on.</summary>
        public const string CurrentSchemaVersion = "1.1";

        /// <summary>
        /// Points at the mapping database itself; the static builders below are used to produce it
        /// and to reach master when the database does not exist yet.
        /// </summary>
        private readonly string connectionString;   // ADO.NET connection string for the mapping database

        // -- Idempotent DDL ---------------------------------------------------

        private const string ddlSchema = @"
IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = 'lm')
    EXEC('CREATE SCHEMA lm');
";

        /// <summary>
        /// The unique constraint on tierLabel makes saveAsync throw a SqlException when two tiers
        /// share a label; loadAsync relies on labels being distinct for its ORDER BY to list each
        /// tier once.
        /// </summary>
        private const string ddlConnectionTier = @"
IF NOT EXISTS (SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id
               WHERE s.name = 'lm' AND t.name = 'connectionTier')
BEGIN
    CREATE TABLE lm.connectionTier (
        connectionTierId       INT IDENTITY(1,1) NOT NULL,
        tierLabel              NVARCHAR(128)  NOT NULL,
        serverName             NVARCHAR(128)  NOT NULL,
        initialCatalog         NVARCHAR(128)  NOT NULL CONSTRAINT DF_connectionTier_initialCatalog DEFAULT (N'SSISDB'),
        authMode               NVARCHAR(40)   NOT NULL CONSTRAINT DF_connectionTier_authMode DEFAULT (N'WindowsAuth'),
        encryptOption          NVARCHAR(20)   NOT NULL CONSTRAINT DF_connectionTier_encryptOption DEFAULT (N'Mandatory'),
        trustServerCertificate BIT            NOT NULL CONSTRAINT DF_connectionTier_trustServerCertificate DEFAULT (1),
        userName               NVARCHAR(128)  NULL,
        tierDescription        NVARCHAR(400)  NULL,
        createdAt              DATETIMEOFFSET(3) NOT NULL CONSTRAINT DF_connectionTier_createdAt DEFAULT (SYSDATETIMEOFFSET()),
        updatedAt              DATETIMEOFFSET(3) NULL,
        connectionString       NVARCHAR(MAX)  NULL,
        CONSTRAINT PK_connectionTier PRIMARY KEY CLUSTERED (connectionTierId),
        CONSTRAINT UQ_connectionTier_tierLabel UNIQUE (tierLabel)
    );
END;
";

        // Column added after the first 1.0-era mapping databases were deployed
        // (custom full connection strings).
        private const string ddlConnectionTierUpgrade_1_1 = @"
IF COL_LENGTH(N'lm.connectionTier', N'connectionString') IS NULL
    ALTER TABLE lm.connectionTier ADD connectionString NVARCHAR(MAX) NULL;
";

        /// <summary>
        /// versionNumber is VARCHAR, so MAX compares text rather than numbers: "1.10" sorts below
        /// "1.9". Keep version strings comparable as text when adding new ones.
        /// </summary>
        private const string ddlSchemaVersion = @"
IF NOT EXISTS (SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id
               WHERE s.name = 'lm' AND t.name = 'schemaVersion')
BEGIN
    CREATE TABLE lm.schemaVersion (
        schemaVersionId INT IDENTITY(1,1) NOT NULL,
        versionNumber   VARCHAR(20)    NOT NULL,
        versionNotes    VARCHAR(400)   NULL,
        createdAt       DATETIMEOFFSET(3) NOT NULL CONSTRAINT DF_schemaVersion_createdAt DEFAULT (SYSDATETIMEOFFSET()),
        CONSTRAINT PK_schemaVersion PRIMARY KEY CLUSTERED (schemaVersionId)
    );
END;
";

        // Records the version-history row provisioning lands on: IF NOT EXISTS on the
        // versionNumber, so Create / Upgrade Database can be re-run.
        private const string sqlVersionUpsert = @"
IF NOT EXISTS (SELECT 1 FROM lm.schemaVersion WHERE versionNumber = @versionNumber)
    INSERT lm.schemaVersion (versionNumber, versionNotes) VALUES (@versionNumber, @versionNotes);
";

        public TierMap(string connectionString)
        {
            // A blank or whitespace-only string is rejected here, so every later method can open a
            // connection without re-checking it.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("connectionString cannot be null or empty.");

            this.connectionString = connectionString;
        }

        // Caches the connectionString column check per TierMap instance; provisionAsync() resets it.
        private bool? connectionStringColumnExists;

        // -- Connection building (login mode aware) -----------------------------

        /// <summary>True when the mode uses an explicit user name + password.</summary>
        public static bool requiresPassword(AuthMode mode) =>
            mode == AuthMode.SqlAuth
            || mode == AuthMode.EntraPassword
            || mode == AuthMode.EntraServicePrincipal;

        /// <summary>Builds an ADO.NET connection string from explicit settings, using the password held in
        /// TierMapSession.Password for any mode that needs a secret. A blank Database or the reserved
        /// default keyword (see DILMConnectConfig.isDefaultDatabase) leaves the initial catalog unset.</summary>
        public static string buildConnectionString(TierMapSettings settings)
        {
            // Null and surrounding whitespace are normalised before the default-keyword test, so "
            // " and null both leave the initial catalog unset.
            string initialCatalog = (settings.Database ?? "").Trim();
            return buildConnectionString(settings, DILMConnectConfig.isDefaultDatabase(initialCatalog) ? "" : initialCatalog);
        }

        /// <summary>Same as <see cref="buildConnectionString(TierMapSettings)"/> but always targets the
        /// server's master database rather than the settings' Database.</summary>
        public static string buildMasterConnectionString(TierMapSettings settings)
        {
            // Used for existence checks and CREATE DATABASE, which must run while the target
            // database may not exist yet.
            return buildConnectionString(settings, "master");
        }

        private static string buildConnectionString(TierMapSettings settings, string initialCatalog)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // A 15-second connect timeout applies to every built connection; the raw-string path
            // in buildTierConnectionString keeps whatever timeout that string carries.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource      = (settings.Server ?? "").Trim(),
                ApplicationName = DILMConnectConfig.ApplicationName,
                ConnectTimeout  = 15
            };

            // An empty catalog is left off entirely so the login's default database is used
            // instead of an explicit blank name.
            if (initialCatalog != "")
                builder.InitialCatalog = initialCatalog;

            // Any enum value other than Optional or Strict falls back to Mandatory, so an unknown
            // value never weakens encryption.
            switch (settings.Encrypt)
            {
                case EncryptOption.Optional: builder.Encrypt = SqlConnectionEncryptOption.Optional; break;
                case EncryptOption.Strict:   builder.Encrypt = SqlConnectionEncryptOption.Strict;   break;
                default:                     builder.Encrypt = SqlConnectionEncryptOption.Mandatory; break;
            }

            // TrustServerCertificate is meaningless (and rejected) with Encrypt=Strict (TDS 8.0).
            builder.TrustServerCertificate = settings.Encrypt != EncryptOption.Strict
                                             && settings.TrustServerCertificate;

            string user   = (settings.UserName ?? "").Trim();
            // The secret is read from the session at call time, so the same settings object yields
            // different strings before and after a password is entered.
            string secret = TierMapSession.Password ?? "";

            // Each branch sets only the keywords its mode accepts; for example, EntraMfa sets a
            // user but never a password, and EntraIntegrated sets neither.
            switch (settings.AuthMode)
            {
                case AuthMode.SqlAuth:
                    builder.UserID   = user;
                    builder.Password = secret;
                    break;

                case AuthMode.EntraPassword:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                    builder.UserID   = user;
                    builder.Password = secret;
                    break;

                case AuthMode.EntraIntegrated:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                    break;

                case AuthMode.EntraMfa:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                    builder.UserID = user;
                    break;

                case AuthMode.EntraManagedIdentity:
                    // Blank user = system-assigned managed identity; otherwise the user name is a client id.
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryManagedIdentity;
                    if (user != "")
                        builder.UserID = user;
                    break;

                case AuthMode.EntraServicePrincipal:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal;
                    builder.UserID   = user;   // app (client) id
                    builder.Password = secret; // client secret
                    break;

                case AuthMode.EntraDefault:
                    // Optional user name scopes the default chain to a specific identity;
                    // blank keeps the chain's natural selection.
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
                    if (user != "")
                        builder.UserID = user;
                    break;

                // Any unrecognised mode is treated as Windows sign-in, matching parseAuthMode's
                // fallback.
                default: // WindowsAuth
                    builder.IntegratedSecurity = true;
                    break;
            }

            return builder.ConnectionString;
        }

        /// <summary>Keeps only the secretless clauses of a raw ADO.NET connection string: Password and any
        /// Persist Security Info clause are removed, everything else flows through unchanged.
        /// Returns "" for blank input. Throws ArgumentException from SqlConnectionStringBuilder if the
        /// string isn't parseable as a SQL Server connection string.</summary>
        public static string stripSecrets(string rawConnectionString)
        {
            // Whitespace-only input returns "" rather than throwing, which saveAsync then stores
            // as NULL.
            if (string.IsNullOrWhiteSpace(rawConnectionString))
                return "";
            var builder = new SqlConnectionStringBuilder(rawConnectionString);
            // Remove matches synonyms too, so "PWD" in the raw string is dropped as well as
            // "Password".
            builder.Remove("Password");
            builder.Remove("Persist Security Info");
            return builder.ConnectionString;
        }

        /// <summary>Builds a full ADO.NET connection string for one specific tier mapping
        /// (<see cref="ConnectionTier"/>), using the right credential for its auth mode:
        /// <list type="bullet">
        ///   <item>If tier.ConnectionString is non-blank and parseable, it is used directly, with its
        ///   Password set to <paramref name="secret"/> when the auth mode requires one. ApplicationName is
        ///   forced to <see cref="DILMConnectConfig.ApplicationName"/>.</item>
        ///   <item>Otherwise the string is composed from the tier's flat columns (server, catalog,
        ///   encrypt, trust, auth mode) plus <paramref name="secret"/> when the auth mode requires one.</item>
        /// </list></summary>
        public static string buildTierConnectionString(ConnectionTier tier, string secret)
        {
            if (tier == null)
                throw new ArgumentNullException(nameof(tier));

            // A stored full connection string takes priority over the flat columns; the columns
            // are only used when it is blank or fails to parse.
            string raw = (tier.ConnectionString ?? "").Trim();
            if (raw != "")
            {
                try
                {
                    var parsed = new SqlConnectionStringBuilder(raw);
                    parsed.ApplicationName = DILMConnectConfig.ApplicationName;
                    // The stored string never holds a password (saveAsync strips it), so the
                    // secret is injected here only for modes that need one; other modes keep no
                    // password at all.
                    if (requiresPassword(tier.AuthMode))
                        parsed.Password = secret ?? "";
                    return parsed.ConnectionString;
                }
                catch (ArgumentException)
                {
                    // Unparseable value - fall through and compose from the structured fields below.
                }
            }

            var builder = new SqlConnectionStringBuilder
            {
                DataSource      = (tier.ServerName ?? "").Trim(),
                ApplicationName = DILMConnectConfig.ApplicationName,
                ConnectTimeout  = 15
            };

            string initialCatalog = (tier.InitialCatalog ?? "").Trim();
            // As on the settings path, the reserved default keyword stored in the column leaves the
            // catalog unset, so the login's default database is used.
            if (initialCatalog != "" && !DILMConnectConfig.isDefaultDatabase(initialCatalog))
                builder.InitialCatalog = initialCatalog;

            switch (tier.Encrypt)
            {
                case EncryptOption.Optional: builder.Encrypt = SqlConnectionEncryptOption.Optional; break;
                case EncryptOption.Strict:   builder.Encrypt = SqlConnectionEncryptOption.Strict;   break;
                default:                     builder.Encrypt = SqlConnectionEncryptOption.Mandatory; break;
            }

            // TrustServerCertificate is meaningless (and rejected) with Encrypt=Strict (TDS 8.0).
            builder.TrustServerCertificate = tier.Encrypt != EncryptOption.Strict
                                             && tier.TrustServerCertificate;

            string user = (tier.UserName ?? "").Trim();
            string pw   = secret ?? "";

            switch (tier.AuthMode)
            {
                case AuthMode.SqlAuth:
                    builder.UserID   = user;
                    builder.Password = pw;
                    break;

                case AuthMode.EntraPassword:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                    builder.UserID   = user;
                    builder.Password = pw;
                    break;

                case AuthMode.EntraIntegrated:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                    break;

                case AuthMode.EntraMfa:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                    builder.UserID = user;
                    break;

                case AuthMode.EntraManagedIdentity:
                    // Blank user = system-assigned managed identity; otherwise the user name is a client id.
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryManagedIdentity;
                    if (user != "")
                        builder.UserID = user;
                    break;

                case AuthMode.EntraServicePrincipal:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal;
                    builder.UserID   = user;   // app (client) id
                    builder.Password = pw;     // client secret
                    break;

                case AuthMode.EntraDefault:
                    // Optional user name scopes the default chain to a specific identity;
                    // blank keeps the chain's natural selection.
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
                    if (user != "")
                        builder.UserID = user;
                    break;

                default: // WindowsAuth
                    builder.IntegratedSecurity = true;
                    break;
            }

            return builder.ConnectionString;
        }

        // -- Database existence / creation (for the create-database dialog) -----

        /// <summary>True when a database with the given name exists on the server the settings point at.</summary>
        public static async Task<bool> databaseExistsAsync(TierMapSettings settings)
        {
            using (var connection = new SqlConnection(buildMasterConnectionString(settings)))
            {
                await connection.OpenAsync();
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE [name] = @name", connection))
                {
                    // The name is passed as a parameter and compared against sys.databases, so no
                    // quoting is needed here.
                    cmd.Parameters.AddWithValue("@name", (settings.Database ?? "").Trim());
                    return (int)await cmd.ExecuteScalarAsync() > 0;
                }
            }
        }

        /// <summary>Creates the database the settings name, via the master-database connection.
        /// QUOTENAME handles any characters in the database name safely.</summary>
        public static async Task createDatabaseAsync(TierMapSettings settings)
        {
            using (var connection = new SqlConnection(buildMasterConnectionString(settings)))
            {
                await connection.OpenAsync();
                // CREATE DATABASE cannot take a parameter for its name, so the statement is built
                // server-side with QUOTENAME around the parameter value; a name of "a]b" becomes
                // [a]]b].
                using (var cmd = new SqlCommand(
                    "DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name); EXEC(@sql);", connection))
                {
                    cmd.Parameters.AddWithValue("@name", (settings.Database ?? "").Trim());
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // -- Provision --

        /// <summary>Creates the lm schema, the connectionTier table, and the schemaVersion table in the connected
        /// database (each idempotent), adds the connectionString column to an already-provisioned 1.0
        /// connectionTier table, and records the schema version history row. Safe to re-run.</summary>
        public async Task provisionAsync()
        {
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                // Order matters: the schema must exist before either table, and the 1.1 column
                // upgrade must follow the table creation so a fresh database gets the full table
                // and a 1.0 one gets the added column.
                string[] ddlStatements = { ddlSchema, ddlConnectionTier, ddlConnectionTierUpgrade_1_1, ddlSchemaVersion };
                foreach (string ddl in ddlStatements)
                {
                    using (var cmd = new SqlCommand(ddl, connection))
                        await cmd.ExecuteNonQueryAsync();
                }

                // The migration above may have just added the column - reset the cached result so a
                // later loadAsync()/saveAsync() on this same instance sees the truth.
                connectionStringColumnExists = null;

                // Record the provisioning history - IF NOT EXISTS keeps re-running create / upgrade fresh.
                using (var cmd = new SqlCommand(sqlVersionUpsert, connection))
                {
                    // Only the current version is recorded; a database upgraded from 1.0 gains a
                    // "1.1" row next to its old one, and MAX then reports 1.1.
                    cmd.Parameters.AddWithValue("@versionNumber", CurrentSchemaVersion);
                    cmd.Parameters.AddWithValue("@versionNotes", $"Provisioned by DILMConnect ({DILMConnectConfig.ApplicationName})");
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // -- Read / Save --

        /// <summary>Returns the highest version recorded in lm.schemaVersion - the mapping database's current
        /// schema version - or null when the lm.schemaVersion table doesn't exist yet (database never provisioned).</summary>
        public async Task<string> schemaVersionAsync()
        {
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                // The existence check runs server-side so a never-provisioned database returns
                // NULL instead of raising an invalid-object error.
                const string sql = @"
IF OBJECT_ID(N'lm.schemaVersion', N'U') IS NULL
    SELECT CAST(NULL AS varchar(20));
ELSE
    SELECT MAX(versionNumber) FROM lm.schemaVersion;";

                using (var cmd = new SqlCommand(sql, connection))
                {
                    object result = await cmd.ExecuteScalarAsync();
                    return (result == null || result == DBNull.Value) ? null : (string)result;
                }
            }
        }

        /// <summary>True if the connected database's connectionTier table already has the connectionString
        /// column (see ddlConnectionTierUpgrade_1_1). Cached per TierMap instance (see
        /// connectionStringColumnExists).</summary>
        private async Task<bool> hasConnectionStringColumnAsync(SqlConnection connection)
        {
            // The check is made once per instance; a column added by another process after this
            // point is not seen until provisionAsync resets the cache.
            if (!connectionStringColumnExists.HasValue)
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(N'lm.connectionTier', N'connectionString') IS NULL THEN 0 ELSE 1 END;",
                    connection))
                {
                    object result = await cmd.ExecuteScalarAsync();
                    // COL_LENGTH also returns NULL when lm.connectionTier itself is missing, so an
                    // unprovisioned database reads as lacking the column.
                    connectionStringColumnExists = ((int)result == 1);
                }
            }
            return connectionStringColumnExists.Value;
        }

        public async Task<List<ConnectionTier>> loadAsync()
        {
            var tiers = new List<ConnectionTier>();
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                bool hasConnectionString = await hasConnectionStringColumnAsync(connection);

                // The connectionString column is selected only when present, so a 1.0 database
                // still loads; column index 9 is read only in that case.
                string sql = @"
SELECT connectionTierId, tierLabel, serverName, initialCatalog, authMode,
       encryptOption, trustServerCertificate, userName, tierDescription"
           + (hasConnectionString ? @",
       connectionString" : "")
           + @"
FROM lm.connectionTier
ORDER BY tierLabel;";

                using (var cmd = new SqlCommand(sql, connection))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        tiers.Add(new ConnectionTier
                        {
                            ConnectionTierId         = reader.GetInt32(0),
                            TierLabel                = reader.GetString(1),
                            ServerName               = reader.GetString(2),
                            InitialCatalog           = reader.GetString(3),
                            AuthMode                 = parseAuthMode(reader.GetString(4)),
                            Encrypt                  = parseEncrypt(reader.GetString(5)),
                            TrustServerCertificate   = reader.GetBoolean(6),
                            UserName                 = reader.IsDBNull(7) ? "" : reader.GetString(7),
                            Description              = reader.IsDBNull(8) ? "" : reader.GetString(8),
                            ConnectionString         = hasConnectionString && !reader.IsDBNull(9)
                                                       ? reader.GetString(9) : ""
                        });
                    }
                }
            }
            return tiers;
        }

        /// <summary>
        /// Inserts the row when tier.ConnectionTierId is 0, otherwise updates it in place; either way the
        /// (possibly new) ConnectionTierId is written back onto the tier.
        ///
        /// <para>tier.ConnectionString is stripped of secrets (Password / Persist Security Info removed via
        /// <see cref="stripSecrets"/>) before it ever reaches the DB, regardless of what the caller passes.</para>
        ///
        /// <para>Throws <see cref="InvalidOperationException"/> (rather than silently dropping the value) if
        /// a connection string is being saved against a 1.0-schema database that doesn't have the
        /// connectionString column yet.</para></summary>
        public async Task saveAsync(ConnectionTier tier)
        {
            if (tier == null)
                throw new ArgumentNullException(nameof(tier));

            // Stripping happens before any database work so a password never reaches the command
            // parameters; an unparseable string throws ArgumentException before the connection
            // opens.
            string secretlessConnectionString = stripSecrets(tier.ConnectionString);

            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                bool hasConnectionString = await hasConnectionStringColumnAsync(connection);
                // An empty connection string may still be saved against a 1.0 schema; only a
                // non-empty one is refused, so no value is silently dropped.
                if (!hasConnectionString && secretlessConnectionString != "")
                    throw new InvalidOperationException(
                        "The tier mapping database schema is 1.0 - open the tier mapping database setup and click "
                        + "Create / Upgrade Database before storing connection strings.");

                // Id 0 means insert; both branches end with a SELECT of the id so the same
                // ExecuteScalar call returns it.
                string sql = (tier.ConnectionTierId == 0)
                    ? (hasConnectionString
                        ? @"
INSERT lm.connectionTier (tierLabel, serverName, initialCatalog, authMode,
                          encryptOption, trustServerCertificate, userName, tierDescription, connectionString)
VALUES (@tierLabel, @serverName, @initialCatalog, @authMode,
        @encryptOption, @trustServerCertificate, @userName, @tierDescription, @connectionString);
SELECT CAST(SCOPE_IDENTITY() AS int);"
                        : @"
INSERT lm.connectionTier (tierLabel, serverName, initialCatalog, authMode,
                          encryptOption, trustServerCertificate, userName, tierDescription)
VALUES (@tierLabel, @serverName, @initialCatalog, @authMode,
        @encryptOption, @trustServerCertificate, @userName, @tierDescription);
SELECT CAST(SCOPE_IDENTITY() AS int);")
                    : (hasConnectionString
                        ? @"
UPDATE lm.connectionTier
SET tierLabel = @tierLabel, serverName = @serverName, initialCatalog = @initialCatalog,
    authMode = @authMode, encryptOption = @encryptOption,
    trustServerCertificate = @trustServerCertificate, userName = @userName,
    tierDescription = @tierDescription, connectionString = @connectionString,
    updatedAt = SYSDATETIMEOFFSET()
WHERE connectionTierId = @connectionTierId;
SELECT @connectionTierId;"
                        : @"
UPDATE lm.connectionTier
SET tierLabel = @tierLabel, serverName = @serverName, initialCatalog = @initialCatalog,
    authMode = @authMode, encryptOption = @encryptOption,
    trustServerCertificate = @trustServerCertificate, userName = @userName,
    tierDescription = @tierDescription, updatedAt = SYSDATETIMEOFFSET()
WHERE connectionTierId = @connectionTierId;
SELECT @connectionTierId;");

                using (var cmd = new SqlCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@tierLabel",              (tier.TierLabel ?? "").Trim());
                    cmd.Parameters.AddWithValue("@serverName",             (tier.ServerName ?? "").Trim());
                    // A blank catalog is saved as SSISDB, matching the column default, because the
                    // column is NOT NULL.
                    cmd.Parameters.AddWithValue("@initialCatalog",         (tier.InitialCatalog ?? "").Trim() == "" ? "SSISDB" : tier.InitialCatalog.Trim());
                    // Enums are stored by name, which parseAuthMode and parseEncrypt read back;
                    // renaming an enum member turns old rows into the fallback values.
                    cmd.Parameters.AddWithValue("@authMode",               tier.AuthMode.ToString());
                    cmd.Parameters.AddWithValue("@encryptOption",          tier.Encrypt.ToString());
                    cmd.Parameters.AddWithValue("@trustServerCertificate", tier.TrustServerCertificate);
                    cmd.Parameters.AddWithValue("@userName",               (tier.UserName ?? "").Trim());
                    cmd.Parameters.AddWithValue("@tierDescription",        (tier.Description ?? "").Trim());
                    if (hasConnectionString)
                        cmd.Parameters.AddWithValue("@connectionString",   secretlessConnectionString == "" ? (object)DBNull.Value : secretlessConnectionString);
                    if (tier.ConnectionTierId != 0)
                        cmd.Parameters.AddWithValue("@connectionTierId",   tier.ConnectionTierId);

                    // An update whose id matches no row still returns the passed id through SELECT
                    // @connectionTierId, so a missing row is not reported.
                    tier.ConnectionTierId = (int)await cmd.ExecuteScalarAsync();
                }
            }
        }

        public async Task deleteAsync(int connectionTierId)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                const string sql = "DELETE lm.connectionTier WHERE connectionTierId = @connectionTierId;";
                using (var cmd = new SqlCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@connectionTierId", connectionTierId);
                    // Deleting an id that does not exist affects no rows and does not throw.
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // -- Enum parsing (straight from the stored column values) ------------

        private static AuthMode parseAuthMode(string value)
        {
            // Enum.TryParse also accepts numeric text, so a stored "3" maps to whichever member
            // has that value.
            if (Enum.TryParse<AuthMode>(value, out var mode))
                return mode;
            // The legacy EntraId value resolves to the interactive MFA mode.
            if (string.Equals(value, "EntraId", StringComparison.OrdinalIgnoreCase))
                return AuthMode.EntraMfa;
            // Anything else unrecognised falls back to Windows sign-in rather than failing the
            // whole load.
            return AuthMode.WindowsAuth;
        }

        private static EncryptOption parseEncrypt(string value)
        {
            // Unknown stored text maps to Mandatory, the same fallback the connection builders
            // use.
            if (!Enum.TryParse<EncryptOption>(value, out var opt))
                opt = EncryptOption.Mandatory;
            return opt;
        }

    }
}
