// Stand-in for the engine's YAML error type, caught by the iOS app when it reads settings.yaml.
namespace ZenlaTec
{
	public partial class YamlException : Exception
	{
		public YamlException(string message) : base(message) { }
	}
}
