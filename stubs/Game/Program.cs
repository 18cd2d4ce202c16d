/*
 * The stand-in game program: boots the game at its main menu, loads the plug-ins from
 * BepInEx/plugins under the game folder, then reads the player's input lines from standard input.
 */
using System;
using StandIns;

string gameDir = AppContext.BaseDirectory;
for (int i = 0; i < args.Length - 1; i++)
    if (args[i] == "--game-dir") gameDir = args[i + 1];
Boot.Start(gameDir);
InputLines.RunAll(Console.In);
