namespace QuaroRix.Models
{
	/// <summary>
	/// Outcome of one update check. UpdateInfo is set only when an update is available.
	/// </summary>
	public class UpdateCheckResult
	{
		public UpdateCheckStatus Status { get; set; }

		public UpdateInfo UpdateInfo { get; set; }

		public string ErrorMessage { get; set; }

		public bool HasUpdate
		{
			get { return Status == UpdateCheckStatus.UpdateAvailable || Status == UpdateCheckStatus.MandatoryUpdateAvailable; }
		}

		/// <summary>True when the check got an answer, whether or not there is an update.</summary>
		public bool Success
		{
			get { return Status == UpdateCheckStatus.UpToDate || HasUpdate; }
		}
	}
}
