/*
 * Boots the game on iOS. At launch it reads the native language from settings.yaml in the
 * Documents support folder, installs a fatal-error handler, sets up audio and the root window, and
 * installs platform, nearby-networking and file-system-loader overrides. Once the view controller
 * reports landscape, a content import coordinator runs and then calls back to build the engine
 * arguments and start the game. Later lifecycle callbacks pause, resume or shut down hang
 * diagnostics and nearby networking, and termination also removes the exception handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Foundation;
using UIKit;
using AVFoundation;
using ZenlaTec;
using ZenlaTec.Network;

namespace ZenlaTec.iOS
{
	/// <summary>
	/// Holds one instance of each loader type that the factory override below can create; Touch is
	/// called just before Game.InitializeAndRun.
	/// </summary>
	static class AotPreserve
	{
		static readonly ZenlaTec.Mods.Cnc.FileSystem.MixLoader Mix = new();
		static readonly ZenlaTec.Mods.Cnc.FileSystem.AudioBagLoader AudioBag = new();
		static readonly IosContentFileSystemLoader ContentInstaller = new();

		public static void Touch()
		{
			GC.KeepAlive(Mix);
			GC.KeepAlive(AudioBag);
			GC.KeepAlive(ContentInstaller);
		}
	}

	[Register("AppDelegate")]
	public sealed class AppDelegate : UIApplicationDelegate
	{
		IosContentImportCoordinator contentImportCoordinator;
		UnhandledExceptionEventHandler unhandledExceptionHandler;

		public override UIWindow Window { get; set; }

		public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
		{
			// Disable idle timer so the display doesn't sleep during gameplay
			application.IdleTimerDisabled = true;

			Platform.OverrideHostPlatform(PlatformType.IOS);

			var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			var supportPath = Path.Combine(docs, "ZenlaTec");
			// Creates the support folder if it is missing, and does nothing if it already exists,
			// so settings.yaml can be read from it and diagnostics can write into it.
			Directory.CreateDirectory(supportPath);
			var nativeLanguage = IosNativeLanguage.Resolve(Path.Combine(supportPath, "settings.yaml"));
			var nativeStrings = IosNativeStrings.ForLanguage(nativeLanguage.EffectiveLanguage);
			// Installed before the remaining launch steps, so an unhandled exception from here on
			// is reported together with the support path.
			RegisterUnhandledExceptionHandler(supportPath);

			ZenlaTec.Support.RuntimeResourceSampler.ThermalStateProvider = () => NSProcessInfo.ProcessInfo.ThermalState.ToString();

			GeneratedAotObjectRegistryRegistration.RegisterAll();

			// Configure audio session for game audio
			var session = AVAudioSession.SharedInstance();
			// Playback with MixWithOthers lets game audio play alongside audio from other apps.
			session.SetCategory(AVAudioSessionCategory.Playback, AVAudioSessionCategoryOptions.MixWithOthers);
			session.SetActive(true);

			var rootViewController = new ViewController(nativeStrings);
			Window = new UIWindow(UIScreen.MainScreen.Bounds) { RootViewController = rootViewController };
			Window.MakeKeyAndVisible();

			var bundlePath = NSBundle.MainBundle.ResourcePath;
			// A missing or empty resource path stops the launch before diagnostics, networking and
			// the overrides are installed.
			if (string.IsNullOrEmpty(bundlePath))
				throw new InvalidOperationException("ZenlaTec iOS bundle resource path is unavailable.");

			HangDiagnostics.Start(supportPath);
			// Resume is also called from OnActivated, which pairs with the Pause in
			// DidEnterBackground.
			HangDiagnostics.Resume();
			IosMetricKitDiagnostics.Start(supportPath);

			NearbyGameNetworking.InstallService(new ZenlaTec.Platforms.Default.IosNearbyGameService());

			Game.PlatformFactoryOverride = _ => new ZenlaTec.Platforms.Default.IosPlatform();

			// Construct the file system loaders directly so the AOT build can create them by format name.
			ObjectCreator.LoaderFactoryOverride = static format => format switch
			{
				"Mix" => new ZenlaTec.Mods.Cnc.FileSystem.MixLoader(),
				"AudioBag" => new ZenlaTec.Mods.Cnc.FileSystem.AudioBagLoader(),
				"ContentInstallerFileSystem" => new IosContentFileSystemLoader(),
				_ => null,
			};

			// Nothing below runs until StartInLandscape invokes this callback. The game itself
			// starts only when the coordinator calls the inner callback.
			rootViewController.StartInLandscape(() =>
			{
				contentImportCoordinator = new IosContentImportCoordinator(rootViewController, bundlePath, supportPath, () =>
				{
					try
					{
						var sceneSize = rootViewController.View.Bounds.Size;
						// Bounds are in points, so they are rounded and clamped to at least 1. For
						// example, 844.4 becomes 844, and a zero-sized view becomes 1.
						var sceneWidth = Math.Max(1, (int)Math.Round(sceneSize.Width));
						var sceneHeight = Math.Max(1, (int)Math.Round(sceneSize.Height));
						var display = IosDisplayLayout.ForScene(sceneWidth, sceneHeight);
						// UIScale is written with the invariant culture and up to four decimals,
						// so 1.25 gives "1.25" and 2 gives "2", with a dot in every locale.
						var args = new List<string>
						{
							$"Engine.EngineDir={bundlePath}",
							$"Engine.SupportDir={supportPath}",
							$"Engine.SystemLanguage={nativeLanguage.SystemLanguageTag}",
							$"Engine.LaunchPath={NSBundle.MainBundle.ExecutablePath}",
							"Game.Mod=ra2",
							"Game.UseClassicMouseStyle=true",
							"Graphics.Mode=Fullscreen",
							$"Graphics.FullscreenSize={display.Width},{display.Height}",
							$"Graphics.UIScale={display.UiScale.ToString("0.####", CultureInfo.InvariantCulture)}",
						};
						// Two mod folders are searched, the bundled one listed first and then the
						// one in the writable support folder.
						args.Add($"Engine.ModSearchPaths={bundlePath}/mods,{supportPath}/mods");

						var skirmishTarget = Environment.GetEnvironmentVariable("ZENLATEC_IOS_AUTOTEST_SKIRMISH");
						var skirmishArg = IosDevelopmentLaunch.BuildSkirmishArgument(skirmishTarget);
						// The skirmish argument is added only when BuildSkirmishArgument returns
						// one, for example when the environment variable is set.
						if (skirmishArg != null)
						{
							args.Add(skirmishArg);
							Console.WriteLine($"ZenlaTec iOS automatic skirmish target: {skirmishTarget}");
						}

						var benchPrefix = Environment.GetEnvironmentVariable("ZENLATEC_IOS_PERF_PREFIX");
						// An unset or blank prefix leaves out the benchmark argument.
						if (!string.IsNullOrWhiteSpace(benchPrefix))
							args.Add($"Launch.Benchmark={benchPrefix}");

						Console.WriteLine($"ZenlaTec iOS scene: {display.Width}x{display.Height} points; " +
							$"adaptive UI: {display.EffectiveWidth}x{display.EffectiveHeight} at {display.UiScale:0.###}x");
						AotPreserve.Touch();
						Game.InitializeAndRun(args.ToArray());
					}
					catch (Exception ex)
					{
						// Any startup failure is logged, passed to the fatal handler, recorded in
						// the smoke-test journal and shown on screen, in that order.
						Console.WriteLine($"ZenlaTec iOS startup failed: {ex}");
						ExceptionHandler.HandleFatalError(ex);
						IosSmokeTestJournal.RecordFailure(ex);
						rootViewController.ShowStartupFailure(ex.ToString());
					}
				}, nativeStrings);
				contentImportCoordinator.Start();
			});

			return true;
		}

		void RegisterUnhandledExceptionHandler(string supportPath)
		{
			// Guards against attaching the same handler twice if this method is called again.
			if (unhandledExceptionHandler != null)
				return;

			unhandledExceptionHandler = (_, args) => ExceptionHandler.HandleFatalError(args.ExceptionObject, supportPath);
			AppDomain.CurrentDomain.UnhandledException += unhandledExceptionHandler;
		}

		void UnregisterUnhandledExceptionHandler()
		{
			if (unhandledExceptionHandler == null)
				return;

			AppDomain.CurrentDomain.UnhandledException -= unhandledExceptionHandler;
			// Clearing the field allows a later RegisterUnhandledExceptionHandler call to attach a
			// new handler.
			unhandledExceptionHandler = null;
		}

		public override void DidEnterBackground(UIApplication application)
		{
			HangDiagnostics.Pause();
			NearbyGameNetworking.Suspend();
		}

		public override void OnActivated(UIApplication application)
		{
			HangDiagnostics.Resume();
			NearbyGameNetworking.Resume();
		}

		public override void WillTerminate(UIApplication application)
		{
			// Networking is shut down before MetricKit diagnostics stop and the handler is
			// removed.
			NearbyGameNetworking.Shutdown();
			IosMetricKitDiagnostics.Stop();
			UnregisterUnhandledExceptionHandler();
		}
	}
}
