namespace ZenlaTec.iOS;

/// <summary>What the content import wizard shows: title, message, state and which retail files are imported.</summary>
public sealed class IosContentWizardModel
{
	public string Title { get; init; } = string.Empty;
	public string Message { get; init; } = string.Empty;
	public IosContentImportState State { get; init; }
	/// <summary>ra2.mix</summary>
	public bool Ra2Imported { get; init; }
	/// <summary>language.mix</summary>
	public bool LanguageImported { get; init; }
	/// <summary>theme.mix</summary>
	public bool Ra2MusicImported { get; init; }
	/// <summary>ra2md.mix</summary>
	public bool Ra2MdImported { get; init; }
	/// <summary>langmd.mix</summary>
	public bool LangMdImported { get; init; }
	/// <summary>thememd.mix</summary>
	public bool YuriMusicImported { get; init; }
}
