/*
 * Checks the connection strings built from tier-map settings and from stored tiers. Each one is
 * parsed back through `SqlConnectionStringBuilder`, so assertions read keywords rather than raw
 * text. The tests cover the keywords each authentication mode sets, the default-database rule and
 * the encryption rule. They also cover when a stored string is used and how secrets are removed.
 */
using LMEnterpriseTiers;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Tests.LMEnterpriseTiers
{
    public class TierMapTests
    {
        /// <summary>
        /// The server has spaces on both sides so that every call also checks they are trimmed.
        /// </summary>
        private static SqlConnectionStringBuilder Built(AuthMode mode, string user = "", string database = "Tiers",
            EncryptOption encrypt = EncryptOption.Mandatory)
        {
            var settings = new TierMapSettings { Server = " sql01 ", Database = database, AuthMode = mode, UserName = user, Encrypt = encrypt };
            return new SqlConnectionStringBuilder(TierMap.buildConnectionString(settings));
        }

        [Fact]
        public void Each_auth_mode_sets_only_its_own_keywords()
        {
            // The session password is static and is the only source of the password here; it is
            // cleared at the end so other tests don't see it.
            TierMapSession.Password = "s3cret";
            SqlConnectionStringBuilder windows = Built(AuthMode.WindowsAuth);
            Assert.True(windows.IntegratedSecurity);
            Assert.Equal("sql01", windows.DataSource);
            Assert.Equal("Tiers", windows.InitialCatalog);
            // Windows authentication uses integrated security and takes no password, even though
            // one is set for the session.
            Assert.Equal("", windows.Password);

            SqlConnectionStringBuilder sql = Built(AuthMode.SqlAuth, "sa");
            Assert.Equal(("sa", "s3cret", false), (sql.UserID, sql.Password, sql.IntegratedSecurity));

            Assert.Equal(SqlAuthenticationMethod.ActiveDirectoryPassword, Built(AuthMode.EntraPassword, "a@b.c").Authentication);
            Assert.Equal("s3cret", Built(AuthMode.EntraServicePrincipal, "app").Password);
            SqlConnectionStringBuilder mfa = Built(AuthMode.EntraMfa, "a@b.c");
            // MFA keeps the user name to pre-fill the sign-in but takes no password.
            Assert.Equal((SqlAuthenticationMethod.ActiveDirectoryInteractive, "a@b.c", ""), (mfa.Authentication, mfa.UserID, mfa.Password));
            // Entra integrated drops a user name that was supplied, while Entra default below
            // keeps it.
            Assert.Equal("", Built(AuthMode.EntraIntegrated, "ignored").UserID);
            Assert.Equal("", Built(AuthMode.EntraManagedIdentity).UserID);
            Assert.Equal("client", Built(AuthMode.EntraDefault, "client").UserID);
            Assert.True(TierMap.requiresPassword(AuthMode.EntraServicePrincipal));
            Assert.False(TierMap.requiresPassword(AuthMode.EntraMfa));
            TierMapSession.Password = null;
        }

        [Fact]
        public void The_default_database_keyword_leaves_the_catalog_unset_and_master_overrides_it()
        {
            // The default keyword is matched after trimming, and it leaves the catalog out rather
            // than setting it to that text.
            Assert.Equal("", Built(AuthMode.WindowsAuth, database: " <Default> ").InitialCatalog);
            var settings = new TierMapSettings { Server = "sql01", Database = "Tiers" };
            // The master string targets "master" whatever database the settings name.
            Assert.Equal("master", new SqlConnectionStringBuilder(TierMap.buildMasterConnectionString(settings)).InitialCatalog);
        }

        [Fact]
        public void Strict_encryption_never_trusts_the_certificate()
        {
            SqlConnectionStringBuilder strict = Built(AuthMode.WindowsAuth, encrypt: EncryptOption.Strict);
            Assert.Equal(SqlConnectionEncryptOption.Strict, strict.Encrypt);
            // Strict encryption turns off trusting the server certificate, while the settings left
            // as they are give true.
            Assert.False(strict.TrustServerCertificate);
            Assert.True(Built(AuthMode.WindowsAuth).TrustServerCertificate);
        }

        [Fact]
        public void A_tiers_stored_string_wins_over_its_fields_and_gets_the_secret_only_where_needed()
        {
            var tier = new ConnectionTier { ServerName = "fields", AuthMode = AuthMode.SqlAuth, UserName = "app",
                ConnectionString = "Data Source=stored;Initial Catalog=Sales;User ID=app;Packet Size=4096" };
            // A stored string that parses is used in place of the tier's fields, with the given
            // password added.
            var stored = new SqlConnectionStringBuilder(TierMap.buildTierConnectionString(tier, "pw"));
            Assert.Equal(("stored", "Sales", 4096, "pw"), (stored.DataSource, stored.InitialCatalog, stored.PacketSize, stored.Password));
            // The application name is always set from the config, even though the stored string
            // has none.
            Assert.Equal(DILMConnectConfig.ApplicationName, stored.ApplicationName);

            tier.ConnectionString = "not a connection string";
            var composed = new SqlConnectionStringBuilder(TierMap.buildTierConnectionString(tier, "pw"));
            // A string that cannot be parsed falls back to the fields, and a tier with no catalog
            // set gets "SSISDB".
            Assert.Equal(("fields", "SSISDB", "app", "pw"), (composed.DataSource, composed.InitialCatalog, composed.UserID, composed.Password));

            tier.AuthMode = AuthMode.WindowsAuth;
            tier.InitialCatalog = "<default>";
            composed = new SqlConnectionStringBuilder(TierMap.buildTierConnectionString(tier, "pw"));
            // With Windows authentication and the default keyword there is no catalog and no
            // password, even though "pw" is passed.
            Assert.Equal(("", "", true), (composed.InitialCatalog, composed.Password, composed.IntegratedSecurity));
        }

        [Fact]
        public void stripSecrets_drops_passwords_under_any_name()
        {
            // "PWD" is removed as well as "Password", and "Persist Security Info" is dropped too,
            // while the server and user stay.
            string stripped = TierMap.stripSecrets("Server=s;PWD=x;Persist Security Info=true;User ID=u");
            var builder = new SqlConnectionStringBuilder(stripped);
            Assert.Equal(("s", "u", ""), (builder.DataSource, builder.UserID, builder.Password));
            Assert.DoesNotContain("Persist", stripped);
            // Blank input gives an empty string rather than an error.
            Assert.Equal("", TierMap.stripSecrets("  "));
        }
    }
}
