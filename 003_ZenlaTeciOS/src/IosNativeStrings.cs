/*
 * Holds the user-visible texts of the iOS startup and content-import wizard screens in two fixed
 * sets, English and Simplified Chinese. It also maps import states, import errors and content
 * status onto those texts. ForLanguage returns one of the two shared instances. Callers then read
 * properties directly or use the helper methods, which pick a string by enum value and fall back
 * to a generic text for values they do not list. Instances cannot be built outside the class, so
 * these two sets are the only ones.
 */
namespace ZenlaTec.iOS;

public sealed class IosNativeStrings
{
	/// <summary>
	/// English is also the fallback for every language tag other than zh-CN. Its StatusFormat has
	/// four positional slots, for base game, Yuri's Revenge, audio and maps, separated by three
	/// spaces. ContentStatus fills those slots in that order.
	/// </summary>
	static readonly IosNativeStrings English = new()
	{
		Running = "NUKE HOUR is running",
		StartupFailureTitle = "NUKE HOUR could not start",
		StartupFailureMessage =
			"An unexpected error prevented the game from starting. " +
				"Restart the app. If the problem continues, share the diagnostic log.",
		ChooseFiles = "Choose Game Files",
		ImportBase = "Import Base Game",
		ImportYuri = "Import Yuri's Revenge",
		ViewLicense = "View Licenses",
		Retry = "Retry",
		ContinueGame = "Enter Game",
		Close = "Close",
		CheckingTitle = "Content Check",
		NeedsBaseTitle = "Import Game Content",
		ImportingTitle = "Importing",
		NeedsYuriTitle = "Optional Music Not Imported",
		ReadyTitle = "Ready",
		ErrorTitle = "Import Incomplete",
		CheckingMessage = "Checking legally owned game content…",
		NeedsBaseMessage =
			"Choose files from your legally owned Red Alert 2 copy. " +
				"The app does not download or include official game content.",
		NeedsYuriMessage =
			"The game can start now. Import theme.mix to enable the current soundtrack. " +
				"thememd.mix is also recognized and preserved as the optional Yuri's Revenge music archive.",
		ReadyMessage = "The legally owned game content check is complete.",
		ImportingMessage = "Validating and copying legally owned game content. Keep the app open…",
		CancelledMessage = "File selection was cancelled.",
		StatusFormat = "Base game: {0}   Yuri's Revenge: {1}   Audio: {2}   Maps: {3}",
		CheckingState = "Checking",
		ReadyState = "Ready",
		IncompleteState = "Incomplete",
		UnsupportedState = "Unsupported",
		MissingState = "Not imported",
		GenericImportError = "The selected files could not be imported.",
		CancelledError = "File selection was cancelled.",
		UnsupportedFileError = "The selected files include unsupported game content.",
		ExecutableContentError = "Executable files cannot be imported.",
		InsufficientSpaceError = "There is not enough free space to import these files.",
		IncompleteBaseContentError =
			"The selected files do not contain a complete Red Alert 2 base installation.",
		DuplicateFileError = "Multiple selected files have the same name.",
		IoFailureError = "The files could not be read or copied. Check access and try again.",
		LicenseTitle = "License and content notice",
		LicenseBody =
			"NUKE HOUR is an independent open-source project and is not affiliated with, " +
				"endorsed by, or sponsored by Electronic Arts. The app includes no " +
				"Electronic Arts game assets; players must import them from a legally " +
				"owned copy.\n\nThe game engine is released under GNU GPL v3 or " +
				"later. Source code and build instructions are provided with the project.",
	};

