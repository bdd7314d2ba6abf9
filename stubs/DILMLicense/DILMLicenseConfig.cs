// Stand-in for the maker's licence configuration. This program has no licence check and the
// stand-in's credentials file is plain text, so there is nothing to set up: no key, no salt.
namespace DILMLicense
{
    public static class DILMLicenseConfig
    {
        public static void Initialize(string productName, string salt)
        {
        }
    }
}
