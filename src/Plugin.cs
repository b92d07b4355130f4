/*
 * Replaces the base taming duration of tameable animals with a configured number of minutes, and
 * keeps every client on the server's value through a small handshake over one named RPC. A Harmony
 * prefix rescales each countdown step, and a second prefix skips taming updates until settings for
 * the current session are known. Update runs twice a second. It applies reloads queued by a file
 * watcher, resets network state when the ZNet instance or role changes, then runs the server or
 * client tick. The server sends revisioned settings to clients and disconnects any that fail to
 * acknowledge in time, and a client disconnects itself if no valid settings arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CustomTameTimer
{
    [BepInPlugin(PluginId, "Custom Tame Timer", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginId = "local.customtametimer";
        /// <summary>
        /// One RPC name carries all three messages (hello 0, settings 1, acknowledgement 2), told
        /// apart by the first int of the package.
        /// </summary>
        const string RpcName = "CustomTameTimer_Config_v1";
        /// <summary>
        /// Written after the message type; both sides ignore packages carrying any other value.
        /// </summary>
        const int Protocol = 1;
        /// <summary>
        /// Time a peer has to acknowledge the current revision, and a client has to receive
        /// settings after connecting, before a disconnect.
        /// </summary>
        const float GraceSeconds = 30f;
        const float DefaultMinutes = 30f;
        /// <summary>
        /// Static so the patch classes can reach the live plugin. While null, the rate patch leaves
        /// time unscaled and the update patch skips taming.
        /// </summary>
        static Plugin instance;
        ConfigEntry<float> minutesSetting;
        Harmony harmony;
        /// <summary>
        /// Server-side records keyed by each client's ZRpc, which is also where the handler is
        /// registered and unregistered.
        /// </summary>
        readonly Dictionary<ZRpc, Peer> peers = new Dictionary<ZRpc, Peer>();
        ZNet session;
        ZRpc serverRpc;
        /// <summary>
        /// Client only: set once valid settings for the current server connection have been
        /// applied.
        /// </summary>
        bool received;
        bool wasServer;
        float nextTick;
        float nextHello;
        float connectedAt;
        /// <summary>
        /// Minutes in effect, read by the rate patch on every countdown step.
        /// </summary>
        float tameMinutes = DefaultMinutes;
        /// <summary>
        /// On the server, incremented for each published value; on the client, the last revision
        /// accepted. Zero means none yet.
        /// </summary>
        int revision;
        FileSystemWatcher configWatcher;
        /// <summary>
        /// Debounce state: a queued reload runs on the first tick after configReloadAfter, and
        /// failed reloads are retried up to five times.
        /// </summary>
        bool configReloadPending;
        float configReloadAfter;
        int configReloadRetries;

        /// <summary>
        /// Hello is set when the client's hello arrives, Deadline is when an unacknowledged peer is
        /// dropped, and Ack is the last revision confirmed (-1 for none).
        /// </summary>
        sealed class Peer
        {
            public ZNetPeer Net;
            public bool Hello;
            public float Deadline;
            public int Ack = -1;
        }

        /// <summary>
        /// Changes only the step subtracted from the remaining time, so progress already earned is
        /// kept and only the rate changes.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        static class TamingRatePatch
        {
            [HarmonyPrefix]
            static void Prefix(Tameable __instance, ref float time)
            {
                // A zero or negative original duration would give a zero or negative factor, so
                // those animals keep the game's step.
                if (instance == null || __instance.m_tamingTime <= 0f)
                {
                    return;
                }

                // Example: with m_tamingTime 1800 and 15 minutes, a 1 second step becomes 1 * 1800
                // / 900 = 2 seconds, so taming takes half as long.
                time = ScaleCountdown(time, __instance.m_tamingTime,
                    instance.tameMinutes);
            }
        }

        [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
        static class AwaitServerSettingsPatch
        {
            [HarmonyPrefix]
            static bool Prefix()
            {
                var net = ZNet.instance;
                // Returning false skips TamingUpdate, so no taming happens without a network
                // instance, or until this side has settings for the ZNet instance Update last
                // recorded.
                return instance != null && net != null &&
                    (!net.IsServer() &&
                        instance.session == net && instance.received ||
                    net.IsServer() &&
                        instance.session == net && instance.revision > 0);
            }
        }

        /// <summary>
        /// Same range as the config entry's AcceptableValueRange; applied to the local setting and
        /// to values received from the server.
        /// </summary>
        static bool ValidMinutes(float value)
        {
            return value >= 0.05f && value <= 1440f;
        }

        void Awake()
        {
            instance = this;
            minutesSetting = Config.Bind("Server", "TamingMinutes", DefaultMinutes,
                new ConfigDescription("Base active taming minutes for all tameable animals. Vanilla: 30. Suggested: 15 (half), 10 (fast), 5 (very fast). Food, calmness, active-area requirements and taming boosts still apply. Server enforced; updates live and preserves earned progress.",
                new AcceptableValueRange<float>(0.05f, 1440f)));
            // Writes the bound entry to the file, so a file exists for the watcher to observe.
            Config.Save();
            harmony = new Harmony(PluginId);
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
            }
            catch
            {
                // Removes any patches already applied under this id and clears instance before
                // rethrowing, so no partial patch set stays active.
                harmony.UnpatchSelf();
                instance = null;
                throw;
            }
            StartConfigWatcher();
            Logger.LogInfo("Custom Tame Timer loaded. Server config: " +
                Config.ConfigFilePath);
        }

        void Update()
        {
            if (Time.realtimeSinceStartup < nextTick)
            {
                return;
            }
            // All work is throttled to every 0.5 s of real time, which also bounds how quickly
            // reloads, hellos and deadlines are noticed.
            nextTick = Time.realtimeSinceStartup + 0.5f;

            try
            {
                ReloadConfig();
                var net = ZNet.instance;
                var server = net != null && net.IsServer();
                // Any change of ZNet instance or role drops all handler registrations and state,
                // then falls back to the default minutes until settings are known.
                if (session != net || wasServer != server)
                {
                    ClearNetwork();
                    session = net;
                    wasServer = server;
                    SetEffective(DefaultMinutes);
                }

                if (net != null)
                {
                    if (server)
                    {
                        ServerTick(net);
                    }
                    else
                    {
                        ClientTick(net);
                    }
                }
            }
            catch (Exception error)
            {
                // Errors are logged and not rethrown; the next tick runs normally.
                Logger.LogError("Custom Tame Timer update: " + error);
            }
        }

        void ReloadConfig()
        {
            if (!configReloadPending || Time.realtimeSinceStartup < configReloadAfter)
            {
                return;
            }

            // Cleared before trying, so a failure only repeats through RetryConfigReload.
            configReloadPending = false;
            try
            {
                if (!File.Exists(Config.ConfigFilePath))
                {
                    // A briefly absent file, as during some saves, is handled as an IO failure and
                    // retried.
                    throw new IOException("Config temporarily missing.");
                }
                Config.Reload();
                Logger.LogInfo(
                    "Config reloaded. Multiplayer clients use server taming settings.");
            }
            catch (IOException error)
            {
                RetryConfigReload(error);
            }
            catch (UnauthorizedAccessException error)
            {
                RetryConfigReload(error);
            }
        }

        /// <summary>
        /// Any previous watcher is disposed first, so a restart after a watcher error leaves just
        /// one active watcher. Event calls are routed through ThreadingHelper.SynchronizingObject
        /// instead of running directly on the watcher's threads.
        /// </summary>
        void StartConfigWatcher()
        {
            if (configWatcher != null)
            {
                configWatcher.Dispose();
            }

            configWatcher = new FileSystemWatcher(
                Path.GetDirectoryName(Config.ConfigFilePath),
                Path.GetFileName(Config.ConfigFilePath));
            configWatcher.NotifyFilter = NotifyFilters.FileName |
                NotifyFilters.Size | NotifyFilters.LastWrite;
            configWatcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            configWatcher.Changed += ConfigFileChanged;
            configWatcher.Created += ConfigFileChanged;
            configWatcher.Renamed += ConfigFileChanged;
            configWatcher.Error += ConfigWatchFailed;
            configWatcher.EnableRaisingEvents = true;
            // Also queues one reload at start, so the current file is read without waiting for a
            // change event.
            QueueConfigReload();
        }

        void ConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            // Ignores events from a watcher that has since been replaced.
            if (sender == configWatcher)
            {
                QueueConfigReload();
            }
        }

        /// <summary>
        /// Each event pushes the reload 0.25 s later and resets retries, so a burst of writes
        /// collapses into one reload after the last.
        /// </summary>
        void QueueConfigReload()
        {
            configReloadPending = true;
            configReloadAfter = Time.realtimeSinceStartup + 0.25f;
            configReloadRetries = 0;
        }

        void ConfigWatchFailed(object sender, ErrorEventArgs args)
        {
            if (sender != configWatcher)
            {
                return;
            }
            Logger.LogWarning("Config watcher error; restarting: " +
                args.GetException().Message);
            StartConfigWatcher();
        }

        /// <summary>
        /// The first five failures each requeue 0.5 s later; the sixth logs a warning and stops
        /// until a new file event queues a fresh reload.
        /// </summary>
        void RetryConfigReload(Exception error)
        {
            if (++configReloadRetries <= 5)
            {
                configReloadPending = true;
                configReloadAfter = Time.realtimeSinceStartup + 0.5f;
                return;
            }
            Logger.LogWarning("Config reload failed; save again to retry: " +
                error.Message);
        }

        void SetEffective(float minutes)
        {
            tameMinutes = minutes;
        }

        void ServerTick(ZNet net)
        {
            var minutes = minutesSetting.Value;
            // The first pass always publishes revision 1, even when the value equals the starting
            // default minutes. Out-of-range values are ignored, and the last good value stays in
            // effect.
            if (ValidMinutes(minutes) &&
                (tameMinutes != minutes || revision == 0))
            {
                SetEffective(minutes);
                ++revision;
                foreach (var peer in peers.Values)
                {
                    // Peers current on the previous revision get a fresh grace period for the new
                    // one; peers already behind keep their earlier deadline.
                    if (peer.Ack == revision - 1)
                    {
                        peer.Deadline = Time.realtimeSinceStartup + GraceSeconds;
                    }
                    // Peers that haven't said hello yet get the settings later, as the reply to
                    // their hello.
                    if (peer.Hello)
                    {
                        SendSettings(peer.Net.m_rpc);
                    }
                }
                Logger.LogInfo("Server settings revision " + revision +
                    ": taming minutes=" + tameMinutes);
            }

            // Adds ready, non-server peers not yet tracked; their deadline starts here, so hello
            // and acknowledgement must both land within 30 s.
            foreach (var peer in net.GetPeers().ToArray())
            {
                if (peer.IsReady() && !peer.m_server &&
                    !peers.ContainsKey(peer.m_rpc))
                {
                    peers.Add(peer.m_rpc, new Peer {
                        Net = peer,
                        Deadline = Time.realtimeSinceStartup + GraceSeconds
                    });
                    peer.m_rpc.Register<ZPackage>(RpcName, ReceiveServer);
                }
            }

            // Iterates a copy because entries are removed inside the loop.
            foreach (var pair in new List<KeyValuePair<ZRpc, Peer>>(peers))
            {
                // Peers gone from ZNet just lose their handler; connected peers not on the current
                // revision past their deadline are disconnected.
                if (!net.GetPeers().Contains(pair.Value.Net))
                {
                    pair.Key.Unregister(RpcName);
                    peers.Remove(pair.Key);
                }
                else if (pair.Value.Ack != revision &&
                    Time.realtimeSinceStartup > pair.Value.Deadline)
                {
                    Logger.LogWarning("Disconnecting " +
                        pair.Value.Net.m_playerName +
                        ": compatible Custom Tame Timer config acknowledgement missing.");
                    net.Disconnect(pair.Value.Net);
                    peers.Remove(pair.Key);
                }
            }
        }

        void ClientTick(ZNet net)
        {
            var server = net.GetServerPeer();
            // Without a ready server, the client falls back to default minutes and clears
            // received, which pauses taming.
            if (server == null || !server.IsReady())
            {
                if (serverRpc != null)
                {
                    serverRpc.Unregister(RpcName);
                    serverRpc = null;
                }
                received = false;
                SetEffective(DefaultMinutes);
                return;
            }

            // A new server connection resets revision to 0 so any revision of 1 or more is
            // accepted, starts the grace timer, and makes the hello go out on this tick.
            if (serverRpc != server.m_rpc)
            {
                if (serverRpc != null)
                {
                    serverRpc.Unregister(RpcName);
                }
                serverRpc = server.m_rpc;
                received = false;
                revision = 0;
                connectedAt = Time.realtimeSinceStartup;
                nextHello = 0f;
                SetEffective(DefaultMinutes);
                serverRpc.Register<ZPackage>(RpcName, ReceiveClient);
            }

            if (!received && Time.realtimeSinceStartup >= nextHello)
            {
                // Hello is repeated every 2 s until settings arrive: two ints, 8 bytes, the size
                // the server expects for a hello.
                nextHello = Time.realtimeSinceStartup + 2f;
                var package = new ZPackage();
                package.Write(0);
                package.Write(Protocol);
                Send(serverRpc, package);
            }

            // Once received is true it stays set for this connection, so a later rejected package
            // never triggers this disconnect.
            if (!received &&
                Time.realtimeSinceStartup > connectedAt + GraceSeconds)
            {
                Logger.LogError(
                    "Server did not supply compatible Custom Tame Timer settings; disconnecting.");
                net.Disconnect(server);
            }
        }

        static void Send(ZRpc rpc, ZPackage package)
        {
            rpc.Invoke(RpcName, package);
        }

        /// <summary>
        /// Type, protocol, revision and minutes make 16 bytes, the only size ReceiveClient accepts.
        /// </summary>
        void SendSettings(ZRpc rpc)
        {
            var package = new ZPackage();
            package.Write(1);
            package.Write(Protocol);
            package.Write(revision);
            package.Write(tameMinutes);
            Send(rpc, package);
        }

        void ReceiveServer(ZRpc rpc, ZPackage package)
        {
            Peer peer;
            // Only peers the server tick has registered are answered.
            if (session == null || !session.IsServer() ||
                !peers.TryGetValue(rpc, out peer))
            {
                return;
            }

            try
            {
                // 8 bytes is a hello, 12 an acknowledgement; any other size is dropped before
                // reading.
                if (package.Size() != 8 && package.Size() != 12)
                {
                    return;
                }
                var type = package.ReadInt();
                var protocol = package.ReadInt();
                if (protocol != Protocol)
                {
                    return;
                }
                if (type == 0 && package.Size() == 8)
                {
                    peer.Hello = true;
                    SendSettings(rpc);
                }
                else if (type == 2 && package.Size() == 12 && peer.Hello)
                {
                    var acknowledged = package.ReadInt();
                    // An acknowledgement of an older revision leaves Ack unchanged, so the peer's
                    // deadline still applies.
                    if (acknowledged == revision)
                    {
                        peer.Ack = acknowledged;
                    }
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning("Invalid config handshake: " + error.Message);
            }
        }

        void ReceiveClient(ZRpc rpc, ZPackage package)
        {
            // Packages from any rpc other than the current server's are ignored.
            if (session == null || session.IsServer() || rpc != serverRpc)
            {
                return;
            }

            try
            {
                if (package.Size() != 16 || package.ReadInt() != 1 ||
                    package.ReadInt() != Protocol)
                {
                    return;
                }
                var receivedRevision = package.ReadInt();
                var minutes = package.ReadSingle();
                // Older revisions are dropped so a delayed push can't override a newer one; an
                // equal revision, such as the reply to a repeated hello, is applied and
                // acknowledged again.
                if (!ValidMinutes(minutes) || receivedRevision < 1 ||
                    receivedRevision < revision)
                {
                    return;
                }
                SetEffective(minutes);
                revision = receivedRevision;
                received = true;

                var acknowledgement = new ZPackage();
                acknowledgement.Write(2);
                acknowledgement.Write(Protocol);
                acknowledgement.Write(revision);
                Send(rpc, acknowledgement);
            }
            catch (Exception error)
            {
                Logger.LogWarning("Invalid server config: " + error.Message);
            }
        }

        void ClearNetwork()
        {
            foreach (var rpc in peers.Keys)
            {
                rpc.Unregister(RpcName);
            }
            peers.Clear();
            if (serverRpc != null)
            {
                serverRpc.Unregister(RpcName);
            }
            serverRpc = null;
            received = false;
            // Revision 0 makes the server tick publish again on its next pass, starting from
            // revision 1.
            revision = 0;
        }

        void OnDestroy()
        {
            // The watcher is disposed first so no further reloads are queued, then network
            // handlers are removed and patches undone before instance is cleared.
            if (configWatcher != null)
            {
                configWatcher.Dispose();
                configWatcher = null;
            }
            ClearNetwork();
            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
            instance = null;
        }

        /// <summary>
        /// The factor is originalDuration / (minutes * 60): above 1 when the configured time is
        /// shorter than the original, below 1 when longer.
        /// </summary>
        internal static float ScaleCountdown(float seconds, float originalDuration,
            float minutes)
        {
            return seconds * (originalDuration / (minutes * 60f));
        }
    }
}
