// Loads the plugin on a fresh stand-in world for each test, as the start program does: the previous
// world's objects, plugin list and patches are gone, and the plugin's static state is back to how
// it was before the first load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Host
    {
        private static readonly Dictionary<FieldInfo, object> s_initial = StaticFields().Where(f => !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));

        // beforePlugin runs on the emptied host, before anything is loaded.
        public static Scene Load(bool muc = false, bool mucOld = false, bool epicLoot = false, Action beforePlugin = null)
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).ToList()) UnityEngine.Object.Destroy(go);
            Chainloader.PluginInfos.Clear();
            new Harmony("tests").UnpatchAll();
            foreach (FieldInfo field in StaticFields())
            {
                if (!field.IsInitOnly) field.SetValue(null, s_initial[field]);
                object value = field.GetValue(null);
                if (value is IDictionary dictionary) dictionary.Clear();
                else if (value is IList list && !list.IsFixedSize) list.Clear();
                else value?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null);
            }
            beforePlugin?.Invoke();
            return Scene.Load(Path.Combine(Path.GetTempPath(), "CraftFromStorage.Tests", Guid.NewGuid().ToString("N")), muc, mucOld, epicLoot);
        }

        private static IEnumerable<FieldInfo> StaticFields() => typeof(CraftFromStorage.Plugin).Assembly.GetTypes()
            .Where(t => !t.Name.Contains('<') && !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(f => !f.IsLiteral);

        // What the plugin logs to the console while the action runs.
        public static string Output(Action action)
        {
            TextWriter console = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(console); }
            return output.ToString();
        }

        public static long Owner(Container chest) => chest.m_nview.GetZDO().GetOwner();

        public static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";
    }
}
