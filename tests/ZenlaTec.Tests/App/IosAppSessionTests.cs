/*
 * Drives the built app as a separate process through IosAppSession, feeding it lines whenever an
 * expected screen text appears. The tests then assert on the combined stdout and stderr and on
 * files left under the session's support folder. They cover a full import and game start, a second
 * start that reuses the same HOME, import errors and cancellation, and content that is damaged
 * after import. A further test shows that a saved language setting switches the UI strings.
 */
using ZenlaTec.Tests.Ra2Content;

namespace ZenlaTec.Tests.App;

/// <summary>The app's jobs, run as `dotnet run --project 003_ZenlaTeciOS` runs them: screens out, taps in.</summary>
public class IosAppSessionTests
{
	[Fact]
	public void Imports_a_base_folder_enters_the_game_and_finds_it_again_on_the_next_start()
	{
		var folder = Ra2ContentFixtures.TempFolder();
		Ra2ContentFixtures.WriteContentFolder(folder);
		// An extra 10-byte theme.mix is expected to be listed as imported alongside the required
		// files.
		File.WriteAllBytes(Path.Combine(folder, "theme.mix"), new byte[10]);
		var app = new IosAppSession();

		// The ":background" and ":activate" lines are sent between import and entry so the run
		// also covers the engine suspending and resuming its nearby game service. The empty last
		// line ends the script, which closes input.
		var first = app.Run(
			("[ Choose Game Files ]", "Choose Game Files"),
			("[document picker", folder),
			("[ Enter Game ]", ":background"),
			("entered the background", ":activate"),
			("became active", "Enter Game"),
			("[engine] mounted", ""));
		Assert.Contains("Import Game Content", first);
		Assert.Contains("| Importing\n| Validating and copying", first.Replace("\r", ""));
		Assert.Contains("| Ready\n| The legally owned game content check is complete.", first.Replace("\r", ""));
		Assert.Contains("● ra2.mix  已导入", first);
		Assert.Contains("● language.mix  已导入", first);
		Assert.Contains("● theme.mix（RA2 背景音乐）  已导入", first);
		Assert.Contains("Base game: Ready", first);
		Assert.Contains("[engine] nearby game service suspended", first);
		Assert.Contains("[engine] nearby game service active", first);
		Assert.Contains("starting mod 'ra2'", first);
		Assert.Contains("mounted ra2.mix", first);
		// Carriage returns are stripped and trailing newlines collapsed to one, so the tail
		// comparison holds on any platform's line endings.
		Assert.EndsWith("[engine] nearby game service shut down\n[device] input ended: the app was terminated\n", first.Replace("\r", "").TrimEnd('\n') + "\n");

		// The same session object means the same HOME, so the previously imported content must be
		// found without showing the import screen again.
		var second = app.Run(("[ Enter Game ]", "Enter Game"), ("[engine] mounted", ""));
		Assert.DoesNotContain("Import Game Content", second);
		Assert.Contains("mounted language.mix", second);
	}

	[Fact]
	public void Shows_the_import_errors_and_the_cancelled_message()
	{
		var incomplete = Ra2ContentFixtures.TempFolder();
		Ra2ContentFixtures.WriteContentFolder(incomplete);
		File.Delete(Path.Combine(incomplete, "language.mix"));
		var executable = Path.Combine(incomplete, "game.exe");
		// A file named game.exe is offered on its own to trigger the executable refusal.
		File.WriteAllBytes(executable, [0x4d, 0x5a]);

		var output = new IosAppSession().Run(
			("[ Choose Game Files ]", "Choose Game Files"),
			("[document picker", incomplete),
			("Import Incomplete", "Choose Game Files"),
			("[document picker", executable),
			("Executable files cannot be imported.", "Choose Game Files"),
			("[document picker", ""));
		Assert.Contains("The selected files do not contain a complete Red Alert 2 base installation.", output);
		Assert.Contains("File selection was cancelled.", output);
		Assert.DoesNotContain("[ Enter Game ]", output);
	}

	[Fact]
	public void Damaged_content_at_the_engine_start_shows_the_startup_failure()
	{
		var folder = Ra2ContentFixtures.TempFolder();
		Ra2ContentFixtures.WriteContentFolder(folder);
		// The session is declared first so the BeforeSend lambda can read its SupportPath once it
		// is assigned.
		IosAppSession app = null!;
		app = new IosAppSession
		{
			BeforeSend = line =>
			{
				if (line != "Enter Game")
					return;
				// Single() requires exactly one imported ra2.mix under Content. Its last byte is
				// flipped just before "Enter Game", so import succeeds but the engine start sees
				// invalid content.
				var imported = Directory.GetFiles(Path.Combine(app.SupportPath, "Content"), "ra2.mix", SearchOption.AllDirectories).Single();
				var bytes = File.ReadAllBytes(imported);
				bytes[^1] ^= 0xff;
				File.WriteAllBytes(imported, bytes);
			},
		};

		var output = app.Run(("[ Choose Game Files ]", "Choose Game Files"), ("[document picker", folder), ("[ Enter Game ]", "Enter Game"),
			("could not start", ""));
		Assert.Contains("ZenlaTec iOS startup failed: System.InvalidOperationException: No playable imported content (Invalid).", output);
		Assert.Contains("| An unexpected error prevented the game from starting.", output);
		Assert.Contains("| System.InvalidOperationException: No playable imported content (Invalid).", output);
		Assert.DoesNotContain("[engine] mounted", output);
		// The failure must also be written to the journal and the exception log under Logs, not
		// only shown on screen.
		Assert.Contains("startup-failure\tSystem.InvalidOperationException", File.ReadAllText(Path.Combine(app.SupportPath, "Logs", "smoke-test.journal")));
		Assert.Contains("No playable imported content", File.ReadAllText(Path.Combine(app.SupportPath, "Logs", "exception.log")));
	}

	[Fact]
	public void Saved_language_gives_the_Chinese_strings()
	{
		var app = new IosAppSession();
		Directory.CreateDirectory(app.SupportPath);
		// The settings file is written before the first run, tab-indented, so the very first
		// screen already uses the Chinese strings.
		File.WriteAllText(Path.Combine(app.SupportPath, "settings.yaml"), "Game:\n\tLanguage: zh-CN\n");
		var output = app.Run(("[ 选择正版游戏文件 ]", ""));
		Assert.Contains("导入正版游戏资源", output);
	}
}
