using System;

namespace QuaroRix.Models
{
	/// <summary>
	/// Contains information about an available update.
	/// </summary>
	public class UpdateInfo
	{
		/// <summary>Identifier of the release on the server.</summary>
		public int ProductReleaseId { get; set; }

		/// <summary>Product name as registered on the server.</summary>
		public string ProductName { get; set; }

		/// <summary>Full version string (e.g. "4.2.1").</summary>
		public string VersionString { get; set; }

		/// <summary>Major version component.</summary>
		public int MajorVersion { get; set; }

		/// <summary>Minor version component.</summary>
		public int MinorVersion { get; set; }

		/// <summary>Build version component.</summary>
		public int BuildVersion { get; set; }

		/// <summary>Revision version component.</summary>
		public int RevisionVersion { get; set; }

		/// <summary>URL to download the update file from.</summary>
		public string DownloadUrl { get; set; }

		/// <summary>File name of the update (e.g. "DILMService_4.2.1.zip").</summary>
		public string FileName { get; set; }

		/// <summary>SHA-256 hash for integrity verification.</summary>
		public string Sha256Hash { get; set; }

		/// <summary>Size of the update file in bytes.</summary>
		public long FileSizeBytes { get; set; }

		/// <summary>Release notes.</summary>
		public string ReleaseNotes { get; set; }

		/// <summary>Whether this update is mandatory (cannot be skipped).</summary>
		public bool IsMandatory { get; set; }

		/// <summary>Date and time when this release was published.</summary>
		public DateTimeOffset? PublishedAt { get; set; }

		/// <summary>Update channel (e.g. "stable").</summary>
		public string UpdateChannel { get; set; }

		/// <summary>Product registration GUID.</summary>
		public Guid? ProductGuid { get; set; }

		/// <summary>
		/// Version object created from the version components.
		/// </summary>
		public Version Version
		{
			get { return new Version(MajorVersion, MinorVersion, BuildVersion, RevisionVersion); }
		}

		/// <summary>
		/// Formatted file size for display (e.g. "12.50 MB").
		/// </summary>
		public string FormattedFileSize
		{
			get
			{
				// Thresholds are powers of 1024. The 1024L literal keeps the multiplication in
				// long arithmetic. For example, 13107200 bytes divided by 1048576 shows "12.50
				// MB".
				if (FileSizeBytes >= 1024L * 1024 * 1024)
					return string.Format("{0:F2} GB", FileSizeBytes / (1024.0 * 1024 * 1024));
				// Checks run largest unit first, so each size falls into the first range it
				// reaches.
				if (FileSizeBytes >= 1024L * 1024)
					return string.Format("{0:F2} MB", FileSizeBytes / (1024.0 * 1024));
				// F2 formats with the current culture, so the decimal separator can be a comma.
				if (FileSizeBytes >= 1024L)
					return string.Format("{0:F2} KB", FileSizeBytes / 1024.0);
				// Sizes below 1024, including zero and negative values, print as whole bytes.
				return string.Format("{0} bytes", FileSizeBytes);
			}
		}

		public override string ToString()
		{
			// A null ProductName or VersionString is concatenated as empty text rather than
			// throwing.
			return ProductName + " " + VersionString;
		}
	}
}
