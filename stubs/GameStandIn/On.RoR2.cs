// Stand-in for MMHOOK's On.RoR2 events: each event adds a detour to the hook table that the stand-in
// game's method calls through (see MonoMod.RuntimeDetour.HookTable).
using System;
using MonoMod.RuntimeDetour;

namespace On.RoR2
{
    /// <summary>
    /// The add and remove accessors of each event pass the delegate to Hooks, which files it in
    /// HookTable under the target type and method name. Unlike MMHOOK, no method is detoured, so a
    /// hook runs only where a stub method calls through HookTable.Call, as Inventory.GiveItem does.
    /// </summary>
    internal static class Hooks
    {
        public static void Add(Type type, string name, Delegate hook) => HookTable.Add(HookTable.Find(type, name), hook);
        public static void Remove(Type type, string name, Delegate hook) => HookTable.Remove(HookTable.Find(type, name), hook);
    }

    public static class GenericPickupController
    {
        public delegate void orig_AttemptGrant(global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public static event hook_AttemptGrant AttemptGrant { add => Hooks.Add(typeof(global::RoR2.GenericPickupController), "AttemptGrant", value); remove => Hooks.Remove(typeof(global::RoR2.GenericPickupController), "AttemptGrant", value); }
        public delegate void orig_Start(global::RoR2.GenericPickupController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.GenericPickupController self);
        public static event hook_Start Start { add => Hooks.Add(typeof(global::RoR2.GenericPickupController), "Start", value); remove => Hooks.Remove(typeof(global::RoR2.GenericPickupController), "Start", value); }
    }

    public static class Inventory
    {
        public delegate void orig_GiveItem_ItemIndex_int(global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);
        public delegate void hook_GiveItem_ItemIndex_int(orig_GiveItem_ItemIndex_int orig, global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);
        /// <summary>
        /// The key is the bare name GiveItem, with no overload in it. In the stub Inventory only
        /// GiveItem(ItemIndex, int) calls through the table, so GiveItemTemp never reaches this
        /// hook.
        /// </summary>
        public static event hook_GiveItem_ItemIndex_int GiveItem_ItemIndex_int { add => Hooks.Add(typeof(global::RoR2.Inventory), "GiveItem", value); remove => Hooks.Remove(typeof(global::RoR2.Inventory), "GiveItem", value); }
    }

    public static class ChestBehavior
    {
        public delegate void orig_Awake(global::RoR2.ChestBehavior self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.ChestBehavior self);
        public static event hook_Awake Awake { add => Hooks.Add(typeof(global::RoR2.ChestBehavior), "Awake", value); remove => Hooks.Remove(typeof(global::RoR2.ChestBehavior), "Awake", value); }
        public delegate void orig_ItemDrop(global::RoR2.ChestBehavior self);
        public delegate void hook_ItemDrop(orig_ItemDrop orig, global::RoR2.ChestBehavior self);
        public static event hook_ItemDrop ItemDrop { add => Hooks.Add(typeof(global::RoR2.ChestBehavior), "ItemDrop", value); remove => Hooks.Remove(typeof(global::RoR2.ChestBehavior), "ItemDrop", value); }
    }

    public static class MultiShopController
    {
        public delegate void orig_Start(global::RoR2.MultiShopController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.MultiShopController self);
        public static event hook_Start Start { add => Hooks.Add(typeof(global::RoR2.MultiShopController), "Start", value); remove => Hooks.Remove(typeof(global::RoR2.MultiShopController), "Start", value); }
    }

    public static class ShopTerminalBehavior
    {
        public delegate void orig_Start(global::RoR2.ShopTerminalBehavior self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.ShopTerminalBehavior self);
        public static event hook_Start Start { add => Hooks.Add(typeof(global::RoR2.ShopTerminalBehavior), "Start", value); remove => Hooks.Remove(typeof(global::RoR2.ShopTerminalBehavior), "Start", value); }
    }

    public static class PickupPickerController
    {
        public delegate void orig_Awake(global::RoR2.PickupPickerController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.PickupPickerController self);
        public static event hook_Awake Awake { add => Hooks.Add(typeof(global::RoR2.PickupPickerController), "Awake", value); remove => Hooks.Remove(typeof(global::RoR2.PickupPickerController), "Awake", value); }
    }

