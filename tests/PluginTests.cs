// One test a job of the plug-in, then the rules they rest on. The plug-in and its patches are process-wide,
// so the tests stay in this one class, which xunit runs one test at a time.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using SafeLogoutTimer;
using UnityEngine;
using Xunit;

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// {0} is the number of seconds left. The test at 384 expects it to go from 10 down to 1.
    /// </summary>
    private const string Countdown = "HUD: Wylogowanie za {0} s — nie ruszaj się";
    private const string Log = "[Info   :Safe Logout Timer] ";
    private const string MovedOff = "HUD: Wylogowanie anulowane — poruszyłeś się";
    private const string ActedOff = "HUD: Wylogowanie anulowane — wykonałeś akcję";
    /// <summary>
    /// Each WriteLine ends with a newline, so Lines ends with an empty string. That is why
    /// Lines[^2] is the last printed line and Lines[^3..^1] are the last two.
    /// </summary>
    private readonly StringWriter _seen = new();
    private readonly Plugin _plugin;
    private readonly Menu _menu = new GameObject().AddComponent<Menu>();
    private readonly Player _player = new GameObject().AddComponent<Player>();

    public PluginTests()
    {
        // Output is redirected before the plug-in loads, so its load log becomes Lines[0].
        Console.SetOut(_seen);
        _plugin = new GameObject().AddComponent<Plugin>();
        ZNet.instance = new ZNet();
        Player.m_localPlayer = _player;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_plugin);
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
    }

    private string[] Lines => _seen.ToString().Split(Environment.NewLine);

    private int Count(string line) => Lines.Count(l => l == line);

    /// <summary>
    /// Steps a frame about every 10 ms until the given wall-clock time has passed. Callers leave
    /// margins around the 10 s end, for example 9.8 s and then 0.4 s more.
    /// </summary>
    private static void RunFrames(double seconds)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(10))
        {
            MonoBehaviour.Step();
        }
    }

    [Fact]
    public void LoadPatchesTheGameAndLogs()
    {
        Assert.Equal(Log + "Safe Logout Timer 0.9.3 loaded; timer=10s, Alt+F4 ignored", Lines[0]);
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
    }

    [Theory]
    [InlineData(true, "Logged out")]
    [InlineData(false, "Quit")]
    public void ConfirmCountsDownTenSecondsThenRunsTheGameActionOnce(bool logout, string gameAction)
    {
        if (logout) _menu.OnLogoutYes(); else _menu.OnQuitYes();
        // Lines[1], because Lines[0] is the load log.
        Assert.Equal("Menu hidden", Lines[1]);
        RunFrames(9.8);
        Assert.Equal(0, Count(gameAction));
        RunFrames(0.4);

        // Ten countdown lines, 10 to 1, then the closing HUD line.
        var expected = Enumerable.Range(1, 10).Reverse().Select(s => string.Format(Countdown, s)).Append("HUD: Wylogowywanie…");
        Assert.Equal(expected, Lines.Where(l => l.StartsWith("HUD")));
        Assert.Equal(1, Count(gameAction));
        Assert.Equal(1, Count($"{Log}Completed {(logout ? "Logout" : "Quit")} countdown; invoking the original game action"));
    }

    [Fact]
    public void ConfirmAgainHidesTheMenuAndKeepsTheEnd()
    {
        _menu.OnLogoutYes();
        RunFrames(1.5);
        _menu.OnLogoutYes();
        // A second confirm after 1.5 s hides the menu again. It shows 9 s rather than restarting
        // at 10, and no second start is logged.
        Assert.Equal(new[] { "Menu hidden", string.Format(Countdown, 9) }, Lines[^3..^1]);
        RunFrames(8.8);
        Assert.Equal(1, Count(Log + "Started Logout countdown (10s)"));
        Assert.Equal(1, Count("Logged out"));
    }

    [Fact]
    public void MenuStaysClosedWhileCounting()
    {
        _menu.OnQuitYes();
        _menu.Show();
        Assert.Equal(0, Count("Menu shown"));
        // Show prints nothing while counting. The countdown line appears again instead, so 10 is
        // seen twice.
        Assert.Equal(2, Count(string.Format(Countdown, 10)));
    }

    [Fact]
    public void MovingMoreThanToleranceCancels()
    {
        _menu.OnLogoutYes();
        // Moving 0.75 from the start stays within tolerance. The next position is about 0.757 away
        // (0.01 + 0.5625 squared) and cancels.
        _player.transform.position = new Vector3(0f, 0f, 0.75f);
        MonoBehaviour.Step();
        Assert.Equal(0, Count(MovedOff));
        _player.transform.position = new Vector3(0.1f, 0f, 0.75f);
        MonoBehaviour.Step();
        Assert.Equal(1, Count(Log + "Cancelled Logout countdown"));
        Assert.Equal(MovedOff, Lines[^2]);
    }

    [Fact]
    public void OnlyADamagingHitOnTheLocalPlayerCancels()
    {
        _menu.OnLogoutYes();
        // Neither a zero-damage hit nor a hit on another player cancels.
        _player.Damage(new HitData());
        new GameObject().AddComponent<Player>().Damage(new HitData { m_damage = 5f });
        Assert.Equal(0, Count(ActedOff));
        _player.Damage(new HitData { m_damage = 5f });
        Assert.Equal(ActedOff, Lines[^2]);
    }

    [Fact]
    public void OnlyAnAttackThatTheLocalPlayerStartsCancels()
    {
        _menu.OnQuitYes();
        new GameObject().AddComponent<Player>().StartAttack(_player, false);
        Assert.Equal(0, Count(ActedOff));
        _player.StartAttack(null!, false);
        Assert.Equal(ActedOff, Lines[^2]);

        _menu.OnQuitYes();
        // Once the player is dead, StartAttack no longer cancels the second countdown. Both counts
        // stay at 1.
        _player.Die();
        _player.StartAttack(null!, false);
        Assert.Equal(1, Count(ActedOff));
        Assert.Equal(1, Count(Log + "Cancelled Quit countdown"));
    }

    [Fact]
    public void DeathOrLossOfThePlayerEndsTheCountdownSilently()
    {
        _menu.OnLogoutYes();
        _player.Die();
        MonoBehaviour.Step();
        _menu.OnLogoutYes();
        Player.m_localPlayer = null;
        MonoBehaviour.Step();

        // Both ends are logged. The only two HUD lines are the two countdown starts.
        Assert.Equal(2, Count(Log + "Cancelled Logout countdown"));
        Assert.Equal(2, Lines.Count(l => l.StartsWith("HUD")));
        Assert.Equal(0, Count("Logged out"));
    }

    [Fact]
    public void OutsideAWorldTheGameActionRunsAtOnce()
    {
        // With no world, and then with no local player, the game action runs without a countdown.
        ZNet.instance = null;
        _menu.OnQuitYes();
        Assert.Equal(1, Count("Quit"));
        ZNet.instance = new ZNet();
        Player.m_localPlayer = null;
        _menu.OnLogoutYes();
        Assert.Equal(1, Count("Logged out"));
    }

    [Fact]
    public void AfterUnloadTheGameActionRunsAtOnceButANewerInstanceStaysInCharge()
    {
        // The newer instance loads before the old one is destroyed and keeps counting. Once it is
        // destroyed too, logout is immediate.
        var newer = new GameObject().AddComponent<Plugin>();
        UnityEngine.Object.Destroy(_plugin);
        _menu.OnLogoutYes();
        Assert.Equal(1, Count(Log + "Started Logout countdown (10s)"));

        UnityEngine.Object.Destroy(newer);
        _menu.OnLogoutYes();
        Assert.Equal(1, Count("Logged out"));
    }
}
