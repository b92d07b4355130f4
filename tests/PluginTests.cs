/*
 * Tests the plugin against a loopback server on a free port and a client named alice, run in a
 * fresh temporary folder that is made the current directory, with console output captured in log.
 * Each test starts the plugin on one side through Awake, as the loader does. Frame advances the
 * engine clock and runs the queued calls, both network sides and the plugin's Update, while Pump
 * only steps the network in real time. Listen records the packets that the plugin sends to the
 * test's end of the connection, and Send writes ints and floats to it. Tick measures how much one
 * taming tick takes off the animal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using CustomTameTimer;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plugin is a singleton, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    const string RpcName = "CustomTameTimer_Config_v1";
    readonly string home = Directory.GetCurrentDirectory();
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly string config;
    readonly ZNet server = new ZNet(0);
    readonly ZNet client;
    readonly List<string> received = new List<string>();
    readonly Tameable animal = new Tameable(1800f);
    Plugin plugin;

    public PluginTests()
    {
        Directory.SetCurrentDirectory(folder);
        config = Path.Combine(folder, "BepInEx", "config", Plugin.PluginId + ".cfg");
        Console.SetOut(log);
        // The client's first message names it alice, and the server reads that name on a later
        // Update, which is what Listen waits for.
        client = new ZNet("127.0.0.1", server.Port, "alice");
    }

    public void Dispose()
    {
        // Every test calls Start, so plugin is set here. OnDestroy removes the patches, so the
        // next test starts unpatched.
        plugin.SendMessage("OnDestroy");
        ZNet.instance = null;
        server.Stop();
        client.Stop();
        Console.SetOut(console);
        Directory.SetCurrentDirectory(home);
        Directory.Delete(folder, true);
    }

    // Starts the plugin as the loader does, on the given side, with an optional config file.
    void Start(ZNet net, string minutes = null)
    {
        if (minutes != null)
        {
            Write(minutes);
        }
        ZNet.instance = net;
        plugin = new Plugin();
        plugin.SendMessage("Awake");
    }

    void Write(string minutes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "[Server]\nTamingMinutes = " + minutes + "\n");
    }

    // One engine frame that lets the throttled Update run.
    void Frame(float seconds = 0.5f)
    {
        // The engine clock is static, so it keeps growing across tests, and every wait is measured
        // from it relative to its current value.
        Time.realtimeSinceStartup += seconds;
        ThreadingHelper.RunQueued();
        server.Update();
        client.Update();
        plugin.SendMessage("Update");
    }

    // Steps both sides of the network in real time until the condition holds.
    void Pump(Func<bool> done)
    {
        // This tries at most 400 times at 5 ms, about 2 s, and then fails the assert if the
        // condition still does not hold.
        for (var i = 0; i < 400 && !done(); i++)
        {
            Thread.Sleep(5);
            server.Update();
            client.Update();
        }
        Assert.True(done());
    }

    // Waits for that many packets, then a little longer to show that no more come.
    void ReceiveExactly(int count)
    {
        Pump(() => received.Count == count);
        Thread.Sleep(50);
        server.Update();
        client.Update();
        Assert.Equal(count, received.Count);
    }

    // Frames with real time between them, for the config file watcher.
    void FramesUntil(Func<bool> done)
    {
        // This tries at most 200 times, about 2 s of real time and 100 s of engine time at 0.5 s a
        // frame.
        for (var i = 0; i < 200 && !done(); i++)
        {
            Thread.Sleep(10);
            Frame();
        }
        Assert.True(done());
    }

    // The test's side of the connection, once the server has it; its packets are recorded
    // as text.
    ZNetPeer Listen()
    {
        Pump(() => server.GetPeers().Count == 1 && server.GetPeers()[0].IsReady());
        // With the plugin as the server, the test's end is the client's link to it; otherwise it
        // is the server's link to alice.
        var peer = ZNet.instance == server ? client.GetServerPeer() : server.GetPeers()[0];
        peer.m_rpc.Register<ZPackage>(RpcName, (rpc, package) =>
        {
            var values = new List<string>();
            for (var i = 0; i < package.Size() / 4; i++)
            {
                // The fourth value is read as a float and the others as ints. For the settings
                // packet "1 1 1 30", the float is the minutes.
                values.Add(i == 3 ? package.ReadSingle().ToString(CultureInfo.InvariantCulture) :
                    package.ReadInt().ToString());
            }
            received.Add(string.Join(" ", values));
        });
        return peer;
    }

    static void Send(ZNetPeer peer, params object[] values)
    {
        var package = new ZPackage();
        foreach (var value in values)
        {
            if (value is int)
            {
                package.Write((int)value);
            }
            else
            {
                package.Write((float)value);
            }
        }
        peer.m_rpc.Invoke(RpcName, package);
    }

    float Tick()
    {
        var before = animal.m_remainingTime;
        animal.TamingUpdate();
        return before - animal.m_remainingTime;
    }

    static bool Patched(string method)
    {
        var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Tameable), method));
        // GetPatchInfo gives null for a method that has never been patched.
        return info != null && info.Prefixes.Count > 0;
    }

    int Count(string text)
    {
        // Splitting on the text gives one more piece than there are matches, so "a x a" counted
        // for "a" gives 3 - 1 = 2.
        return log.ToString().Split(text).Length - 1;
    }

    [Fact]
    public void LoadWritesConfigPatchesAndLogs()
    {
        Start(server);

        var text = File.ReadAllText(config);
        Assert.Contains("[Server]", text);
        Assert.Contains("## Base active taming minutes", text);
        // 30 is the default number of minutes, written when no config file existed.
        Assert.Contains("TamingMinutes = 30", text);
        Assert.True(Patched("TamingUpdate") && Patched("DecreaseRemainingTime"));
        Assert.Contains("Custom Tame Timer loaded. Server config: " + config, log.ToString());
    }

    [Fact]
    public void TamingRunsAtTheConfiguredMinutes()
    {
        Start(server, "15");
        Frame();

        // 15 minutes is 900 s, half of the animal's 1800 s, so a 3 s tick is expected to take off
        // 3 × 1800 / 900 = 6.
        Assert.Equal(6f, Tick());
        // An animal without a duration of its own keeps the game's timing.
        animal.m_tamingTime = 0f;
        Assert.Equal(3f, Tick());
    }

    [Fact]
    public void ServerTamesOnlyAfterPublishing()
    {
        Start(server);
        // Before its first Update publishes revision 1, the server is expected to tame nothing.
        Assert.Equal(0f, Tick());

        Frame();
        Assert.Contains("Server settings revision 1: taming minutes=30", log.ToString());
        Assert.Equal(3f, Tick());
    }

    [Fact]
    public void ServerAnswersHelloAndKeepsAckedPeer()
    {
        Start(server);
        Frame();
        var peer = Listen();
        Frame();

        Send(peer, 0, 1);
        Pump(() => received.Count == 1);
        // The reply to hello is expected to be the settings: revision 1 and 30 minutes.
        Assert.Equal("1 1 1 30", received[0]);
        Send(peer, 2, 1, 1);
        // A hello after the ack shows that the server has read the ack.
        Send(peer, 0, 1);
        Pump(() => received.Count == 2);
        // Thirty seconds pass with the ack for the current revision in hand, so the peer is
        // expected to stay.
        Frame(30f);
        Assert.Single(server.GetPeers());
    }

    [Fact]
    public void ServerIgnoresBadPacketsAndDropsPeerWithoutCurrentAck()
    {
        Start(server);
        Frame();
        var peer = Listen();
        Frame();

        // The ignored hellos have version 2 and an extra int. The ack names revision 0, not the
        // current revision 1.
        Send(peer, 0, 2);
        Send(peer, 0, 1, 1);
        Send(peer, 0, 1);
        Send(peer, 2, 1, 0);
        Send(peer, 0, 1);
        ReceiveExactly(2);
        Assert.Equal("1 1 1 30", received[1]);

        // Staying at 29.5 s and gone once 30.5 s have passed puts the grace between the two.
        Frame(29.5f);
        Assert.Single(server.GetPeers());
        Frame(1f);
        Assert.Empty(server.GetPeers());
        Assert.Contains("Disconnecting alice", log.ToString());
    }

    [Fact]
    public void ClientTamesAtServerMinutesAfterSettingsAndAcks()
    {
        Start(client);
        var peer = Listen();
        Frame();
        Pump(() => received.Count == 1);
        // The client's hello is expected as "0 1", with no settings yet and so no taming.
        Assert.Equal("0 1", received[0]);
        Assert.Equal(0f, Tick());

        Send(peer, 1, 1, 1, 0.5f);
        Pump(() => received.Count == 2);
        Assert.Equal("2 1 1", received[1]);
        // 0.5 minutes is 30 s, so each tick is expected to take off 3 × 1800 / 30 = 180.
        Assert.Equal(180f, Tick());

        server.Disconnect(peer);
        Pump(() => client.GetServerPeer() == null);
        Frame();
        // After the server drops the connection, the client is expected to stop taming.
        Assert.Equal(0f, Tick());
    }

    [Fact]
    public void ClientIgnoresOlderOrInvalidSettings()
    {
        Start(client);
        var peer = Listen();
        Frame();
        // Revision 2, then an older one, minutes out of range, a short packet, and revision 2
        // again, which is acked again.
        Send(peer, 1, 1, 2, 15f);
        Send(peer, 1, 1, 1, 5f);
        Send(peer, 1, 1, 3, 5000f);
        Send(peer, 1, 1, 3);
        Send(peer, 1, 1, 2, 15f);
        ReceiveExactly(3);
        Assert.Equal(new[] { "0 1", "2 1 2", "2 1 2" }, received);
        // 6 shows that revision 2's 15 minutes stayed in force.
        Assert.Equal(6f, Tick());
    }

    [Fact]
    public void ClientWithoutSettingsLeavesAfterGrace()
    {
        Start(client);
        Frame();
        // The client is expected still to be connected after 29.5 s without settings and to leave
        // once 30.5 s have passed.
        Frame(29.5f);
        Assert.NotNull(client.GetServerPeer());

        Frame(1f);
        Assert.Null(client.GetServerPeer());
        Assert.Contains("did not supply compatible Custom Tame Timer settings", log.ToString());
    }

    [Fact]
    public void SavedConfigBecomesNewRevisionKeepingProgress()
    {
        Start(server);
        Frame();
        // At 30 minutes this first tick takes 3, so 1797 s remain.
        Tick();

        Write("5");
        FramesUntil(() => Count("Server settings revision 2: taming minutes=5") == 1);
        // 5 minutes is 300 s, so the tick is expected to take 3 × 1800 / 300 = 18, leaving 1797 -
        // 18 = 1779.
        Assert.Equal(18f, Tick());
        Assert.Equal(1779f, animal.m_remainingTime);
    }

    [Fact]
    public void BadConfigKeepsLastGoodValueAndMissingFileIsRetried()
    {
        Start(server, "15");
        Frame();
        FramesUntil(() => Count("Config reloaded.") == 1);

        Write("5000");
        // The out-of-range 5000 is still logged as a reload but makes no new revision, so 15
        // minutes, a tick of 6, stays.
        FramesUntil(() => Count("Config reloaded.") == 2);
        Frame();
        Assert.Equal(1, Count("Server settings revision"));
        Assert.Equal(6f, Tick());

        File.Move(config, config + ".old");
        // With the file moved away, the next reload is expected to log a failure.
        FramesUntil(() => Count("Config reload failed") == 1);
    }

    [Fact]
    public void SessionChangeDropsStateAndUnloadRemovesPatches()
    {
        Start(server, "15");
        Frame();
        var peer = Listen();
        Frame();
        Send(peer, 0, 1);
        Pump(() => received.Count == 1);
        Assert.Equal(6f, Tick());

        // As a client without settings, it does not tame; back as the server, the peer that said
        // hello before is new again, so revision 1 is not pushed to it.
        var other = new ZNet("127.0.0.1", server.Port, "bob");
        ZNet.instance = other;
        Frame();
        Assert.Equal(0f, Tick());
        ZNet.instance = server;
        Frame();
        Send(peer, 0, 1);
        ReceiveExactly(2);
        other.Stop();

        plugin.SendMessage("OnDestroy");
        Assert.False(Patched("TamingUpdate") || Patched("DecreaseRemainingTime"));
        // With the patches gone, a tick is expected to take off the game's own 3 s.
        Assert.Equal(3f, Tick());
    }
}
