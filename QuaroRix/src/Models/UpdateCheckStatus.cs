namespace QuaroRix.Models
{
	/// <summary>
	/// Status codes returned when checking for updates.
	/// </summary>
	public enum UpdateCheckStatus
	{
		/// <summary>
		/// Values follow declaration order from 0 to 7, so reordering or inserting members changes
		/// the number of every later member.
		/// </summary>
		UpToDate,              // No update available - product is current
		UpdateAvailable,       // Optional update available
		MandatoryUpdateAvailable, // Mandatory update - must install
		ConnectionError,       // Cannot connect to DILM servers
		QueryError,            // Error querying for update
		NotConfigured,         // Product not configured for updates
		SubscriptionInvalid,   // Subscription expired or invalid
		Error                  // Unknown error
	}
}