	/// <summary>
	/// Returned only for the exact tag zh-CN. It must set every property the English set sets,
	/// because an omitted one stays an empty string and does not fall back to English. Its
	/// StatusFormat keeps the same four slots in the same order, separated by ideographic spaces
	/// (U+3000).
	/// </summary>
	static readonly IosNativeStrings Chinese = new()
	{
		Running = "NUKE HOUR 正在运行",
		StartupFailureTitle = "NUKE HOUR 无法启动",
		StartupFailureMessage = "发生意外错误，游戏无法启动。请重新启动应用；如果问题仍然存在，请提供诊断日志。",
		ChooseFiles = "选择正版游戏文件",
		ImportBase = "导入基础游戏",
		ImportYuri = "导入尤里的复仇",
		ViewLicense = "查看许可证",
		Retry = "重试",
		ContinueGame = "进入游戏",
		Close = "关闭",
		CheckingTitle = "资源检查",
		NeedsBaseTitle = "导入正版游戏资源",
		ImportingTitle = "正在导入",
		NeedsYuriTitle = "背景音乐尚未导入",
		ReadyTitle = "准备完成",
		ErrorTitle = "导入未完成",
		CheckingMessage = "正在检查正版游戏资源…",
		NeedsBaseMessage =
			"请选择您合法拥有的《红色警戒 2》游戏文件。应用不会下载或附带官方资源。",
		NeedsYuriMessage =
			"游戏已经可以启动。请导入 theme.mix 以启用当前背景音乐；thememd.mix 也会作为可选的 YR 音乐包被识别并保留。也可暂时无背景音乐进入游戏。",
		ReadyMessage = "正版游戏资源检查完成。",
		ImportingMessage = "正在校验并复制正版游戏资源，请勿关闭应用…",
		CancelledMessage = "已取消选择。",
		StatusFormat =
			"基础游戏：{0}\u3000尤里的复仇：{1}\u3000音频：{2}\u3000地图：{3}",
		CheckingState = "检查中",
		ReadyState = "就绪",
		IncompleteState = "不完整",
		UnsupportedState = "不支持",
		MissingState = "未导入",
		GenericImportError = "无法导入所选文件。",
		CancelledError = "已取消文件选择。",
		UnsupportedFileError = "所选文件包含不支持的游戏资源。",
		ExecutableContentError = "不能导入可执行文件。",
		InsufficientSpaceError = "可用空间不足，无法导入这些文件。",
		IncompleteBaseContentError =
			"所选文件不包含完整的《红色警戒 2》基础游戏内容。",
		DuplicateFileError = "多个所选文件使用了相同的文件名。",
		IoFailureError = "无法读取或复制文件，请检查访问权限后重试。",
		LicenseTitle = "许可证与资源说明",
		LicenseBody =
			"NUKE HOUR 是独立的开源项目，与 Electronic Arts 无隶属、认可或赞助关系。应用不包含任何 " +
				"Electronic Arts 游戏资源；玩家必须从合法拥有的正版副本自行导入。" +
				"\n\n游戏引擎依据 GNU GPL v3 或更高版本发布。源代码与构建说明随项目提供。",
	};

	/// <summary>
	/// Each property defaults to an empty string and has a private init. Values are therefore set
	/// only by the two initializers above and never change afterwards.
	/// </summary>
	public string Running { get; private init; } = string.Empty;
	public string StartupFailureTitle { get; private init; } = string.Empty;
	public string StartupFailureMessage { get; private init; } = string.Empty;
	public string ChooseFiles { get; private init; } = string.Empty;
	public string ImportBase { get; private init; } = string.Empty;
	public string ImportYuri { get; private init; } = string.Empty;
	public string ViewLicense { get; private init; } = string.Empty;
	public string Retry { get; private init; } = string.Empty;
	public string ContinueGame { get; private init; } = string.Empty;
	public string Close { get; private init; } = string.Empty;
	public string CheckingTitle { get; private init; } = string.Empty;
	public string NeedsBaseTitle { get; private init; } = string.Empty;
	public string ImportingTitle { get; private init; } = string.Empty;
	public string NeedsYuriTitle { get; private init; } = string.Empty;
	public string ReadyTitle { get; private init; } = string.Empty;
	public string ErrorTitle { get; private init; } = string.Empty;
	public string CheckingMessage { get; private init; } = string.Empty;
	public string NeedsBaseMessage { get; private init; } = string.Empty;
	public string NeedsYuriMessage { get; private init; } = string.Empty;
	public string ReadyMessage { get; private init; } = string.Empty;
	public string ImportingMessage { get; private init; } = string.Empty;
	public string CancelledMessage { get; private init; } = string.Empty;
	public string StatusFormat { get; private init; } = string.Empty;
	public string CheckingState { get; private init; } = string.Empty;
	public string ReadyState { get; private init; } = string.Empty;
	public string IncompleteState { get; private init; } = string.Empty;
	public string UnsupportedState { get; private init; } = string.Empty;
	public string MissingState { get; private init; } = string.Empty;
	public string GenericImportError { get; private init; } = string.Empty;
	public string CancelledError { get; private init; } = string.Empty;
	public string UnsupportedFileError { get; private init; } = string.Empty;
	public string ExecutableContentError { get; private init; } = string.Empty;
	public string InsufficientSpaceError { get; private init; } = string.Empty;
	public string IncompleteBaseContentError { get; private init; } = string.Empty;
	public string DuplicateFileError { get; private init; } = string.Empty;
	public string IoFailureError { get; private init; } = string.Empty;
	public string LicenseTitle { get; private init; } = string.Empty;
	public string LicenseBody { get; private init; } = string.Empty;

