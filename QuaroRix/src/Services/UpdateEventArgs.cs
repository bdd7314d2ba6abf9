using System;
using System.Security.AccessControl;
using System.Security.Principal;
using QuaroRix.Models;
using DILMLicense;
using QuaroRix.Utilities;

namespace QuaroRix.Services
{
    /// <summary>
    /// Carries the result of one update check to event handlers. Result is set only by the
    /// constructor.
    /// </summary>
    public class UpdateEventArgs : EventArgs
    {
        public UpdateCheckResult Result { get; private set; }
        public UpdateEventArgs(UpdateCheckResult result) { Result = result; }
    }
}
