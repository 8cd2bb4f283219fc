// Stand-in for the engine's main menu logic and skirmish lobby: SKIRMISH_BUTTON opens a local skirmish server on the map
// cache's first map and joins it (its order manager reaches the menu logics through Game.ConnectionStateChanged), and
// the lobby (SERVER_LOBBY) holds a START_GAME_BUTTON, enabled while the local client may start the game, that sends
// "startgame". SINGLEPLAYER_BUTTON, which in the engine only opens the menu that holds Skirmish, does nothing here.
using ZenlaTec.Network;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Common.Widgets.Logic
{
	public class MainMenuLogic : ChromeLogic
	{
		[ObjectCreator.UseCtor]
		public MainMenuLogic(Widget widget, ModData modData)
		{
			widget.Get<ButtonWidget>("SKIRMISH_BUTTON").OnClick = () =>
			{
				var om = Game.JoinServer(Game.CreateLocalServer(modData.MapCache.First().Uid, true), "", true);
				var lobby = new Widget { Id = "SERVER_LOBBY", Parent = Ui.Root };
				lobby.Children.Add(new ButtonWidget
				{
					Id = "START_GAME_BUTTON", Parent = lobby,
					IsDisabled = () => !om.Server.CanStart(om.LobbyInfo.ClientWithIndex(om.Connection.LocalClientId)),
					OnClick = () => om.IssueOrder(Order.Command("startgame"))
				});
				Ui.Root.Children.Add(lobby);
			};
		}
	}
}

namespace ZenlaTec.Server
{
	public partial class Server
	{
		/// <summary>The admin may start the game once every other human is Ready.</summary>
		internal bool CanStart(Session.Client client) => client is { IsAdmin: true } && LobbyInfo.NonBotClients.All(c => c == client || c.State == Session.ClientState.Ready);
	}
}
