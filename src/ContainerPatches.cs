/*
 * Harmony postfixes register each container with StorageNetwork as it wakes, pass every inventory
 * change on to StorageNetwork, and register the borrow RPCs after Game.Start.
 */
using HarmonyLib;

namespace CraftFromStorage;

[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class ContainerAwakePatch
{
    private static void Postfix(Container __instance) => StorageNetwork.Register(__instance);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
internal static class InventoryChangedPatch
{
    private static void Postfix(Inventory __instance) => StorageNetwork.OnInventoryChanged(__instance);
}

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class GameStartPatch
{
    private static void Postfix() => ChestAccess.RegisterRpcs();
}
