/*
 * Runs on a client and turns a give request from the server into items for the local player.
 * EnsureRegistered attaches OnGive once per routed RPC instance, so repeated calls are harmless
 * and a replaced instance gets registered again. OnGive ignores calls from any peer but the
 * server, looks up the item prefab, splits the count into stacks and puts whatever the inventory
 * refuses on the ground. It then shows a summary message.
 */
using RuneChart.Core;
using RuneChart.Server;
using UnityEngine;

namespace RuneChart.Client
{
    internal static class GiveReceiver
    {
        private static ZRoutedRpc _registeredOn;

        public static void EnsureRegistered()
        {
            var zrpc = ZRoutedRpc.instance;
            if (zrpc == null || zrpc == _registeredOn)
                return;
            zrpc.Register<string, int, int, int>(GiveService.RpcName, OnGive);
            _registeredOn = zrpc;
        }

        private static void OnGive(long sender, string prefabName, int count, int quality, int worldLevel)
        {
            var zrpc = ZRoutedRpc.instance;
            var player = Player.m_localPlayer;
            if (zrpc == null || sender != GameAccess.GetServerPeerId(zrpc) || player == null)
                return;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogWarning("The server sent an unknown item: " + prefabName + ".");
                return;
            }
            var shared = drop.m_itemData.m_shared;
            // If GiveLogic cannot split the count, the call ends silently and nothing is given.
            if (!GiveLogic.TrySplitStacks(count, shared.m_maxStackSize, out int[] stacks, out _))
                return;
            // Clamped to between 1 and the item's maximum quality; a maximum below 1 is treated as
            // 1.
            quality = Mathf.Clamp(quality, 1, Mathf.Max(1, shared.m_maxQuality));
            var inventory = player.GetInventory();
            Transform transform = player.transform;
            int onGround = 0;
            foreach (int size in stacks)
            {
                // Each stack is its own clone, with durability set to the maximum for the chosen
                // quality.
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = size;
                item.m_quality = quality;
                item.m_durability = item.GetMaxDurability(quality);
                item.m_worldLevel = worldLevel;
                // A refused stack that still has items is dropped in front of and above the
                // player, and its size is added to the ground count for the message.
                if (!inventory.AddItem(item) && item.m_stack > 0)
                {
                    onGround += item.m_stack;
                    ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + Vector3.up, Quaternion.identity);
                }
            }
            string name = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : prefabName;
            string status = $"You received {count} x {name}";
            status += onGround > 0 ? $" ({onGround} on the ground, inventory full)." : ".";
            player.Message(MessageHud.MessageType.Center, status);
        }
    }
}
