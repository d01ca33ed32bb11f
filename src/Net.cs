/*
 * Carries the turret's messages over one named Netcode channel. Each message starts with an Op
 * byte written by Begin, followed by that op's fields; Receive reads them back in the same order.
 * Clients send to the host, and the host sends to clients and also runs the message on itself.
 * Aim, fire and player hits that reach the host from a client are passed on to the other clients.
 * The rest of the file maps player indexes and network ids to objects.
 */
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace M2Browning
{
    public static class Net
    {
        const string Channel = "M2Browning.v1";
        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// Unregistering first means a second call, such as on a new session, replaces the handler
        /// instead of failing on a duplicate name.
        /// </summary>
        public static void Register()
        {
            var m = NetworkManager.Singleton;
            if (m == null || m.CustomMessagingManager == null) return;
            m.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            m.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            Plugin.Log.LogInfo("Network channel registered");
        }
        /// <summary>
        /// The writer starts at 64 bytes and can grow to 1024; the caller writes the op's fields
        /// and hands it to one of the send methods, which dispose it.
        /// </summary>
        public static FastBufferWriter Begin(Op op)
        {
            var w = new FastBufferWriter(64, Allocator.Temp, 1024);
            byte b = (byte)op; w.WriteValueSafe(in b);
            return w;
        }
        // ---------- sending ----------
        public static void SendToHost(FastBufferWriter w)
        {
            using (w)
            {
                var m = NetworkManager.Singleton;
                if (m == null || !m.IsListening) return;
                // On the host the message goes straight to Receive as if it had arrived, with no
                // network hop.
                if (m.IsServer) { RunLocally(w); return; }    // host without a dedicated server
                m.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, w,
                    NetworkDelivery.ReliableSequenced);
            }
        }
        /// <summary>
        /// Only the host sends; except leaves out one client, and passing the server's own id also
        /// skips running the message locally.
        /// </summary>
        public static void SendToAll(FastBufferWriter w, ulong except = ulong.MaxValue)
        {
            using (w)
            {
                var m = NetworkManager.Singleton;
                if (m == null || !m.IsServer) return;
                var targets = m.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId && id != except).ToList();
                if (targets.Count > 0) m.CustomMessagingManager.SendNamedMessage(Channel, targets, w,
                    NetworkDelivery.ReliableSequenced);
                // The targets list never holds the server's id, so the host runs the message here
                // instead.
                if (except != NetworkManager.ServerClientId) RunLocally(w);
            }
        }
        /// <summary>
        /// A client's message reaches the others only through the host, which relays the ops it
        /// relays.
        /// </summary>
        public static void Broadcast(FastBufferWriter w)
        {
            if (IsHost) SendToAll(w);
            else SendToHost(w);
        }
        static void RunLocally(FastBufferWriter w)
        {
            // The reader copies the writer's bytes, so this works after the writer has already
            // been sent.
            using (var r = new FastBufferReader(w, Allocator.Temp))
                Receive(NetworkManager.Singleton.LocalClientId, r);
        }
        // ---------- receiving ----------
        static void Receive(ulong sender, FastBufferReader r)
        {
            try
            {
                // A message read past its end throws inside ReadValueSafe, and the catch below
                // logs it instead of letting it escape.
                r.ReadValueSafe(out byte b);
                var op = (Op)b;
                bool host = IsHost;
                // Messages the host runs on itself carry the host's own client id, the server id,
                // so they are not relayed again; SendToAll already reached the clients.
                bool isRelay = host && sender != NetworkManager.ServerClientId;
                var gun = M2Turret.Instance;
                switch (op)
                {
                    // Host-only requests are read on clients too, so the fields are used up, but
                    // then ignored.
                    case Op.MountRequest: r.ReadValueSafe(out int mountingPlayer); if (host && gun != null) gun.HostOnMountRequest(mountingPlayer); break;
                    case Op.Dismount: r.ReadValueSafe(out int leavingPlayer); if (host && gun != null) gun.HostOnDismount(leavingPlayer); break;
                    case Op.State:
                        r.ReadValueSafe(out int newGunner); r.ReadValueSafe(out int hostAmmo); r.ReadValueSafe(out float heat);
                        r.ReadValueSafe(out bool overheated); r.ReadValueSafe(out byte reason);
                        if (gun != null) gun.OnState(newGunner, hostAmmo, heat, overheated, (StateReason)reason);
                        else if (!warnedNoGun) { warnedNoGun = true; Plugin.Log.LogWarning("Host says there's an M2, but it hasn't spawned here"); }
                        break;
                    case Op.Aim:
                        r.ReadValueSafe(out float yaw); r.ReadValueSafe(out float pitch);
                        // The host passes the aim on to every client but the sender, then applies
                        // it locally.
                        if (isRelay) Relay(Op.Aim, sender, w => { w.WriteValueSafe(in yaw); w.WriteValueSafe(in pitch); });
                        if (gun != null) gun.OnAim(yaw, pitch);
                        break;
                    case Op.Fire:
                        r.ReadValueSafe(out bool on); r.ReadValueSafe(out float heat2);
                        if (isRelay) Relay(Op.Fire, sender, w => { w.WriteValueSafe(in on); w.WriteValueSafe(in heat2); });
                        if (gun != null) gun.OnFire(on, heat2);
                        break;
                    case Op.Shots:
                        r.ReadValueSafe(out int seq);
                        if (host && gun != null) gun.HostOnShots(seq);
                        break;
                    case Op.HitPlayer:
                        r.ReadValueSafe(out int target); r.ReadValueSafe(out int dmg); r.ReadValueSafe(out Vector3 dir);
                        if (isRelay) Relay(Op.HitPlayer, sender, w => { w.WriteValueSafe(in target); w.WriteValueSafe(in dmg); w.WriteValueSafe(in dir); });
                        // Applied whether or not a gun exists here.
                        M2Turret.OnHitPlayer(target, dmg, dir);
                        break;
                    case Op.BigHit:
                        r.ReadValueSafe(out ulong enemyId); r.ReadValueSafe(out int bullets);
                        if (host) BigGame.HostOnBigHit(enemyId, bullets);
                        break;
                    case Op.Boom:
                        r.ReadValueSafe(out Vector3 at);
                        BigGame.OnBoom(at);
                        break;
                    case Op.LoadAmmo:
                        r.ReadValueSafe(out int loader); r.ReadValueSafe(out ulong dropCanId);
                        if (host && gun != null) gun.HostOnLoadAmmo(loader, dropCanId);
                        break;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("Bad network message: " + e); }
        }
        static bool warnedNoGun;
        /// <summary>
        /// Builds a fresh message from the values already read, since the incoming reader can't be
        /// forwarded as is.
        /// </summary>
        static void Relay(Op op, ulong sender, System.Action<FastBufferWriter> write)
        {
            var w = Begin(op);
            write(w);
            var m = NetworkManager.Singleton;
            using (w)
            {
                var targets = m.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId && id != sender).ToList();
                if (targets.Count > 0) m.CustomMessagingManager.SendNamedMessage(Channel, targets, w,
                    NetworkDelivery.ReliableSequenced);
            }
        }
        // ---------- lookups ----------
        public static T Find<T>(ulong networkObjectId) where T : Component
        {
            var m = NetworkManager.Singleton;
            if (m == null || m.SpawnManager == null) return null;
            if (!m.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var obj) || obj == null) return null;
            return obj.GetComponent<T>();
        }
        /// <summary>
        /// Gives -1 for null or for a player not in allPlayerScripts; this index is the player
        /// number sent in messages.
        /// </summary>
        public static int PlayerIndex(GameNetcodeStuff.PlayerControllerB p)
        {
            if (p == null) return -1;
            return System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p);
        }
        public static GameNetcodeStuff.PlayerControllerB Player(int index)
        {
            if (StartOfRound.Instance == null || index < 0 || index >= StartOfRound.Instance.allPlayerScripts.Length) return null;
            return StartOfRound.Instance.allPlayerScripts[index];
        }
        public static GameNetcodeStuff.PlayerControllerB Local => GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;
    }
}
