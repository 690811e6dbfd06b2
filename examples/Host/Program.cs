/*
 * A short host that plays the mod loader's and the game's part: it creates Core, starts it, runs
 * frames (clock, triggers, OnUpdate, coroutines) and reads commands from standard input or a
 * script file. Start options: --userdata DIR, --steam-name NAME, then an optional script path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using TemporalEchoes;
using UnityEngine;

// Each simulated frame advances the clock by 1/30 s, and wait runs whole frames of this length.
const float FrameSeconds = 1f / 30f;
string? script = null;
// Flags consume the next argument as their value; any other argument becomes the script path, and
// the last one given wins.
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--userdata")
        MelonLoader.Utils.MelonEnvironment.UserDataDirectory = Path.GetFullPath(args[++i]);
    else if (args[i] == "--steam-name")
    {
        // SteamClient's assembly is loaded at run time, so its static Name property is set by
        // reflection.
        var steam = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "steam", "Il2CppFacepunch.Steamworks.Win64.dll"));
        steam.GetType("Il2CppSteamworks.SteamClient")!.GetProperty("Name")!.SetValue(null, args[++i]);
    }
    else
        script = args[i];
}

Player.SpawnRig();
var mod = new Core();
mod.OnInitializeMelon();
// Commands are echoed unless they are typed at an interactive console, so the output shows each
// command before its result.
var input = script != null ? new StreamReader(script) : Console.In;
var echo = script != null || Console.IsInputRedirected;

while (input.ReadLine() is { } line)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#'))
        continue;
    if (echo)
        Console.WriteLine("> " + line);
    // The first word is the command and the trimmed remainder is its argument: 'move head 0 1.7 2'
    // gives 'move' and 'head 0 1.7 2'.
    var parts = line.Split(' ', 2);
    var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
    try
    {
        switch (parts[0].ToLowerInvariant())
        {
            case "level":
                // Only the first space separates the barcode from the title, so a title may hold
                // spaces; with no title, the barcode is used for both.
                var level = rest.Split(' ', 2);
                Hooking.LoadLevel(level[0], level.Length > 1 ? level[1] : level[0]);
                break;
            case "unload":
                Hooking.UnloadLevel();
                break;
            case "wait":
                // The limit is parsed with the invariant culture on each pass; wait 1 runs about
                // 30 frames, and each frame also sleeps 33 ms so wall time keeps pace.
                for (var t = 0f; t < float.Parse(rest, CultureInfo.InvariantCulture); t += FrameSeconds)
                {
                    StandInEngine.Frame(FrameSeconds, mod.OnUpdate);
                    Thread.Sleep((int)(FrameSeconds * 1000));
                }
                break;
            case "move":
                Move(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                break;
            case "menu":
                PrintPage(Page.Root, "");
                break;
            case "press":
                if (Page.Root.Find(rest) is FunctionElement function)
                    function.Press();
                else
                    Console.WriteLine("Not a function entry: " + rest);
                break;
            case "set":
                Set(rest);
                break;
            case "dialog":
                if (!Menu.AnswerDialog(rest.Equals("confirm", StringComparison.OrdinalIgnoreCase)))
                    Console.WriteLine("No dialog is open.");
                break;
            case "scene":
                // Lists only objects that have a SpriteRenderer; the sprite name is blank when the
                // sprite or its texture is null.
                foreach (var gameObject in GameObject.All.Where(g => g.GetComponent<SpriteRenderer>() != null))
                    Console.WriteLine($"  {gameObject.name} at {gameObject.transform.position} active={gameObject.activeSelf} sprite={gameObject.GetComponent<SpriteRenderer>()!.sprite?.texture?.name}");
                break;
            case "quit":
                mod.OnApplicationQuit();
                mod.OnDeinitializeMelon();
                // Returning here ends the program, so the shutdown calls after the loop do not run
                // a second time.
                return;
            default:
                Console.WriteLine("Commands: level BARCODE [TITLE] | unload | wait SECONDS | move head|chest|left|right X Y Z | menu | press PATH | set PATH = VALUE | dialog confirm|cancel | scene | quit");
                Console.WriteLine("PATH: page and entry names (or their numbers in 'menu') joined by '>', e.g. Temporal Echoes > Text Echo > Create Text Echo");
                break;
        }
    }
    catch (Exception ex)
    {
        // A failing command, such as one with a bad number or a missing word, prints its message
        // and the loop reads the next line.
        Console.WriteLine("Error: " + ex.Message);
    }
}
mod.OnApplicationQuit();
mod.OnDeinitializeMelon();

static void Move(string[] words)
{
    // Needs a target and three coordinates; fewer words throw IndexOutOfRangeException, which the
    // command loop reports.
    var position = new Vector3(Coordinate(words[1]), Coordinate(words[2]), Coordinate(words[3]));
    var target = words[0].ToLowerInvariant() switch
    {
        "head" => Player.Head,
        "chest" => Player.Chest,
        "left" => Player.LeftHand!.transform,
        "right" => Player.RightHand!.transform,
        _ => throw new ArgumentException("Move head, chest, left or right.")
    };
    target!.position = position;
}

static float Coordinate(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static void Set(string text)
{
    // The path is everything before the first '=' and the value is everything after it; a line
    // without '=' makes split -1, and the range then throws.
    var split = text.IndexOf('=');
    var element = Page.Root.Find(text[..split]);
    var value = text[(split + 1)..].Trim();
    switch (element)
    {
        // bool.Parse takes true or false in any case, floats use the invariant culture, and enums
        // take a member name in any case.
        case BoolElement flag: flag.Set(bool.Parse(value)); break;
        case StringElement str: str.Set(value); break;
        case EnumElement choice: choice.Set(value); break;
        case FloatElement number: number.Set(Coordinate(value)); break;
        default: Console.WriteLine("Not a value entry: " + text[..split].Trim()); break;
    }
}

// Numbers start at 1 to match the numeric path segments that Find accepts; linked pages print
// beneath their link, indented three spaces further.
static void PrintPage(Page page, string indent)
{
    for (var i = 0; i < page.Elements.Count; i++)
    {
        var element = page.Elements[i];
        Console.WriteLine($"{indent}{i + 1}. {element.ElementName} [{element.Describe()}]");
        if (element is PageLinkElement link)
            PrintPage(link.LinkedPage, indent + "   ");
    }
}
