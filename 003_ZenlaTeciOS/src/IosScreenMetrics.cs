using ZenlaTec.Primitives;

namespace ZenlaTec.iOS;

/// <summary>Safe-area insets in points, as UIKit reports them.</summary>
public readonly record struct IosSafeAreaInsets(double Left, double Top, double Right, double Bottom);

/// <summary>The scene size and safe area of the latest layout pass, for the engine's view to read.</summary>
public static class IosScreenMetrics
{
	static readonly object Sync = new();
	static Size size;
	static IosSafeAreaInsets safeArea;

	public static Size Size
	{
		get { lock (Sync) return size; }
	}

	public static IosSafeAreaInsets SafeArea
	{
		get { lock (Sync) return safeArea; }
	}

	public static void Publish(Size sceneSize, IosSafeAreaInsets insets)
	{
		lock (Sync)
		{
			size = sceneSize;
			safeArea = insets;
		}
	}
}
