// Stand-in for iOS AVFoundation: the audio session the app configures (no sound on the text device).
using Foundation;

namespace AVFoundation;

public enum AVAudioSessionCategory
{
	Ambient,
	SoloAmbient,
	Playback,
	Record,
	PlayAndRecord
}

[Flags]
public enum AVAudioSessionCategoryOptions
{
	MixWithOthers = 1
}

public class AVAudioSession : NSObject
{
	static readonly AVAudioSession Shared = new();

	public static AVAudioSession SharedInstance() => Shared;

	public AVAudioSessionCategory Category { get; private set; } = AVAudioSessionCategory.SoloAmbient;
	public AVAudioSessionCategoryOptions CategoryOptions { get; private set; }
	public bool Active { get; private set; }

	/// <summary>
	/// Only stores the values and always returns null, where iOS can return an error.
	/// </summary>
	public NSError? SetCategory(AVAudioSessionCategory category, AVAudioSessionCategoryOptions options)
	{
		Category = category;
		CategoryOptions = options;
		return null;
	}

	public bool SetActive(bool active)
	{
		Active = active;
		return true;
	}
}
