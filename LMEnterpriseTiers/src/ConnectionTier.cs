namespace LMEnterpriseTiers
{
    // One named connection tier a DILM Suite application can address instead of carrying a
    // literal connection string: server, catalog, authentication and encryption posture.
    public class ConnectionTier
    {
        public int ConnectionTierId { get; set; }
        public string TierLabel { get; set; }
        public string ServerName { get; set; }
        public string InitialCatalog { get; set; }
        public AuthMode AuthMode { get; set; }
        public EncryptOption Encrypt { get; set; }
        public bool TrustServerCertificate { get; set; }
        public string UserName { get; set; }
        public string Description { get; set; }
        public string ConnectionString { get; set; }

        public ConnectionTier()
        {
            ConnectionTierId = 0;
            TierLabel = "";
            ServerName = "";
            // A new tier starts on SSISDB with Mandatory encryption and a trusted certificate.
            // These are the same encryption defaults MruEntry uses.
            InitialCatalog = "SSISDB";
            AuthMode = AuthMode.WindowsAuth;
            Encrypt = EncryptOption.Mandatory;
            TrustServerCertificate = true;
            UserName = "";
            Description = "";
            ConnectionString = "";
        }

        public ConnectionTier Clone()
        {
            // The copy is independent because every property is a value type, an enum or a string.
            return (ConnectionTier)MemberwiseClone();
        }
    }
}
