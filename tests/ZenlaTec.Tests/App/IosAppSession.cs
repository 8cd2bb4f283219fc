using System.Diagnostics;
using System.Text;

namespace ZenlaTec.Tests.App;

/// <summary>
/// Runs the app (ZenlaTec.iOS.dll beside the tests) on the text-mode iOS stand-in in its own process, with
/// HOME in a temp folder, answering each expected screen text with a line of input.
/// </summary>
sealed class IosAppSession
{
	public string Home { get; } = Path.Combine(Path.GetTempPath(), "ios-app-" + Guid.NewGuid().ToString("N"));
	public string SupportPath => Path.Combine(Home, "Documents", "ZenlaTec");
	/// <summary>Runs before each line is sent, with that line.</summary>
	public Action<string> BeforeSend { get; init; } = _ => { };

	/// <summary>Waits for each step's text, then sends its line; the input ends after the last step.</summary>
	public string Run(params (string WaitFor, string Send)[] steps) => Run(new Dictionary<string, string>(), steps);

	public string Run(Dictionary<string, string> environment, params (string WaitFor, string Send)[] steps)
	{
		Directory.CreateDirectory(Home);
		var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZenlaTec.iOS.dll")])
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			WorkingDirectory = Home,
		};
		start.Environment["HOME"] = Home;
		start.Environment.Remove("XDG_DOCUMENTS_DIR");
		start.Environment["LANG"] = "en_US.UTF-8";
		foreach (var (key, value) in environment)
			start.Environment[key] = value;

		using var process = Process.Start(start)!;
		var output = new StringBuilder();
		var seen = new SemaphoreSlim(0);
		process.OutputDataReceived += (_, e) =>
		{
			lock (output)
				output.AppendLine(e.Data);
			seen.Release();
		};
		process.ErrorDataReceived += (_, e) =>
		{
			lock (output)
				output.AppendLine(e.Data);
		};
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		var printed = 0;
		foreach (var (waitFor, send) in steps)
		{
			var deadline = DateTime.UtcNow.AddSeconds(60);
			while (true)
			{
				lock (output)
				{
					var index = output.ToString().IndexOf(waitFor, printed, StringComparison.Ordinal);
					if (index >= 0)
					{
						printed = index + waitFor.Length;
						break;
					}
				}

				if (!seen.Wait(1000) && (process.HasExited || DateTime.UtcNow > deadline))
					throw new Xunit.Sdk.XunitException($"The app never showed \"{waitFor}\":\n{output}");
			}

			BeforeSend(send);
			process.StandardInput.WriteLine(send);
		}

		process.StandardInput.Close();
		if (!process.WaitForExit(60_000))
			process.Kill(true);
		process.WaitForExit();
		lock (output)
			return output.ToString();
	}
}
