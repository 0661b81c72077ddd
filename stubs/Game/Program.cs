// Stand-in for the game and its loader (BepInEx under Unity), and no more: it signs the Steam
// stand-in in as the SteamId given, puts the game in the lobby of the owner given, creates Plugin and
// calls Awake as BepInEx does, then calls Update about 60 times a second as Unity does. It connects
// the game's client as the game does, joins the room, starts the voice client, prints what a player
// would notice and raises each line typed as an event to the room; end of input disconnects.
//   usage: Game <steamId> <room> [lobbyOwnerSteamId]
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using RepoSteamTransport;
using Steamworks;
using Steamworks.Data;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2 || !ulong.TryParse(args[0], out var steamId))
        {
            Console.Error.WriteLine("usage: Game <steamId> <room> [lobbyOwnerSteamId]");
            return 2;
        }
        SteamClient.Init(480);
        SteamClient.SteamId = steamId;
        if (args.Length > 2 && ulong.TryParse(args[2], out var owner))
        {
            var lobby = new Lobby(owner) { Owner = new Friend(owner) };
            SteamLobbyManager.instance = new SteamLobbyManager { currentLobby = lobby };
        }

        var plugin = new Plugin();
        Action<string> call = name => typeof(Plugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        call("Awake");

        var client = PhotonNetwork.NetworkingClient;
        client.StatusChanged += status =>
        {
            if (status == StatusCode.Connect) Say("connected to " + client.LoadBalancingPeer.ServerAddress);
            else if (client.State != ClientState.ConnectingToGameServer) Say("status: " + status);
        };
        client.EventReceived += ev =>
        {
            if (ev.Code == 255) Say($"actor {ev.Parameters[254]} joined; actors present: {string.Join(", ", client.Actors)}");
            else if (ev.Code == 254) Say($"actor {ev.Parameters[254]} left; actors present: {string.Join(", ", client.Actors)}");
            else Say($"event {ev.Code} from actor {ev.Sender}: {Show(ev.CustomData)}");
        };
        client.JoinRoom(args[1]);
        if (!client.ConnectUsingSettings(new AppSettings())) { Say("could not connect"); return 1; }

        var typed = new ConcurrentQueue<string>();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) typed.Enqueue(line); typed.Enqueue(null); }) { IsBackground = true }.Start();

        PunVoiceClient voice = null;
        var heard = new System.Collections.Generic.HashSet<int>();
        while (true)
        {
            call("Update");
            client.Service();
            voice?.Service();
            if (voice == null && client.State == ClientState.Joined)
            {
                Say($"joined room '{client.RoomName}' as actor {client.LocalActorNumber}; actors present: {string.Join(", ", client.Actors)}");
                voice = new PunVoiceClient();
                voice.Client.EventReceived += ev =>
                {
                    if (ev.Sender == voice.Client.LocalActorNumber) return;
                    if (ev.Code == 202) Say($"voice: actor {ev.Sender} published its voice ({Show(ev.CustomData)})");
                    if (ev.Code == 203 && heard.Add(ev.Sender)) Say($"voice: hearing actor {ev.Sender}");
                };
                voice.ConnectAndJoin(client.RoomName);
            }
            while (typed.TryDequeue(out var line))
            {
                if (line == null)
                {
                    voice?.Client.Disconnect();
                    client.Disconnect();
                    for (int i = 0; i < 10; i++) { call("Update"); Thread.Sleep(16); }
                    Say("disconnected");
                    return 0;
                }
                if (!client.RaiseEvent(1, line)) Say("not sent: not in a room");
            }
            Thread.Sleep(16);
        }
    }

    private static string Show(object content) =>
        content is object[] items ? "[" + string.Join(", ", items.Select(Show)) + "]" : content?.ToString() ?? "null";

    private static void Say(string line) => Console.WriteLine("> " + line);
}
