/*
 * Test harness: starts the mod as the host does (fresh stand-ins, rig, Core.OnInitializeMelon),
 * runs frames, presses menu entries by path, and runs the echo service replacement on this machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TemporalEchoes.Tests;

internal sealed class Game : IDisposable
{
    private const float FrameSeconds = 1f / 30f;
    private readonly Core _mod;

    /// <summary>A first start points the preferences at the given echo service, as a user does.</summary>
    public Game(string serverUrl, string? userData = null)
    {
        UserData = userData ?? NewFolder();
        MelonLoader.Utils.MelonEnvironment.UserDataDirectory = UserData;
        var preferences = Path.Combine(UserData, "MelonPreferences.cfg");
        if (!File.Exists(preferences))
            File.WriteAllText(preferences, $"[TemporalEchoes]\nServerUrl = \"{serverUrl}\"\n");
        MelonPreferences.Reset();
        MelonCoroutines.StopAll();
        Hooking.ClearHandlers();
        Page.ResetRoot();
        Notifier.Sent.Clear();
        foreach (var gameObject in GameObject.All.ToList())
            UnityEngine.Object.Destroy(gameObject);
        // Cooldowns of an earlier start have run out by now.
        Time.time += 60f;
        Player.SpawnRig();
        _mod = new Core();
        _mod.OnInitializeMelon();
    }

    public string UserData { get; }
    public string ModData => Path.Combine(UserData, "TemporalEchoes");

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "temporal-echoes-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Loads a level and waits out the mod's 2.5-second delay and its downloads.</summary>
    public void LoadLevel(string barcode = "Test.Level.Museum", string title = "Museum")
    {
        Hooking.LoadLevel(barcode, title);
        Run(3f);
        Settle();
    }

    public void Run(float seconds)
    {
        for (var t = 0f; t < seconds; t += FrameSeconds)
            StandInEngine.Frame(FrameSeconds, _mod.OnUpdate);
    }

    /// <summary>Runs frames until no coroutine is left, giving web requests real time to finish.</summary>
    public void Settle()
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (MelonCoroutines.Count > 0 && DateTime.UtcNow < deadline)
        {
            StandInEngine.Frame(FrameSeconds, _mod.OnUpdate);
            Thread.Sleep(2);
        }
        Assert.Equal(0, MelonCoroutines.Count);
    }

    public T Find<T>(string path) where T : Element => Assert.IsType<T>(Page.Root.Find(path));

    public void Press(string path) => Find<FunctionElement>("Temporal Echoes > " + path).Press();

    public void CreateTextEcho(string body)
    {
        Find<StringElement>("Temporal Echoes > Text Echo > Message Body").Set(body);
        Press("Text Echo > Create Text Echo");
        Settle();
    }

    public Notification? Last(string title) => Notifier.Sent.LastOrDefault(n => n.Title == title);

    public static void Move(Transform target, float x, float y, float z) => target.position = new Vector3(x, y, z);

    public void Dispose()
    {
        Hooking.UnloadLevel();
        _mod.OnApplicationQuit();
        _mod.OnDeinitializeMelon();
    }
}

/// <summary>The echo service replacement, started once on a free loopback port.</summary>
public sealed class EchoServiceFixture : IDisposable
{
    private readonly WebApplication _app;

    public EchoServiceFixture()
    {
        _app = EchoService.EchoServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", Game.NewFolder(), "--Logging:LogLevel:Default", "Warning" });
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    public string Url { get; }

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<EchoServiceFixture>
{
}
