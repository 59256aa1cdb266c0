// Stand-in for the game's networking classes (Il2CppGame.Networking) and its online service
// (Il2Cpp.ServicesEOS), by the names the mod uses, doing what the mod reads of them: hosting,
// joining, its approval, and the way back to the menu or into its content retry.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Il2Cpp;
using Il2CppGame.Menu;
using Unity.Netcode;

namespace Il2Cpp
{
    public sealed class ServicesEOS
    {
        public Il2CppSystem.Action<string, string> OnConnectionFailed;
    }
}

namespace Il2CppGame.Networking
{
    public static class NetworkContent
    {
        public const string GameVersion = "1.0";
        public static string PlayerName = "Player";

        // The join's connection data: who joins, with which game.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateConnectionData() =>
            NetworkManager.Singleton.NetworkConfig.ConnectionData =
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { player = PlayerName, version = GameVersion }));
    }

    public sealed class NetworkHandler
    {
        public static NetworkHandler Singleton;

        public NetworkManager m_networkManager;
        public string m_contentRetryKey;
        public bool m_contentRetried;
        public bool m_contentReconnecting;
        public string m_disconnectReason = "";
        public ServicesEOS m_onlineService;
        public Il2CppSystem.Action<bool> m_callback;

        private readonly List<IEnumerator> _coroutines = new();

        public NetworkHandler(NetworkManager nm, ServicesEOS online)
        {
            m_networkManager = nm;
            m_onlineService = online;
            nm.OnClientConnectedCallback += OnClientConnected;
            nm.OnClientDisconnectCallback += OnClientDisconnected;
            nm.OnClientStopped += OnLostConnection;
            // The game reports a failed join and tells the join's callback.
            online.OnConnectionFailed = (System.Action<string, string>)((code, why) =>
            {
                Game.Program.Log($"The online service: the connection failed ({code}{(why.Length > 0 ? ": " + why : "")}).");
                m_callback?.Invoke(false);
            });
        }

        // The game registers its network prefabs before connecting; there are none here.
        public void EnsureNetworkPrefabsRegistered() { }

        public void Host(int port)
        {
            m_networkManager.Port = port;
            m_networkManager.ConnectionApprovalCallback = OnApprovingConnection;
            EnsureNetworkPrefabsRegistered();
            m_networkManager.StartHost();
            Game.Program.Log($"Hosting on port {port}.");
        }

        /// A join from the menu: no content retry carried over, the connection data written, then
        /// the client started; the callback hears once whether it got in.
        public void Join(string address, int port)
        {
            m_contentRetryKey = null;
            m_contentRetried = false;
            m_callback = (System.Action<bool>)(ok =>
            {
                m_callback = null;
                Game.Program.Log("The join's callback: " + (ok ? "in the game." : "not joined."));
            });
            m_networkManager.Address = address;
            m_networkManager.Port = port;
            EnsureNetworkPrefabsRegistered();
            NetworkContent.UpdateConnectionData();
            m_networkManager.StartClient();
            Game.Program.Log($"Joining {address}:{port}.");
        }

        // The game lets everyone in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnApprovingConnection(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response) =>
            response.Approved = true;

        private void OnClientConnected(ulong id)
        {
            if (m_networkManager.IsServer)
            {
                Game.Program.Log($"Player {id} joined.");
                return;
            }
            m_contentRetryKey = null;
            m_contentRetried = false;
            m_contentReconnecting = false;
            Game.Program.Log($"Connected as player {id}.");
            m_callback?.Invoke(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClientDisconnected(ulong clientID)
        {
            if (m_networkManager.IsServer) Game.Program.Log($"Player {clientID} left.");
            else if (clientID == m_networkManager.LocalClientId) m_disconnectReason = m_networkManager.DisconnectReason;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLostConnection(bool host)
        {
            if (!string.IsNullOrEmpty(m_contentRetryKey) && !m_contentRetried)
            {
                m_contentRetried = true;
                m_contentReconnecting = true;
                StartCoroutine(new _ReconnectWithContent_d__116 { contentKey = m_contentRetryKey, __4__this = this });
                return;
            }
            m_contentReconnecting = false;
            Game.Program.Log("Back to the menu.");
            if (host) return;
            if (!string.IsNullOrEmpty(m_disconnectReason))
                NetworkMenu.Instance?.Popup.ShowPopup(m_disconnectReason, "OK", NetworkMenuPopup.PopupButtonFlag.Ok, null, false, false, "");
            // Only a join under way fails; a player who leaves the game has not.
            if (m_callback != null) m_onlineService.OnConnectionFailed?.Invoke("ConnectionFailed", m_disconnectReason ?? "");
            m_disconnectReason = "";
        }

        // As Unity does, a coroutine runs to its first yield at once, then a step each frame.
        private void StartCoroutine(IEnumerator e)
        {
            if (e.MoveNext()) _coroutines.Add(e);
        }

        public void StepCoroutines()
        {
            foreach (var e in _coroutines.ToArray())
                if (!e.MoveNext()) _coroutines.Remove(e);
        }

        /// The game's content retry: waits for the refused connection to shut down, then joins again.
        public sealed class _ReconnectWithContent_d__116 : IEnumerator
        {
            public int __1__state;
            public NetworkHandler __4__this;
            public string contentKey;

            public object Current => null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                var nm = __4__this.m_networkManager;
                if (__1__state < 0) return false;
                if (nm.ShutdownInProgress || nm.IsListening) { __1__state = 1; return true; }
                __1__state = -1;
                Game.Program.Log($"Joining again with the content {contentKey}.");
                NetworkContent.UpdateConnectionData();
                nm.StartClient();
                return false;
            }

            public void Reset() { }
        }
    }
}
