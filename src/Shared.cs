/*
 * Helpers shared by the add-on's patches and its Runner. SafePatching applies every patch class and
 * undoes them all when one fails, and reports a transpiler that replaced an unexpected number of
 * calls. PatchGuard keeps an exception inside a patched game method from reaching the game, and
 * FrameGuard reports exceptions from a behaviour's frame callbacks without filling the log.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimMods.Shared
{
    internal static class ModInfo
    {
        public const string Name = "CraftFromStorage";
        public const string Version = "1.0.1";
    }

    internal static class SafePatching
    {
        /// <summary>
        /// The log handed to PatchAll; the guards below write to it too.
        /// </summary>
        public static ManualLogSource Log { get; private set; }

        public static bool PatchAll(Harmony harmony, ManualLogSource log)
        {
            Log = log;
            try
            {
                harmony.PatchAll(typeof(SafePatching).Assembly);
                return true;
            }
            catch (Exception exception)
            {
                // A half-patched game is worse than an unpatched one, so whatever did apply is
                // taken off again.
                log.LogError("Patching failed, so " + ModInfo.Name + " stays off: " + exception);
                harmony.UnpatchAll(harmony.Id);
                return false;
            }
        }

        public static void ExpectReplaced(int replaced, int expected, string what)
        {
            if (replaced != expected)
            {
                Log?.LogWarning(what + ": expected " + expected + ", replaced " + replaced
                    + ". Nearby storage may not be counted there.");
            }
        }
    }

    internal static class PatchGuard
    {
        private static readonly HashSet<string> s_reported = new();

        /// <summary>
        /// Swallows the exception so the game's method goes on; each `what` is logged once.
        /// </summary>
        public static Exception Contain(Exception exception, string what)
        {
            if (exception != null && s_reported.Add(what))
            {
                SafePatching.Log?.LogError("Error in " + what + " (the game goes on without it): " + exception);
            }
            return null;
        }
    }

    internal sealed class FrameGuard
    {
        /// <summary>
        /// The same exception is logged again only after this many seconds.
        /// </summary>
        private const float RepeatAfter = 10f;

        private readonly MonoBehaviour m_owner;
        private readonly string m_label;
        /// <summary>
        /// Per exception text, when it was last logged and how often it came again since.
        /// </summary>
        private readonly Dictionary<string, (float At, int Repeats)> m_reported = new();

        public FrameGuard(MonoBehaviour owner, string label)
        {
            m_owner = owner;
            m_label = label;
        }

        public void Report(Exception exception)
        {
            string text = exception.ToString();
            bool seen = m_reported.TryGetValue(text, out (float At, int Repeats) last);
            if (seen && Time.time - last.At < RepeatAfter)
            {
                m_reported[text] = (last.At, last.Repeats + 1);
                return;
            }
            SafePatching.Log?.LogError(m_owner.GetType().Name + " (" + m_label + ") failed"
                + (last.Repeats > 0 ? " (" + last.Repeats + " more times since the last report)" : "") + ": " + text);
            m_reported[text] = (Time.time, 0);
        }
    }
}
