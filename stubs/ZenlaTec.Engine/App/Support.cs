// Stand-in for the engine's start-up support: host platform, fatal-error log, hang monitor, resource sampler.
namespace ZenlaTec
{
	public enum PlatformType
	{
		Unknown,
		Windows,
		OSX,
		Linux,
		IOS
	}

	/// <summary>What the engine runs on; a host (the iOS app) hands in its own through Game.PlatformFactoryOverride.</summary>
	public partial interface IPlatform
	{
	}

	public static partial class Platform
	{
		static PlatformType? hostOverride;

		public static PlatformType CurrentPlatform => hostOverride ?? (OperatingSystem.IsWindows() ? PlatformType.Windows
			: OperatingSystem.IsMacOS() ? PlatformType.OSX : OperatingSystem.IsLinux() ? PlatformType.Linux : PlatformType.Unknown);

		public static void OverrideHostPlatform(PlatformType platform) => hostOverride = platform;
	}

	public static partial class ExceptionHandler
	{
		/// <summary>Writes the error to standard error and to Logs/exception.log in the support folder.</summary>
		public static void HandleFatalError(object exceptionObject, string supportPath)
		{
			var text = $"{DateTime.UtcNow:u} fatal error on {Platform.CurrentPlatform}: {exceptionObject}";
			Console.Error.WriteLine(text);
			if (string.IsNullOrEmpty(supportPath))
				return;
			var logs = Path.Combine(supportPath, "Logs");
			Directory.CreateDirectory(logs);
			File.AppendAllText(Path.Combine(logs, "exception.log"), text + Environment.NewLine);
		}

		public static void HandleFatalError(Exception exception) => HandleFatalError(exception, Platform.SupportDir);
	}

	/// <summary>Main-thread hang monitor: the stand-in keeps its state only (this host has no watchdog).</summary>
	public static partial class HangDiagnostics
	{
		public static string? SupportPath { get; private set; }
		public static bool Running { get; private set; }

		public static void Start(string supportPath) => SupportPath = supportPath;
		public static void Pause() => Running = false;
		public static void Resume() => Running = SupportPath != null;
	}
}

namespace ZenlaTec.Support
{
	public static partial class RuntimeResourceSampler
	{
		/// <summary>The host's thermal state ("Nominal", "Serious", …); null where the host has none.</summary>
		public static Func<string>? ThermalStateProvider { get; set; }

		public static string Sample() =>
			$"managed memory {GC.GetTotalMemory(false) / 1024} KiB, thermal state {ThermalStateProvider?.Invoke() ?? "unknown"}";
	}
}
