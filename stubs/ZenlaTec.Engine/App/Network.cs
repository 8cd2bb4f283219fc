// Stand-in for the engine's nearby-game networking: the installed service follows the app's lifecycle.
namespace ZenlaTec.Network
{
	public partial interface INearbyGameService
	{
		void Suspend();
		void Resume();
		void Shutdown();
	}

	public static partial class NearbyGameNetworking
	{
		public static INearbyGameService? Service { get; private set; }

		public static void InstallService(INearbyGameService service)
		{
			Service?.Shutdown();
			Service = service;
		}

		public static void Suspend() => Service?.Suspend();
		public static void Resume() => Service?.Resume();

		public static void Shutdown()
		{
			Service?.Shutdown();
			Service = null;
		}
	}
}

namespace ZenlaTec.Platforms.Default
{
	public partial class IosPlatform : IPlatform
	{
	}

	/// <summary>Nearby play over the device's local link; this host has none, so it only tracks its state and reports it.</summary>
	public partial class IosNearbyGameService : Network.INearbyGameService
	{
		public string State { get; private set; } = "active";

		public void Suspend() => Report("suspended");
		public void Resume() => Report("active");
		public void Shutdown() => Report("shut down");

		void Report(string state)
		{
			State = state;
			Console.WriteLine($"[engine] nearby game service {state}");
		}
	}
}