    public static class PurchaseInteraction
    {
        public delegate void orig_Awake(global::RoR2.PurchaseInteraction self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.PurchaseInteraction self);
        public static event hook_Awake Awake { add => Hooks.Add(typeof(global::RoR2.PurchaseInteraction), "Awake", value); remove => Hooks.Remove(typeof(global::RoR2.PurchaseInteraction), "Awake", value); }
        public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public static event hook_OnInteractionBegin OnInteractionBegin { add => Hooks.Add(typeof(global::RoR2.PurchaseInteraction), "OnInteractionBegin", value); remove => Hooks.Remove(typeof(global::RoR2.PurchaseInteraction), "OnInteractionBegin", value); }
    }

    public static class PickupDropletController
    {
        public delegate void orig_CreatePickupDroplet(global::RoR2.PickupIndex pickupIndex, global::UnityEngine.Vector3 position, global::UnityEngine.Vector3 velocity);
        public delegate void hook_CreatePickupDroplet(orig_CreatePickupDroplet orig, global::RoR2.PickupIndex pickupIndex, global::UnityEngine.Vector3 position, global::UnityEngine.Vector3 velocity);
        public static event hook_CreatePickupDroplet CreatePickupDroplet { add => Hooks.Add(typeof(global::RoR2.PickupDropletController), "CreatePickupDroplet", value); remove => Hooks.Remove(typeof(global::RoR2.PickupDropletController), "CreatePickupDroplet", value); }
    }

    public static class ShrineChanceBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineChanceBehavior self, global::RoR2.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineChanceBehavior self, global::RoR2.Interactor activator);
        public static event hook_AddShrineStack AddShrineStack { add => Hooks.Add(typeof(global::RoR2.ShrineChanceBehavior), "AddShrineStack", value); remove => Hooks.Remove(typeof(global::RoR2.ShrineChanceBehavior), "AddShrineStack", value); }
    }

    public static class ShrineCombatBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineCombatBehavior self, global::RoR2.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineCombatBehavior self, global::RoR2.Interactor activator);
        public static event hook_AddShrineStack AddShrineStack { add => Hooks.Add(typeof(global::RoR2.ShrineCombatBehavior), "AddShrineStack", value); remove => Hooks.Remove(typeof(global::RoR2.ShrineCombatBehavior), "AddShrineStack", value); }
    }

    public static class ShrineBloodBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineBloodBehavior self, global::RoR2.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineBloodBehavior self, global::RoR2.Interactor activator);
        public static event hook_AddShrineStack AddShrineStack { add => Hooks.Add(typeof(global::RoR2.ShrineBloodBehavior), "AddShrineStack", value); remove => Hooks.Remove(typeof(global::RoR2.ShrineBloodBehavior), "AddShrineStack", value); }
    }

    public static class ShrineRestackBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineRestackBehavior self, global::RoR2.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineRestackBehavior self, global::RoR2.Interactor activator);
        public static event hook_AddShrineStack AddShrineStack { add => Hooks.Add(typeof(global::RoR2.ShrineRestackBehavior), "AddShrineStack", value); remove => Hooks.Remove(typeof(global::RoR2.ShrineRestackBehavior), "AddShrineStack", value); }
    }

    public static class ShrineHealingBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineHealingBehavior self, global::RoR2.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineHealingBehavior self, global::RoR2.Interactor activator);
        public static event hook_AddShrineStack AddShrineStack { add => Hooks.Add(typeof(global::RoR2.ShrineHealingBehavior), "AddShrineStack", value); remove => Hooks.Remove(typeof(global::RoR2.ShrineHealingBehavior), "AddShrineStack", value); }
    }

    public static class ShrineBossBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineBossBehavior self, global::RoR2.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineBossBehavior self, global::RoR2.Interactor activator);
        public static event hook_AddShrineStack AddShrineStack { add => Hooks.Add(typeof(global::RoR2.ShrineBossBehavior), "AddShrineStack", value); remove => Hooks.Remove(typeof(global::RoR2.ShrineBossBehavior), "AddShrineStack", value); }
    }

    public static class BossGroup
    {
        public delegate void orig_OnDefeatedServer(global::RoR2.BossGroup self);
        public delegate void hook_OnDefeatedServer(orig_OnDefeatedServer orig, global::RoR2.BossGroup self);
        public static event hook_OnDefeatedServer OnDefeatedServer { add => Hooks.Add(typeof(global::RoR2.BossGroup), "OnDefeatedServer", value); remove => Hooks.Remove(typeof(global::RoR2.BossGroup), "OnDefeatedServer", value); }
    }
}
