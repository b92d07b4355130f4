// The host's part: what the game and its engine do for the plugin, in one process per side.
using System;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using CustomTameTimer;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Arguments are either server PORT or client HOST PORT NAME; any other shape prints the usage
    /// and returns exit code 2.
    /// </summary>
    static int Main(string[] args)
    {
        ZNet net;
        if (args.Length == 2 && args[0] == "server")
        {
            net = new ZNet(int.Parse(args[1]));
        }
        else if (args.Length == 4 && args[0] == "client")
        {
            net = new ZNet(args[1], int.Parse(args[2]), args[3]);
        }
        else
        {
            Console.Error.WriteLine("usage: server PORT | client HOST PORT NAME");
            return 2;
        }
        // This is set before Awake, as the tests also do, so the plugin finds the session already
        // in place when it starts.
        ZNet.instance = net;

        var plugin = new Plugin();
        plugin.SendMessage("Awake");
        var animal = new Tameable(1800f);
        var stopping = false;
        Console.CancelKeyPress += (sender, e) =>
        {
            // Cancelling the interrupt keeps the process alive, so the loop ends on its own and
            // OnDestroy and Stop still run.
            e.Cancel = true;
            stopping = true;
        };

        var clock = Stopwatch.StartNew();
        // Taming ticks fall due every 3 s of clock time, from 3 s on. Adding 3 to the due time,
        // rather than to the current time, keeps them from drifting, and a late loop catches up
        // one tick per frame.
        var nextTaming = 3f;
        var shown = animal.m_remainingTime;
        while (!stopping)
        {
            Time.realtimeSinceStartup = (float)clock.Elapsed.TotalSeconds;
            ThreadingHelper.RunQueued();
            net.Update();
            plugin.SendMessage("Update");
            if (Time.realtimeSinceStartup >= nextTaming)
            {
                nextTaming += 3f;
                animal.TamingUpdate();
                // Only changes are printed, so ticks that leave the animal as it was print
                // nothing.
                if (animal.m_remainingTime != shown)
                {
                    shown = animal.m_remainingTime;
                    Console.WriteLine("Animal: " + shown + " s of taming left");
                }
            }
            Thread.Sleep(20);
        }
        plugin.SendMessage("OnDestroy");
        net.Stop();
        return 0;
    }
}
