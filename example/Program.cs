// The start: does the host's part (BepInEx loads the plug-in, the game starts a world, Jötunn raises its
// events), then runs each line typed on stdin through the game's console, a second of frames after each.
using BepInEx.Bootstrap;
using HomeBubble;
using UnityEngine;

Chainloader.LoadPlugin<HomeBubblePlugin>();
WorldHost.Start();
Jotunn.Main.WorldStarted();
PlayerLoop.RunSeconds(1f);

string line;
while ((line = System.Console.ReadLine()) != null)
{
    global::Console.instance.TryRunCommand(line);
    PlayerLoop.RunSeconds(1f);
}
