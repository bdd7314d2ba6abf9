using System;

namespace QuaroRix.Models
{
	/// <summary>
	/// User-configurable update preferences for a product registration.
	/// </summary>
	public class UpdatePreference
	{
		/// <summary>Unique identifier for the preference record.</summary>
		public int UpdatePreferenceId { get; set; }

		/// <summary>The product registration GUID this preference applies to.</summary>
		public Guid ProductRegistrationGuid { get; set; }

		/// <summary>Update channel ID (1=stable).</summary>
		public int UpdateChannelId { get; set; }

		/// <summary>Update channel name for display purposes.</summary>
		public string ChannelName { get; set; }

		/// <summary>Whether automatic update checking is enabled.</summary>
		public bool AutoCheckEnabled { get; set; }

		/// <summary>Interval in hours between automatic update checks.</summary>
		public int CheckIntervalHours { get; set; }

		/// <summary>Date and time of the last update check.</summary>
		public DateTimeOffset? LastCheckAt { get; set; }

		/// <summary>
		/// Check interval as a time span, backed by CheckIntervalHours.
		/// </summary>
		public TimeSpan CheckInterval
		{
			// Only whole hours are stored, so the getter never returns fractional hours.
			get { return TimeSpan.FromHours(CheckIntervalHours); }
			// The cast truncates toward zero, so 90 minutes becomes 1 hour and 30 minutes becomes
			// 0. Fractions are lost on a round trip.
			set { CheckIntervalHours = (int)value.TotalHours; }
		}

		/// <summary>
		/// Creates default update preferences for a new registration.
		/// </summary>
		public static UpdatePreference CreateDefault(Guid registrationGuid)
		{
			// LastCheckAt is left null and UpdateChannelId 1 is paired with the name "stable". The
			// default interval of 24 gives a one-day CheckInterval.
			return new UpdatePreference
			{
				UpdatePreferenceId = 0,
				ProductRegistrationGuid = registrationGuid,
				UpdateChannelId = 1, // stable
				ChannelName = "stable",
				AutoCheckEnabled = true,
				CheckIntervalHours = 24
			};
		}
	}
}
