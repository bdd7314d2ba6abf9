using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DILMLicense;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaroRix.Models;

namespace QuaroRix.Services
{
    /// <summary>
    /// Update calls to the DILM Suite API through the shared DilmSuiteApiClient, which the host
    /// configures. Creating a manager locks QuaroRixConfig.
    /// </summary>
    public class UpdateManager
    {
        public UpdateManager()
        {
            QuaroRixConfig.Lock();
        }

        /// <summary>
        /// Asks the service for the newest release above versionString. Failures come back as a
        /// status rather than an exception: an unreachable service is ConnectionError, an answer
        /// that can't be read is QueryError, anything else Error.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdateAsync(string productName, string versionString, Guid registrationGuid)
        {
            if (!DilmSuiteApiClient.IsConfigured)
                return new UpdateCheckResult { Status = UpdateCheckStatus.NotConfigured, ErrorMessage = "The update service is not configured." };

            try
            {
                JObject release = await DilmSuiteApiClient.GetLatestReleaseAsync(productName, versionString, registrationGuid)
                    .ConfigureAwait(false);
                if (release == null)
                    return new UpdateCheckResult { Status = UpdateCheckStatus.UpToDate };

                var info = release.ToObject<UpdateInfo>();
                return new UpdateCheckResult
                {
                    Status = info.IsMandatory ? UpdateCheckStatus.MandatoryUpdateAvailable : UpdateCheckStatus.UpdateAvailable,
                    UpdateInfo = info
                };
            }
            catch (IOException ex)
            {
                return new UpdateCheckResult { Status = UpdateCheckStatus.ConnectionError, ErrorMessage = ex.Message };
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException)
            {
                return new UpdateCheckResult { Status = UpdateCheckStatus.QueryError, ErrorMessage = ex.Message };
            }
            catch (Exception ex)
            {
                return new UpdateCheckResult { Status = UpdateCheckStatus.Error, ErrorMessage = ex.Message };
            }
        }

        public async Task<List<UpdateChannel>> GetChannelsAsync(Guid registrationGuid)
        {
            JArray channels = await DilmSuiteApiClient.GetUpdateChannelsAsync().ConfigureAwait(false);
            return channels.ToObject<List<UpdateChannel>>();
        }

        /// <summary>The registration's saved preference, or the defaults when it has none.</summary>
        public async Task<UpdatePreference> GetPreferenceAsync(Guid registrationGuid)
        {
            JObject preference = await DilmSuiteApiClient.GetUpdatePreferenceAsync(registrationGuid).ConfigureAwait(false);
            return preference != null ? preference.ToObject<UpdatePreference>() : UpdatePreference.CreateDefault(registrationGuid);
        }

        public Task<bool> SavePreferenceAsync(UpdatePreference preference)
        {
            return DilmSuiteApiClient.SaveUpdatePreferenceAsync(JObject.FromObject(preference));
        }

        /// <summary>Records one step of an update (downloading, downloaded, installing, failed).</summary>
        public Task RecordHistoryAsync(Guid registrationGuid, int productReleaseId, string currentVersion, string status, string errorMessage = null)
        {
            return DilmSuiteApiClient.RecordUpdateHistoryAsync(JObject.FromObject(new
            {
                ProductRegistrationGuid = registrationGuid,
                ProductReleaseId = productReleaseId,
                CurrentVersion = currentVersion,
                Status = status,
                ErrorMessage = errorMessage
            }));
        }
    }
}
