namespace Welvilor.Utilities
{
	// Allows certain debugging functions to be disabled easily when debugging
	// _only_ client-side stuff.
	public class DebugSettings
	{
		/// <summary>
		/// A shared mutable singleton; changing it affects every caller in the process.
		/// </summary>
		public bool AllowBackgroundProcessing = true;

		public static readonly DebugSettings Instance = new DebugSettings();
	}

	public class Platform
	{
		public bool RunningInServer = false;
		public bool IsAsp = false;
		public string AspRootFolder = null;
		/// <summary>
		/// Shared process-wide settings, all off or null until set.
		/// </summary>
		public static readonly Platform Instance = new Platform();
	}
}
