/*
 * Sets up the add-on at load. Awake binds settings and logging and does the optional
 * enchanting-add-on lookup, then applies all Harmony patches and adds the Runner component only if
 * patching succeeded. Start runs after every plugin's Awake; it checks the chest-sharing add-on
 * and binds its internals, but only when patching worked. Status builds the one-line storage
 * summary from the storage network's counters.
 */
using BepInEx;
using HarmonyLib;

namespace CraftFromStorage
{
    /// <summary>
    /// Soft dependencies make this plugin load after those add-ons when they are present without
    /// requiring them; the incompatibility attribute stops it loading alongside the named plugin.
    /// </summary>
    [BepInPlugin("ralletro.CraftFromStorage", ValheimMods.Shared.ModInfo.Name, ValheimMods.Shared.ModInfo.Version)]
    [BepInDependency(MucHealth.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(EpicLootCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("toxo.craftfromchests")]
    public class Plugin : BaseUnityPlugin
    {
        private Harmony m_harmony;
        /// <summary>
        /// False when PatchAll failed; Awake then skips adding Runner and Start skips the add-on
        /// checks.
        /// </summary>
        private bool m_patched;

        private void Awake()
        {
            Settings.Bind(Config);
            StorageLog.Init(Logger);
            EpicLootCompat.Init(Logger);

            m_harmony = new Harmony("ralletro.CraftFromStorage");
            m_patched = ValheimMods.Shared.SafePatching.PatchAll(m_harmony, Logger);
            if (!m_patched)
            {
                return;
            }

            // Runner is added only once every patch applied.
            gameObject.AddComponent<Runner>();
            Logger.LogInfo(ValheimMods.Shared.ModInfo.Name + " " + ValheimMods.Shared.ModInfo.Version
                + " loaded");
        }

        private void Start()
        {
            if (!m_patched)
            {
                return;
            }
            // Order matters: MucInternals.Init reads the state that Check has just set.
            MucHealth.Check(Logger);
            MucInternals.Init(Logger);
        }
    }

    internal static class Status
    {
        public static string Line()
        {
            // The toggle key appears in every status line, including the off line.
            string key = Settings.ToggleKey.Value.ToString();
            if (!Settings.Enabled.Value)
            {
                return "Storage: off [" + key + "]";
            }
            // Starts with one summary part and adds one more for each non-zero counter or
            // condition, joined with dots, e.g. Storage [key]: 3 chests within 20 m · 1 in use.
            int usable = StorageNetwork.Usable.Count;
            var parts = new System.Collections.Generic.List<string>
            {
                "Storage [" + key + "]: " + usable + " chest" + (usable == 1 ? "" : "s")
                    + " within " + StorageNetwork.EffectiveRange.ToString("0") + " m"
            };
            // The plural s is dropped only for exactly one chest, and the range is printed without
            // decimals.
            if (StorageNetwork.RangeCapped)
            {
                parts.Add("range capped by loaded area");
            }
            if (StorageNetwork.SkippedNoOwner > 0)
            {
                parts.Add(StorageNetwork.SkippedNoOwner + " skipped (no owner)");
            }
            if (StorageNetwork.InUseByOthers > 0)
            {
                parts.Add(StorageNetwork.InUseByOthers + " in use");
            }
            if (StorageNetwork.Unresponsive > 0)
            {
                parts.Add(StorageNetwork.Unresponsive + " not answering");
            }
            if (ChestAccess.PendingPulls > 0)
            {
                parts.Add("fetching " + ChestAccess.PendingPulls);
            }
            // The own-chests-only note is left out in single player.
            if (!MucHealth.CanUseNonOwnedChests && !StorageNetwork.IsSinglePlayer())
            {
                parts.Add("only your chests (MultiUserChest missing or broken)");
            }
            return string.Join(" · ", parts);
        }
    }
}
