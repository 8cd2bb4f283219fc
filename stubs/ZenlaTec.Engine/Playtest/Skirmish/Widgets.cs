// Stand-in for the engine's widgets that the covenant playtest traits and menu logics use: buttons, labels, fields and panels
// (no drawing), the chrome logic base, ObjectCreator.UseCtor, a connection logic with no network, and the menu's time step.
namespace ZenlaTec.Mods.Common.Widgets { public partial class ButtonWidget { } }

namespace ZenlaTec.Mods.Common.Widgets
{
	/// <summary>A button: a click runs OnClick unless the button is disabled.</summary>
	public partial class ButtonWidget : ZenlaTec.Widgets.Widget
	{
		public Action OnClick = () => { };
		public Func<bool> IsDisabled = () => false;
	}

	public partial class LabelWidget : ZenlaTec.Widgets.Widget { public Func<string> GetText = () => ""; }
	public partial class LabelWithTooltipWidget : LabelWidget { }
	public partial class PasswordFieldWidget : ZenlaTec.Widgets.Widget { public string Text = ""; }
	public partial class ScrollPanelWidget : ZenlaTec.Widgets.Widget { }
	public partial class ScrollItemWidget : ButtonWidget { }
}

namespace ZenlaTec.Mods.Common.Widgets.Logic
{
	/// <summary>Opens a connection to a server; the text-mode stand-in has no network, so it reports the connection failed.</summary>
	public static partial class ConnectionLogic
	{
		public static void Connect(ConnectionTarget target, string password, Action onConnect, Action onAbort) => onAbort();
	}
}

namespace ZenlaTec.Widgets
{
	/// <summary>Logic attached to a widget of the chrome layout, created with the widget when the layout opens.</summary>
	public abstract partial class ChromeLogic : IDisposable
	{
		public void Dispose() { }
	}
}

namespace ZenlaTec
{
	public partial class ObjectCreator
	{
		/// <summary>Marks the constructor the chrome uses, its arguments given by parameter name.</summary>
		[AttributeUsage(AttributeTargets.Constructor)]
		public sealed class UseCtorAttribute : Attribute { }
	}
}

namespace ZenlaTec
{
	public static partial class Game
	{
		/// <summary>A step of the menu with no game running: the run time moves on and the actions due run.</summary>
		public static void TickMenu(int milliseconds)
		{
			RunTime += milliseconds;
			RunPendingActions();
		}
	}
}
