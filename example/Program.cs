// The host's part, as the game and BepInEx would do it: start the stand-in world, load both
// plug-ins from the game folder given as the first argument (default: ./game), spawn the local
// player and run some frames. The plug-ins print what they log.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
Chainloader.LoadPlugins(root, typeof(RenveNor.Foundation.RenveNorPlugin).Assembly, typeof(Computer.TamedAnimals.Plugin).Assembly);
World.Start();
World.Spawn("Player", Vector3.zero);
for (int i = 0; i < 50; i++) World.Frame();
Console.WriteLine($"Settings files are in {Path.Combine(root, "BepInEx", "config")}");
