/*
 * Checks that the rows of the authentication dropdown convert to modes and back, and that each
 * mode has the right caption and field labels.
 */
using LMEnterpriseTiers;
using Xunit;

namespace Tests.LMEnterpriseTiers
{
    public class AuthModeUiTests
    {
        [Fact]
        public void Dropdown_rows_map_to_modes_and_captions()
        {
            // Each mode in the order needs a caption, and converting a row index to a mode and
            // back must give the same index.
            Assert.Equal(AuthModeUi.order.Length, AuthModeUi.displayNames.Length);
            for (int i = 0; i < AuthModeUi.order.Length; i++)
                Assert.Equal(i, AuthModeUi.indexOf(AuthModeUi.fromIndex(i)));
            // An index outside the list, whether negative or too large, falls back to Windows
            // authentication rather than failing.
            Assert.Equal(AuthMode.WindowsAuth, AuthModeUi.fromIndex(-1));
            Assert.Equal(AuthMode.WindowsAuth, AuthModeUi.fromIndex(99));
            Assert.Equal("Microsoft Entra MFA", AuthModeUi.displayName(AuthMode.EntraMfa));
            // A null user label stands for a mode with no user name field; both Windows and Entra
            // integrated modes return null.
            Assert.Null(AuthModeUi.userLabel(AuthMode.WindowsAuth));
            Assert.Null(AuthModeUi.userLabel(AuthMode.EntraIntegrated));
            // The ampersand marks the access key letter of the WinForms label.
            Assert.Equal("&Client ID", AuthModeUi.userLabel(AuthMode.EntraServicePrincipal));
            Assert.Equal("Client &secret", AuthModeUi.passwordLabel(AuthMode.EntraServicePrincipal));
            Assert.Equal("&Password", AuthModeUi.passwordLabel(AuthMode.SqlAuth));
        }
    }
}
