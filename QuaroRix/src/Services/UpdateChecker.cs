/*
 * Polls the update service through UpdateManager on a System.Threading.Timer and turns each
 * check's status into at most one of three events. Start and Stop flip _isRunning under _lock, and
 * each timer tick reads that flag and does nothing once it is cleared. A second Start while the
 * checker is running returns at once. Every check, whether it comes from Start, a tick or a direct
 * CheckNowAsync call, awaits UpdateManager and then raises its event before returning the result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuaroRix.Models;

namespace QuaroRix.Services
{
    /// <summary>
    /// Checks for updates now and then every QuaroRixConfig.CheckInterval, raising UpdateAvailable,
    /// MandatoryUpdateRequired or CheckError. Events fire on a thread-pool thread.
    /// </summary>
    public class UpdateChecker
    {
        private readonly object _lock = new object();
        private readonly string _productName;
        private readonly string _versionString;
        private readonly Guid _registrationGuid;
        private readonly UpdateManager _manager;
        private readonly Timer _timer;
        private bool _isRunning;

        public event EventHandler<UpdateEventArgs> UpdateAvailable;
        public event EventHandler<UpdateEventArgs> MandatoryUpdateRequired;
        public event EventHandler<UpdateEventArgs> CheckError;

        public UpdateChecker(string productName, string versionString, Guid registrationGuid)
        {
            _productName = productName;
            _versionString = versionString;
            _registrationGuid = registrationGuid;
            _manager = new UpdateManager();
            // The timer is created disarmed, with an infinite due time and period, so no tick runs
            // until Start arms it.
            _timer = new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>Starts polling; with immediateCheck the first check runs now, else after one interval.</summary>
        public void Start(bool immediateCheck = true)
        {
            lock (_lock)
            {
                if (_isRunning)
                    return;
                _isRunning = true;
            }

            if (immediateCheck)
                Task.Run(() => CheckNowAsync());
            _timer.Change(QuaroRixConfig.CheckInterval, QuaroRixConfig.CheckInterval);
        }

        public void Stop()
        {
            lock (_lock)
                _isRunning = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public async Task<UpdateCheckResult> CheckNowAsync()
        {
            UpdateCheckResult result = await _manager.CheckForUpdateAsync(_productName, _versionString, _registrationGuid)
                .ConfigureAwait(false);
            var args = new UpdateEventArgs(result);
            // MandatoryUpdateAvailable is tested first, so it raises only MandatoryUpdateRequired
            // and not UpdateAvailable as well. UpToDate raises nothing, because Success is true
            // for it.
            if (result.Status == UpdateCheckStatus.MandatoryUpdateAvailable)
                MandatoryUpdateRequired?.Invoke(this, args);
            else if (result.Status == UpdateCheckStatus.UpdateAvailable)
                UpdateAvailable?.Invoke(this, args);
            else if (!result.Success)
                CheckError?.Invoke(this, args);
            return result;
        }

        private void OnTimerTick(object state)
        {
            lock (_lock)
            {
                if (!_isRunning)
                    return;
            }
            Task.Run(() => CheckNowAsync());
        }
    }
}
