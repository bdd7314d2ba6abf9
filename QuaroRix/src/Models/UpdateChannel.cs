namespace QuaroRix.Models
{
	/// <summary>
	/// An update channel a registration can follow (e.g. "stable").
	/// </summary>
	public class UpdateChannel
	{
		public int UpdateChannelId { get; set; }

		public string ChannelName { get; set; }

		public string Description { get; set; }

		/// <summary>The channel a registration follows until it saves a preference.</summary>
		public bool IsDefault { get; set; }

		/// <summary>UpdateSettingsForm's combo shows the channel by its name.</summary>
		public override string ToString()
		{
			return ChannelName;
		}
	}
}
