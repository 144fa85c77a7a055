// The start: plays the mod loader, the engine and the game around the plug-in. It loads the plug-in, puts a
// player into a world, then reads the player's commands from standard input, one a line, running about 30
// engine frames a second while it waits. It ends at the end of its input or when the game quits.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using SafeLogoutTimer;
using UnityEngine;

var plugin = new GameObject().AddComponent<Plugin>();
ZNet.instance = new ZNet();
var player = Player.m_localPlayer = new GameObject().AddComponent<Player>();
var menu = new GameObject().AddComponent<Menu>();

string? line;
while (!menu.HasQuit && (line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float amount = words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : 0f;
    switch (words.Length > 0 ? words[0] : "")
    {
        case "logout": menu.OnLogoutYes(); break;
        case "quit": menu.OnQuitYes(); break;
        case "menu": menu.Show(); break;
        case "move": player.transform.position.x += amount; break;
        case "hit": player.Damage(new HitData { m_damage = amount }); break;
        case "attack": player.StartAttack(null!, false); break;
        case "die": player.Die(); break;
        case "unload": UnityEngine.Object.Destroy(plugin); break;
        case "wait":
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < amount; Thread.Sleep(33))
            {
                MonoBehaviour.Step();
            }
            break;
        default: Console.WriteLine($"Unknown command: {line}"); break;
    }
}
