// Stand-in for the MultiUserChest add-on, which lets players take items from chests other players
// own. It applies, under its own Harmony id, the patches CraftFromStorage checks for, and offers
// MultiUserChest.InventoryBlock. A move out of a chest another player owns becomes a request: the
// target slot stays blocked until the owner answers a few frames later with the items, or not at all
// while that player doesn't answer. The start program loads it only when asked.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MultiUserChest
{
    [BepInPlugin(Guid, "MultiUserChest", "0.6.2")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.maxsch.valheim.MultiUserChest";
        private const int AnswerAfterFrames = 3;
        private static readonly List<Request> s_requests = new();

        private sealed class Request
        {
            public Container Chest;
            public ItemDrop.ItemData Item;
            public int Amount, Frames;
            public Inventory Target;
            public Vector2i Slot;
        }

        private void Awake()
        {
            s_requests.Clear();
            var harmony = new Harmony(Guid);
            var pass = new HarmonyMethod(typeof(MultiUserChestPlugin), nameof(PassOn));
            harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(MultiUserChestPlugin), nameof(AddItemAt)));
            harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) }), prefix: pass);
            harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData) }), prefix: pass);
            harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.RPC_RequestOpen)), prefix: pass);
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)),
                transpiler: new HarmonyMethod(typeof(MultiUserChestPlugin), nameof(Unchanged)));
        }

        private static bool PassOn() => true;

        private static IEnumerable<CodeInstruction> Unchanged(IEnumerable<CodeInstruction> instructions) => instructions;

        // A blocked slot takes nothing; an item of a chest someone else owns is asked for instead.
        private static bool AddItemAt(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
        {
            var slot = new Vector2i(x, y);
            InventoryBlock block = InventoryBlock.Get(__instance);
            Container chest = Object.FindObjectsOfType<Container>().FirstOrDefault(c => c.m_inventory != __instance && c.m_inventory.ContainsItem(item));
            long owner = chest ? chest.m_nview.GetZDO().GetOwner() : 0;
            if (block.IsSlotBlocked(slot) || (owner != 0 && owner != ZDOMan.GetSessionID()))
            {
                if (!block.IsSlotBlocked(slot))
                {
                    block.m_blocked.Add(slot);
                    s_requests.Add(new Request { Chest = chest, Item = item, Amount = amount, Target = __instance, Slot = slot });
                }
                __result = false;
                return false;
            }
            return true;
        }

        private void Update()
        {
            foreach (Request request in s_requests.ToList())
            {
                if (!InventoryBlock.Get(request.Target).IsSlotBlocked(request.Slot)) s_requests.Remove(request);
                else if (++request.Frames >= AnswerAfterFrames && ZNet.instance.m_otherPlayerOnline && ZNet.instance.m_otherPlayerAnswers)
                {
                    s_requests.Remove(request);
                    InventoryBlock.Get(request.Target).ReleaseSlot(request.Slot);
                    // The owner sends what the chest still holds of it, perhaps nothing.
                    Inventory from = request.Chest ? request.Chest.GetInventory() : null;
                    int give = from != null && from.ContainsItem(request.Item) ? Mathf.Min(request.Amount, request.Item.m_stack) : 0;
                    if (give > 0)
                        ZDOMan.RunAs(request.Chest.m_nview.GetZDO().GetOwner(), () =>
                        {
                            if (request.Target.AddItem(request.Item, give, request.Slot.x, request.Slot.y)) from.RemoveItem(request.Item, give);
                        });
                }
            }
        }
    }

    public class InventoryBlock
    {
        private static readonly Dictionary<Inventory, InventoryBlock> s_blocks = new();
        internal readonly HashSet<Vector2i> m_blocked = new();

        public static InventoryBlock Get(Inventory inventory)
        {
            if (!s_blocks.TryGetValue(inventory, out InventoryBlock block)) s_blocks[inventory] = block = new InventoryBlock();
            return block;
        }

        public bool IsSlotBlocked(Vector2i slot) => m_blocked.Contains(slot);
        public void ReleaseSlot(Vector2i slot) => m_blocked.Remove(slot);
    }
}
