using ZenlaTec.Mods.RA2.Content;

namespace ZenlaTec.iOS;

/// <summary>
/// Drives the content wizard: checks the support folder's imported content, offers the folder picker,
/// runs the RA2 import chain on the picked folder (discovery, archive validation, profile choice,
/// publication to the generation store), shows the outcome, and once the base game is ready offers
/// "Enter game", which dismisses the wizard and starts the engine.
/// </summary>
public sealed partial class IosContentImportCoordinator
{
	readonly ViewController viewController;
	readonly string bundlePath;
	readonly string supportPath;
	readonly Action startGame;
	readonly IosNativeStrings strings;
	readonly IosRetailContentPicker picker = new();
	ImportedContent imported = ImportedContent.None;

	public IosContentImportCoordinator(ViewController viewController, string bundlePath, string supportPath, Action startGame, IosNativeStrings strings)
	{
		this.viewController = viewController ?? throw new ArgumentNullException(nameof(viewController));
		this.bundlePath = bundlePath ?? throw new ArgumentNullException(nameof(bundlePath));
		this.supportPath = supportPath ?? throw new ArgumentNullException(nameof(supportPath));
		this.startGame = startGame ?? throw new ArgumentNullException(nameof(startGame));
		this.strings = strings ?? throw new ArgumentNullException(nameof(strings));
	}

	/// <summary>Shows the check, then runs it on the next main-loop turn.</summary>
	public void Start()
	{
		Show(IosContentImportState.Checking, null);
		viewController.BeginInvokeOnMainThread(() =>
		{
			try
			{
				imported = CheckImportedContent(supportPath);
				ShowSettled(null);
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine($"ZenlaTec content check failed: {exception.GetType().Name}: {exception.Message}");
				imported = ImportedContent.None;
				Show(IosContentImportState.Error, strings.GenericImportError);
			}
		});
	}

	void ChooseFiles() => picker.Present(viewController, ImportSelectionAsync, Imported, Cancelled, Failed);

	Task<RetailImportResult> ImportSelectionAsync(IReadOnlyList<string> paths)
	{
		Show(IosContentImportState.Importing, null);
		return Task.Run(() => Import(paths));
	}

	void Imported(RetailImportResult result)
	{
		var outcome = Outcome(result);
		if (outcome.Content != null)
			imported = outcome.Content;
		if (outcome.Error is { } error)
			Show(IosContentImportState.Error, strings.ImportError(error));
		else
			ShowSettled(null);
	}

	void Cancelled() => ShowSettled(strings.CancelledMessage);

	void Failed(Exception exception)
	{
		Console.Error.WriteLine($"ZenlaTec content import failed: {exception.GetType().Name}: {exception.Message}");
		Show(IosContentImportState.Error, strings.GenericImportError);
	}

	void ContinueGame()
	{
		viewController.DismissContentImportWizard();
		startGame();
	}

	/// <summary>Ready with the soundtrack, NeedsYuriOptional without it, NeedsBase until the base game is ready.</summary>
	void ShowSettled(string? overrideMessage)
	{
		var settled = !imported.BaseReady ? IosContentImportState.NeedsBase
			: imported.Files.Contains("theme.mix") ? IosContentImportState.Ready
			: IosContentImportState.NeedsYuriOptional;
		Show(settled, overrideMessage);
	}

	void Show(IosContentImportState newState, string? overrideMessage)
	{
		var message = overrideMessage ?? newState switch
		{
			IosContentImportState.Checking => strings.CheckingMessage,
			IosContentImportState.NeedsBase => strings.NeedsBaseMessage,
			IosContentImportState.Importing => strings.ImportingMessage,
			IosContentImportState.NeedsYuriOptional => strings.NeedsYuriMessage,
			IosContentImportState.Ready => strings.ReadyMessage,
			_ => strings.GenericImportError,
		};
		var status = newState == IosContentImportState.Checking ? null : imported.Status;
		var model = new IosContentWizardModel
		{
			Title = strings.WizardTitle(newState),
			Message = message + "\n" + strings.ContentStatus(status),
			State = newState,
			Ra2Imported = imported.Files.Contains("ra2.mix"),
			LanguageImported = imported.Files.Contains("language.mix"),
			Ra2MusicImported = imported.Files.Contains("theme.mix"),
			Ra2MdImported = imported.Files.Contains("ra2md.mix"),
			LangMdImported = imported.Files.Contains("langmd.mix"),
			YuriMusicImported = imported.Files.Contains("thememd.mix"),
		};
		// Entering the game needs a ready base game and no import in progress.
		var canContinue = imported.BaseReady && newState is not (IosContentImportState.Importing or IosContentImportState.Checking);
		viewController.ShowContentImportWizard(model, ChooseFiles, canContinue ? ContinueGame : null);
	}

	/// <summary>What the active imported generation holds: file names, readiness, and whether the base game can start.</summary>
	sealed record ImportedContent(IReadOnlySet<string> Files, RetailContentStatus? Status, bool BaseReady)
	{
		public static ImportedContent None { get; } = new(new HashSet<string>(), null, false);
	}
}
