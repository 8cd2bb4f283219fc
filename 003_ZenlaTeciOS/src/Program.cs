/*
 * Starts UIKit's application loop with AppDelegate as the app delegate.
 */
namespace ZenlaTec.iOS
{
	static class Program
	{
		static void Main(string[] args)
		{
			UIKit.UIApplication.Main(args, null, typeof(AppDelegate));
		}
	}
}
