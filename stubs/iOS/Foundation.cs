// Stand-in for iOS Foundation: the members the app calls, backed by this process and machine.
using CoreFoundation;

namespace Foundation;

[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute(string name) : Attribute
{
	public string Name { get; } = name;
}

public class NSObject
{
	/// <summary>Queued on the main loop; never runs inline.</summary>
	public void BeginInvokeOnMainThread(Action action) => DispatchQueue.MainQueue.DispatchAsync(action);
}

public class NSDictionary : NSObject
{
}

public class NSError : NSObject
{
	public NSError(string description) => LocalizedDescription = description;
	public string LocalizedDescription { get; }
}

public class NSUrl : NSObject
{
	NSUrl(string path) => Path = path;
	public static NSUrl FromFilename(string path) => new(System.IO.Path.GetFullPath(path));
	public string? Path { get; }
	public bool StartAccessingSecurityScopedResource() => true;
	public void StopAccessingSecurityScopedResource() { }
}

public class NSBundle : NSObject
{
	public static NSBundle MainBundle { get; } = new();
	/// <summary>The app's output folder, where its bundle resources are copied.</summary>
	public string? ResourcePath => AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
	public string? ExecutablePath => Environment.ProcessPath;
}

public enum NSProcessInfoThermalState
{
	Nominal,
	Fair,
	Serious,
	Critical
}

public class NSProcessInfo : NSObject
{
	public static NSProcessInfo ProcessInfo { get; } = new();
	public NSProcessInfoThermalState ThermalState => NSProcessInfoThermalState.Nominal;
}

public class NSLocale : NSObject
{
	/// <summary>The machine's locale (LC_ALL, LC_MESSAGES, LANG) as a language tag: zh_CN.UTF-8 gives zh-CN.</summary>
	public static string[] PreferredLanguages
	{
		get
		{
			var tag = new[] { "LC_ALL", "LC_MESSAGES", "LANG" }
				.Select(name => Environment.GetEnvironmentVariable(name)?.Split('.', '@')[0].Replace('_', '-'))
				.FirstOrDefault(value => !string.IsNullOrEmpty(value) && value != "C" && value != "POSIX");
			return [tag ?? "en"];
		}
	}
}
