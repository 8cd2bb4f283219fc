/* Stand-in for the native code an iOS app links into its own binary ("__Internal").
   The app's MetricKit hooks: this device has no MetricKit, so starting and stopping
   only record the pending-payload folder the app hands in. */
#include <string.h>

static char pending_path[4096];

void ZenlaTecStartMetricKitDiagnostics(const char *path)
{
	strncpy(pending_path, path ? path : "", sizeof pending_path - 1);
}

void ZenlaTecStopMetricKitDiagnostics(void)
{
	pending_path[0] = 0;
}
