/*
 * Event payload that hands one UpdateCheckResult, fixed at construction, to event handlers.
 */
using System;
using QuaroRix.Models;

namespace QuaroRix.Services
{
    public class UpdateEventArgs : EventArgs
    {
        public UpdateCheckResult Result { get; private set; }
        public UpdateEventArgs(UpdateCheckResult result) { Result = result; }
    }
}
