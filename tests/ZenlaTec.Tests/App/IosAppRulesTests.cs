/*
 * These tests pin three pure rules of the iOS app. Language selection takes a known preference
 * first, and otherwise falls back to the system tag or English. Small scenes are scaled down to a
 * minimum UI space. The development launch builds a skirmish argument only when a target is given.
 */
using ZenlaTec.iOS;

namespace ZenlaTec.Tests.App;

public class IosAppRulesTests
{
	/// <summary>
	/// A null or "System" preference defers to the system tag. "zh-Hans" tags map to zh-CN, while
	/// zh-Hant and French fall to "en". Preference case is normalized, as in "zh-cn" to "zh-CN". An
	/// unrecognised preference such as "Klingon" falls through to the system tag.
	/// </summary>
	[Theory]
	[InlineData("System", "zh-Hans-CN", "zh-CN")]
	[InlineData(null, "zh-CN", "zh-CN")]
	[InlineData("System", "zh-Hant-TW", "en")]
	[InlineData("System", "fr-FR", "en")]
	[InlineData("zh-cn", "en-US", "zh-CN")]
	[InlineData("en", "zh-Hans-CN", "en")]
	[InlineData("Klingon", "zh-Hans", "zh-CN")]
	public void LanguageFollowsThePreferenceThenTheSystem(string? preference, string systemTag, string expected) =>
		Assert.Equal(expected, LanguageSelectionPolicy.Resolve(preference, systemTag));

	[Fact]
	public void SmallScenesScaleTheUiDownToTheMinimumSpace()
	{
		// For a 390-high scene the scale is 390 / 480 = 0.8125. The effective size is 844 / 0.8125
		// ≈ 1038.8, expected as 1039, by 390 / 0.8125 = 480.
		var phone = IosDisplayLayout.ForScene(844, 390);
		Assert.Equal((844, 390, 1039, 480, 0.8125f), (phone.Width, phone.Height, phone.EffectiveWidth, phone.EffectiveHeight, phone.UiScale));
		// At 834 high the scene already exceeds the minimum, so the scale stays 1 and the
		// effective size equals the scene size.
		var tablet = IosDisplayLayout.ForScene(1194, 834);
		Assert.Equal((1194, 834, 1f), (tablet.EffectiveWidth, tablet.EffectiveHeight, tablet.UiScale));
	}

	[Fact]
	public void SkirmishArgumentOnlyForANonBlankTarget()
	{
		// Null and whitespace-only targets give no argument at all.
		Assert.Null(IosDevelopmentLaunch.BuildSkirmishArgument(null));
		Assert.Null(IosDevelopmentLaunch.BuildSkirmishArgument("  "));
		// The target is trimmed before it is prefixed.
		Assert.Equal("Launch.Skirmish=tournament-island", IosDevelopmentLaunch.BuildSkirmishArgument(" tournament-island "));
	}
}
