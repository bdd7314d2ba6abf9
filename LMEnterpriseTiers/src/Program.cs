using System;
using System.Windows.Forms;

namespace LMEnterpriseTiers
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Must run before the first form is created, since FormPlacement reads its store
            // folder from this configuration.
            DILMConnectConfig.Initialize("LM Enterprise Tiers");
            Application.Run(new frmMain());
        }
    }
}
