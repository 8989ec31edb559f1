// Runs the plug-in in the stand-in game until Ctrl+C; the dashboard answers on 127.0.0.1 meanwhile.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "bct-host");
Host.World.Start(folder);
Console.WriteLine("Running; press Ctrl+C to stop.");

bool stop = false;
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
var clock = Stopwatch.StartNew();
while (!stop)
{
    float dt = 1f / 60f;
    PlayerLoop.Frame(dt);
    int wait = (int)(Time.time * 1000f - clock.ElapsedMilliseconds);
    if (wait > 0) Thread.Sleep(wait);
}
UnityEngine.Object.Destroy(Host.World.Loader);
PlayerLoop.Frame();
