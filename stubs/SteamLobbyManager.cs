// Stand-in for the game's own lobby manager: the game sets currentLobby while it is in a Steam lobby.
public class SteamLobbyManager : UnityEngine.MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Steamworks.Data.Lobby currentLobby;
}
