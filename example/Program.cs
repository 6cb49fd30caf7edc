// The example host: does for the plug-in what BepInEx, VoidManager and the game do, and no more.
// Usage: dotnet run --project example [folder]   (BepInEx's folders lie under the folder, default the working directory)
using System;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using VoidManager.Chat.Router;

Paths.SetRoot(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
Chainloader.Load(typeof(VoidManager.VoidManagerBepinPlugin).Assembly, typeof(VoidDrones.Plugin).Assembly);
// The game's loading step: its content comes in, then the plug-in registers its own.
HostLoop.RunToEnd(new RuntimeAssets.RuntimeAssetLoadingService().Initialize());

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.StartsWith("/")) CommandHandler.Execute(line);
}