	/// <summary>
	/// The private constructor keeps the English and Chinese instances as the only ones that exist.
	/// </summary>
	IosNativeStrings()
	{
	}

	/// <summary>
	/// The match is an exact, case-sensitive ordinal comparison. For example, zh-cn, zh-Hans and
	/// null all fall through to English.
	/// </summary>
	public static IosNativeStrings ForLanguage(string language) =>
		language == "zh-CN" ? Chinese : English;

	/// <summary>
	/// Gives the title for the wizard's current step. Any state not listed here gets ErrorTitle.
	/// </summary>
	public string WizardTitle(IosContentImportState state) => state switch
	{
		IosContentImportState.Checking => CheckingTitle,
		IosContentImportState.NeedsBase => NeedsBaseTitle,
		IosContentImportState.Importing => ImportingTitle,
		IosContentImportState.NeedsYuriOptional => NeedsYuriTitle,
		IosContentImportState.Ready => ReadyTitle,
		_ => ErrorTitle,
	};

	/// <summary>
	/// Turns an import error code into a message. Generic and any unlisted code both give
	/// GenericImportError.
	/// </summary>
	public string ImportError(ZenlaTec.Mods.RA2.Content.RetailImportError error) =>
		error switch
		{
			ZenlaTec.Mods.RA2.Content.RetailImportError.Generic => GenericImportError,
			ZenlaTec.Mods.RA2.Content.RetailImportError.Cancelled => CancelledError,
			ZenlaTec.Mods.RA2.Content.RetailImportError.UnsupportedContent => UnsupportedFileError,
			ZenlaTec.Mods.RA2.Content.RetailImportError.ExecutableContent => ExecutableContentError,
			ZenlaTec.Mods.RA2.Content.RetailImportError.InsufficientSpace => InsufficientSpaceError,
			ZenlaTec.Mods.RA2.Content.RetailImportError.IncompleteBaseContent => IncompleteBaseContentError,
			ZenlaTec.Mods.RA2.Content.RetailImportError.DuplicateFileName => DuplicateFileError,
			ZenlaTec.Mods.RA2.Content.RetailImportError.IoFailure => IoFailureError,
			_ => GenericImportError,
		};

	/// <summary>
	/// Builds the one-line status summary for the four content areas. For example, take Base Ready,
	/// Yuri in a state StateText does not list, Audio Incomplete and Maps Ready. The English text
	/// then reads "Base game: Ready   Yuri's Revenge: Not imported   Audio: Incomplete   Maps:
	/// Ready".
	/// </summary>
	public string ContentStatus(ZenlaTec.Mods.RA2.Content.RetailContentStatus? status)
	{
		// A null status means no check result exists yet, so all four slots show the checking
		// text.
		if (status is null)
			return string.Format(
				StatusFormat,
				CheckingState,
				CheckingState,
				CheckingState,
				CheckingState);

		// Slot order follows StatusFormat: base, Yuri, audio, maps. Both templates must keep only
		// the placeholders {0} to {3}, because a higher index makes string.Format throw
		// FormatException.
		return string.Format(
			StatusFormat,
			StateText(status.Base),
			StateText(status.Yuri),
			StateText(status.Audio),
			StateText(status.Maps));
	}

	/// <summary>
	/// Ready, Incomplete and Unsupported have their own words. Every other state displays as not
	/// imported.
	/// </summary>
	string StateText(ZenlaTec.Mods.RA2.Content.ContentState state) => state switch
	{
		ZenlaTec.Mods.RA2.Content.ContentState.Ready => ReadyState,
		ZenlaTec.Mods.RA2.Content.ContentState.Incomplete => IncompleteState,
		ZenlaTec.Mods.RA2.Content.ContentState.Unsupported => UnsupportedState,
		_ => MissingState,
	};
}
