using System;
using Microsoft.Data.SqlClient;

namespace LMEnterpriseTiers {
    /// <summary>Authentication mode for accessing a SQL Server instance.</summary>
    public enum AuthMode {
        /// <summary>
        /// EntraId below reuses 4, so EntraMfa must keep that number; change both values together
        /// or not at all.
        /// </summary>
        WindowsAuth          = 0,
        SqlAuth              = 1,
        EntraPassword        = 2,
        EntraIntegrated      = 3,
        EntraMfa             = 4,
        EntraManagedIdentity = 5,
        EntraServicePrincipal= 6,
        EntraDefault         = 7,
        /// <summary>Renamed to <see cref="EntraMfa"/> in 1.1.0.0; this alias keeps existing consumers compiling.</summary>
        [Obsolete("Renamed to EntraMfa in 1.1.0.0; this alias keeps existing consumers compiling.")]
        EntraId              = 4,
    }

    /// <summary>Connection encryption option.</summary>
    public enum EncryptOption {
        /// <summary>
        /// Optional is 0, so an unassigned EncryptOption field defaults to it.
        /// </summary>
        Optional  = 0,
        Mandatory = 1,
        Strict    = 2,
    }
}
