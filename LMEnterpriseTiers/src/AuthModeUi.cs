namespace LMEnterpriseTiers
{
    // The dialog's authentication control is a dropdown. Keeping the mapping here (rather than
    // as raw Items.Add calls in several places) makes the order a single list.
    internal static class AuthModeUi
    {
        // Dropdown order: the combo index maps to the mode through this list.
        internal static readonly AuthMode[] order =
        {
            AuthMode.WindowsAuth,
            AuthMode.SqlAuth,
            AuthMode.EntraPassword,
            AuthMode.EntraIntegrated,
            AuthMode.EntraMfa,
            AuthMode.EntraManagedIdentity,
            AuthMode.EntraServicePrincipal,
            AuthMode.EntraDefault
        };

        /// <summary>
        /// Parallel to order: entry i captions order[i]. Both arrays must keep the same length, or
        /// displayName reads past the end of this one.
        /// </summary>
        internal static readonly string[] displayNames =
        {
            "Windows Authentication",
            "SQL Server Authentication",
            "Microsoft Entra Password",
            "Microsoft Entra Integrated",
            "Microsoft Entra MFA",
            "Microsoft Entra Managed Identity",
            "Microsoft Entra Service Principal",
            "Microsoft Entra Default"
        };

        /// <summary>
        /// A mode missing from order maps to 0, the Windows Authentication row, never to -1 (no
        /// selection).
        /// </summary>
        internal static int indexOf(AuthMode mode)
        {
            int i = System.Array.IndexOf(order, mode);
            return (i < 0) ? 0 : i;
        }

        internal static AuthMode fromIndex(int index)
        {
            // Any out-of-range index, including -1 for an empty selection, falls back to
            // WindowsAuth.
            if (index < 0 || index >= order.Length) return AuthMode.WindowsAuth;
            return order[index];
        }

        // The caption shown for a mode; a mode not in the list shows its enum name.
        internal static string displayName(AuthMode mode)
        {
            int i = System.Array.IndexOf(order, mode);
            return (i < 0) ? mode.ToString() : displayNames[i];
        }

        // Caption of the user-name field; null where the mode takes no user name.
        internal static string userLabel(AuthMode mode)
        {
            // The '&' marks the label's Alt access-key letter.
            switch (mode)
            {
                case AuthMode.SqlAuth: return "&User name";
                case AuthMode.EntraPassword: return "&Email address";
                case AuthMode.EntraMfa: return "&Email address";
                case AuthMode.EntraManagedIdentity: return "&Client ID (optional)";
                case AuthMode.EntraServicePrincipal: return "&Client ID";
                case AuthMode.EntraDefault: return "&Client ID (optional)";
                default: return null;
            }
        }

        internal static string passwordLabel(AuthMode mode)
        {
            // Only the service principal takes a client secret; every other mode gets the password
            // caption.
            return (mode == AuthMode.EntraServicePrincipal) ? "Client &secret" : "&Password";
        }
    }
}
