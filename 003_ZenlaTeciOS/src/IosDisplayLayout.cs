namespace ZenlaTec.iOS;

/// <summary>
/// The engine's fullscreen size and UI scale for a scene of the given size in points. The game's menus
/// need at least MinimumUiWidth x MinimumUiHeight; a smaller scene scales the UI down until that space
/// fits, so 844x390 draws at 0.8125x with an effective 1039x480.
/// </summary>
public sealed record IosDisplayLayout(int Width, int Height, int EffectiveWidth, int EffectiveHeight, float UiScale)
{
	public const int MinimumUiWidth = 640;
	public const int MinimumUiHeight = 480;

	public static IosDisplayLayout ForScene(int width, int height)
	{
		width = Math.Max(1, width);
		height = Math.Max(1, height);
		var scale = Math.Min(1f, Math.Min((float)width / MinimumUiWidth, (float)height / MinimumUiHeight));
		return new IosDisplayLayout(width, height, (int)Math.Round(width / scale), (int)Math.Round(height / scale), scale);
	}
}
