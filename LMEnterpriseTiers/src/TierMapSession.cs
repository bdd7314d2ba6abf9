namespace LMEnterpriseTiers {

    /// <summary>Session-scoped stash for the shared authentication password.</summary>
    internal static class TierMapSession {
        /// <summary>
        /// Null until assigned; one value shared by every caller in the process.
        /// </summary>
        internal static string Password;
    }
}
