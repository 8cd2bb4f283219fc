// Stand-in for the iOS device: a text-mode main loop. It launches the app delegate, drains the main
// queue, prints the visible view tree after each turn and reads standard input: a button's title taps
// it; while a document picker is shown a line is the picked folder path (an empty line cancels);
// ":background" / ":activate" send the lifecycle events; end of input sends WillTerminate.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using CoreFoundation;
using Foundation;

namespace UIKit;

static class TextDevice
{
	const string NativeStandIn = "libZenlaTecIosInternal.so";
	static string? lastScreen;

	internal static UIWindow? KeyWindow { get; set; }

	/// <summary>"__Internal" (native code linked into an iOS app) resolves to the stand-in library built beside this assembly.</summary>
	[ModuleInitializer]
	internal static void InstallNativeResolver() =>
		AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) => name == "__Internal"
			? NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(TextDevice).Assembly.Location)!, NativeStandIn))
			: IntPtr.Zero;

	internal static void Run(UIApplicationDelegate appDelegate)
	{
		SynchronizationContext.SetSynchronizationContext(new MainQueueSynchronizationContext());
		// Every iOS app has its own Documents folder.
		Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
		var application = new UIApplication();
		if (!appDelegate.FinishedLaunching(application, new NSDictionary()))
			return;

		var echo = Console.IsInputRedirected;
		while (true)
		{
			Turn();
			if (DispatchQueue.MainQueue.Busy)
			{
				DispatchQueue.MainQueue.WaitForWork();
				continue;
			}

			var line = Console.In.ReadLine();
			if (line == null)
			{
				appDelegate.WillTerminate(application);
				Console.WriteLine("[device] input ended: the app was terminated");
				return;
			}

			if (echo)
				Console.WriteLine("> " + line);
			Handle(line, appDelegate, application);
			// Handling the input is a turn of its own: its screen shows before queued work runs.
			Print();
		}
	}

	static void Turn()
	{
		DispatchQueue.MainQueue.Drain();
		var root = KeyWindow?.RootViewController;
		if (root != null)
		{
			root.ViewDidLayoutSubviews();
			if (!root.Appeared)
			{
				root.Appeared = true;
				root.ViewDidAppear(false);
			}
		}

		if (!DispatchQueue.MainQueue.HasWork)
			Print();
	}

	static void Print()
	{
		var screen = Screen();
		if (screen != lastScreen)
			Console.Write(screen);
		lastScreen = screen;
	}

	static void Handle(string line, UIApplicationDelegate appDelegate, UIApplication application)
	{
		if (Presented() is UIDocumentPickerViewController picker)
		{
			picker.DismissViewController(true, null);
			if (line.Trim().Length == 0)
				picker.Delegate?.WasCancelled(picker);
			else
				picker.Delegate?.DidPickDocument(picker, [NSUrl.FromFilename(line.Trim())]);
			return;
		}

		switch (line.Trim())
		{
			case ":background":
				appDelegate.DidEnterBackground(application);
				Console.WriteLine("[device] the app entered the background");
				return;
			case ":activate":
				appDelegate.OnActivated(application);
				Console.WriteLine("[device] the app became active");
				return;
			case "":
				return;
		}

		var button = KeyWindow == null ? null : Buttons(KeyWindow).FirstOrDefault(b => b.TitleLabel?.Text == line.Trim());
		if (button == null)
			Console.WriteLine($"[device] no button titled \"{line.Trim()}\" on screen");
		else
			button.Tap();
	}

	static UIViewController? Presented()
	{
		UIViewController? top = null;
		for (var vc = KeyWindow?.RootViewController?.PresentedViewController; vc != null; vc = vc.PresentedViewController)
			top = vc;
		return top;
	}

	static IEnumerable<UIButton> Buttons(UIView view)
	{
		if (view.Hidden)
			yield break;
		if (view is UIButton button)
			yield return button;
		foreach (var sub in view.Subviews)
			foreach (var found in Buttons(sub))
				yield return found;
	}

	static string Screen()
	{
		var text = new StringBuilder();
		var bounds = UIScreen.MainScreen.Bounds;
		text.AppendLine($"+-- screen {bounds.Width}x{bounds.Height} --");
		if (KeyWindow != null)
			foreach (var line in Lines(KeyWindow))
				text.AppendLine("| " + line);
		if (Presented() is UIDocumentPickerViewController)
			text.AppendLine("| [document picker: type a folder path; an empty line cancels]");
		text.AppendLine("+--");
		return text.ToString();
	}

	static IEnumerable<string> Lines(UIView view)
	{
		if (view.Hidden)
			return [];
		switch (view)
		{
			case UIButton button:
				return [$"[ {button.TitleLabel?.Text} ]"];
			case UILabel label:
				return string.IsNullOrEmpty(label.Text) ? [] : label.Text.Split('\n');
		}

		var lines = view.Subviews.SelectMany(Lines).ToList();
		if (view is UIStackView { Axis: UILayoutConstraintAxis.Horizontal } && lines.Count > 0)
			return [string.Join("  ", lines)];
		return lines;
	}
}
