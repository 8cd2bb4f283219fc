/*
 * Passes start and stop requests to native functions linked into the app binary; the start call
 * gets a Diagnostics/Pending/MetricKit folder under the given support path.
 */
using System.Runtime.InteropServices;

namespace ZenlaTec.iOS;

static class IosMetricKitDiagnostics
{
	[DllImport("__Internal", EntryPoint = "ZenlaTecStartMetricKitDiagnostics")]
	static extern void ZenlaTecStartMetricKitDiagnostics(string path);

	[DllImport("__Internal", EntryPoint = "ZenlaTecStopMetricKitDiagnostics")]
	static extern void ZenlaTecStopMetricKitDiagnostics();

	public static void Start(string supportPath)
	{
		var pending = Path.Combine(supportPath, "Diagnostics", "Pending", "MetricKit");
		ZenlaTecStartMetricKitDiagnostics(pending);
	}

	public static void Stop()
	{
		ZenlaTecStopMetricKitDiagnostics();
	}
}
