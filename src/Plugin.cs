/*
 * Delays the game's logout and quit confirmations with a fixed real-time countdown. Harmony
 * prefixes on the menu's confirm handlers block the original call and start a coroutine instead.
 * Each frame, the coroutine checks that the local player is alive and has not moved beyond a small
 * radius. It refreshes a centre-screen message whenever the shown second changes. Damage and
 * attacks cancel the countdown through postfix patches, and the menu cannot be reopened while one
 * runs. When time runs out, the saved menu's handler is called again with a static bypass flag
 * set, so the prefix lets it through.
 */
using BepInEx;
using HarmonyLib;
using System.Collections;
using Jotunn.Utils;
using UnityEngine;

namespace SafeLogoutTimer
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.valheim.safelogouttimer";
        public const string PluginName = "Safe Logout Timer";
        public const string PluginVersion = "0.9.3";
        private const int LogoutSeconds = 10;
        private const float MovementToleranceMeters = 0.75f;

        /// <summary>
        /// Static so the static Harmony patch classes can reach the live plugin; while it is null,
        /// every patch falls back to the game's normal behaviour.
        /// </summary>
        private static Plugin? _instance;
        /// <summary>
        /// True only during the repeated handler call in ExecuteVanillaAction; while it is set,
        /// BeginCountdown returns true so the prefix lets the original method run.
        /// </summary>
        private static bool _allowVanillaAction;
        /// <summary>
        /// None means no countdown is running; the fields below only matter while this is not None.
        /// </summary>
        private CountdownAction _countdownAction = CountdownAction.None;
        private Menu? _countdownMenu;
        private Vector3 _countdownStartPosition;
        /// <summary>
        /// Absolute deadline on the realtimeSinceStartup clock, which keeps advancing regardless of
        /// the game's time scale.
        /// </summary>
        private float _countdownEnd;
        private Coroutine? _countdownCoroutine;
        /// <summary>
        /// Last second pushed to the HUD, so the coroutine sends the message only when the rounded
        /// value changes rather than every frame.
        /// </summary>
        private int _lastShownSecond = -1;

        private enum CountdownAction { None, Logout, Quit }

        private void Awake()
        {
            _instance = this;
            // Applies every HarmonyPatch class in this assembly, including the nested private ones
            // below.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded; timer={LogoutSeconds}s, Alt+F4 ignored");
        }

        private void OnDestroy()
        {
            // Clears the static reference only if it still points at this instance, so a newer
            // plugin instance is not unhooked.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }

        // -------------------------------------------------------------
        // Countdown orchestration
        // -------------------------------------------------------------

        private bool BeginCountdown(Menu menu, CountdownAction action)
        {
            // Allow the vanilla action through when explicitly re-invoked
            // after the countdown completes.
            if (_allowVanillaAction)
            {
                return true;
            }

            // Don't intercept when not in-game (main menu, loading).
            if (Player.m_localPlayer == null || ZNet.instance == null)
            {
                return true;
            }

            // A second confirm during a countdown does not restart or extend the timer; it hides
            // the menu and repeats the remaining time. Example: deadline 100.0 and now 96.4 give
            // ceil(3.6) = 4 seconds.
            if (_countdownAction != CountdownAction.None)
            {
                int remaining = Mathf.Max(0, Mathf.CeilToInt(_countdownEnd - Time.realtimeSinceStartup));
                menu.Hide();
                ShowCountdownMessage(remaining);
                return false;
            }

            _countdownAction = action;
            _countdownMenu = menu;
            // Movement is measured as total distance from this snapshot, not per frame, so slow
            // drifting still adds up.
            _countdownStartPosition = Player.m_localPlayer.transform.position;
            _countdownEnd = Time.realtimeSinceStartup + LogoutSeconds;
            _lastShownSecond = -1;

            // Hide the menu so the player can't click anything during countdown.
            menu.Hide();
            ShowCountdownMessage(LogoutSeconds);
            Logger.LogInfo($"Started {action} countdown ({LogoutSeconds}s)");

            // Returning false makes the Harmony prefix skip the original handler, so the game does
            // not log out or quit yet.
            _countdownCoroutine = StartCoroutine(CountdownRoutine());
            return false;
        }

        private IEnumerator CountdownRoutine()
        {
            while (_countdownAction != CountdownAction.None)
            {
                var player = Player.m_localPlayer;
                // A missing or dead player cancels silently, because a null reason shows no
                // message.
                if (player == null || player.IsDead())
                {
                    CancelCountdown(null);
                    yield break;
                }

                // Check movement
                float sqrMovedDistance = (player.transform.position - _countdownStartPosition).sqrMagnitude;
                // Compares squared lengths to avoid a square root: the 0.75 m tolerance becomes
                // 0.5625.
                float sqrTolerance = MovementToleranceMeters * MovementToleranceMeters;
                if (sqrMovedDistance > sqrTolerance)
                {
                    CancelCountdown("Wylogowanie anulowane — poruszyłeś się");
                    yield break;
                }

                // Rounding up means 0 shows only when time is really up: 0.3 s left shows 1, and a
                // negative remainder is clamped to 0.
                int remaining = Mathf.Max(0, Mathf.CeilToInt(_countdownEnd - Time.realtimeSinceStartup));
                if (remaining != _lastShownSecond)
                {
                    ShowCountdownMessage(remaining);
                }

                // The display update runs first, so the final 0 message appears in the same frame
                // the action is triggered.
                if (Time.realtimeSinceStartup >= _countdownEnd)
                {
                    ExecuteVanillaAction();
                    yield break;
                }

                // Waits one frame, so every check runs once per rendered frame.
                yield return null;
            }
        }

        private void ShowCountdownMessage(int seconds)
        {
            _lastShownSecond = seconds;
            var player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    seconds > 0
                        ? $"Wylogowanie za {seconds} s — nie ruszaj się"
                        : "Wylogowywanie…");
            }
        }

        private void CancelCountdown(string? reason)
        {
            if (_countdownAction == CountdownAction.None)
            {
                return;
            }

            Logger.LogInfo($"Cancelled {_countdownAction} countdown");
            // Resetting the action also ends CountdownRoutine, because its loop condition fails on
            // its next frame.
            _countdownAction = CountdownAction.None;
            _countdownMenu = null;
            _countdownCoroutine = null;

            if (!string.IsNullOrEmpty(reason) && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, reason);
            }
        }

        private void ExecuteVanillaAction()
        {
            // The fields are copied and cleared before the handler is called again, so the prefix
            // that runs on that call sees no active countdown.
            var action = _countdownAction;
            var menu = _countdownMenu;

            _countdownAction = CountdownAction.None;
            _countdownMenu = null;
            _countdownCoroutine = null;

            if (menu == null)
            {
                Logger.LogError("Countdown completed, but the menu instance is no longer available");
                return;
            }

            Logger.LogInfo($"Completed {action} countdown; invoking the original game action");
            // The handler call passes through the patched prefix again; this flag makes
            // BeginCountdown return true so the original runs, and finally clears the flag even if
            // the handler throws.
            _allowVanillaAction = true;
            try
            {
                if (action == CountdownAction.Logout)
                {
                    menu.OnLogoutYes();
                }
                else if (action == CountdownAction.Quit)
                {
                    menu.OnQuitYes();
                }
            }
            finally
            {
                _allowVanillaAction = false;
            }
        }

        // -------------------------------------------------------------
        // Harmony patches
        // -------------------------------------------------------------

        [HarmonyPatch(typeof(Menu), nameof(Menu.OnLogoutYes))]
        private static class MenuLogoutPatch
        {
            /// <summary>
            /// Returning true lets the game's logout run; false blocks it while a countdown is
            /// pending.
            /// </summary>
            private static bool Prefix(Menu __instance) =>
                _instance == null || _instance.BeginCountdown(__instance, CountdownAction.Logout);
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.OnQuitYes))]
        private static class MenuQuitPatch
        {
            private static bool Prefix(Menu __instance) =>
                _instance == null || _instance.BeginCountdown(__instance, CountdownAction.Quit);
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
        private static class MenuShowPatch
        {
            /// <summary>
            /// Blocks reopening the pause menu during a countdown, so its buttons cannot be used.
            /// </summary>
            private static bool Prefix()
            {
                if (_instance == null || _instance._countdownAction == CountdownAction.None)
                {
                    return true;
                }

                // Menu was opened again while counting down — show the
                // countdown message instead and suppress the menu.
                int remaining = Mathf.Max(0, Mathf.CeilToInt(_instance._countdownEnd - Time.realtimeSinceStartup));
                _instance.ShowCountdownMessage(remaining);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "OnDamaged")]
        private static class PlayerDamagedPatch
        {
            private static void Postfix(Player __instance, HitData hit)
            {
                // Only positive damage to the local player counts; zero-damage hits and hits on
                // other players are ignored.
                if (ReferenceEquals(__instance, Player.m_localPlayer) && hit != null && hit.GetTotalDamage() > 0f)
                {
                    _instance?.CancelForAction();
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class PlayerAttackPatch
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // __result is the original StartAttack return value, so only attacks that actually
                // started cancel, and attacks by other humanoids are ignored.
                if (__result && ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    _instance?.CancelForAction();
                }
            }
        }

        /// <summary>
        /// Shared by the damage and attack patches; it does nothing when no countdown is running,
        /// because CancelCountdown returns early.
        /// </summary>
        private void CancelForAction()
        {
            CancelCountdown("Wylogowanie anulowane — wykonałeś akcję");
        }
    }
}
