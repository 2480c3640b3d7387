// Stand-in for the game's interactables and stage events: purchases and their costs, chests, shops,
// printers, drones, the newt altar, shrines, scrappers, pickups on the ground, the teleporter and boss
// groups, and a spawner that places them as the game's director would.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour;
using RoR2.Stats;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's interactables with plain purchase logic. PurchaseInteraction checks that
    /// the object is available and takes the cost from money, void coins, lunar coins, health or
    /// items. It then calls OnPurchased on every IPurchasable on the same object. Chests, shops,
    /// printers, drones, altars and shrines respond by closing themselves, dropping a pickup
    /// through PickupDropletController, or counting stacks. Many methods pass their bodies to
    /// HookTable.Call. InteractableSpawner builds each object from Run.instance, adds its
    /// components and activates it.
    /// </summary>
    public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin, WhiteItem, GreenItem, RedItem, Equipment, VolatileBattery, LunarItemOrEquipment, BossItem, VoidCoin }

    /// <summary>A behaviour that acts when the purchase on its object goes through.</summary>
    internal interface IPurchasable
    {
        void OnPurchased(Interactor activator, PurchaseInteraction purchase);
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public int cost;
        public CostTypeIndex costType = CostTypeIndex.Money;
        public bool available = true;
        public string displayNameToken;

        private void Awake() => HookTable.Call(typeof(PurchaseInteraction), nameof(Awake), a => null, this);

        public void OnInteractionBegin(Interactor activator) => HookTable.Call(typeof(PurchaseInteraction), nameof(OnInteractionBegin), a =>
        {
            ((PurchaseInteraction)a[0]).Purchase((Interactor)a[1]);
            return null;
        }, this, activator);

        /// <summary>The buyer pays the cost, then each behaviour on this object acts; a buyer who cannot pay gets nothing.</summary>
        private void Purchase(Interactor activator)
        {
            var body = activator != null ? activator.GetComponent<CharacterBody>() : null;
            if (!available || body == null || body.master == null || !TryPay(body)) return;
            body.master.GetComponent<PlayerStatsComponent>()?.currentStats.PushStatValue(StatDef.totalPurchases, 1);
            foreach (var c in gameObject.GetComponents().OfType<IPurchasable>().ToArray()) c.OnPurchased(activator, this);
        }

        private bool TryPay(CharacterBody body)
        {
            var master = body.master;
            switch (costType)
            {
                case CostTypeIndex.None:
                    return true;
                case CostTypeIndex.Money:
                    if (master.money < cost) return false;
                    master.money -= (uint)cost;
                    return true;
                case CostTypeIndex.VoidCoin:
                    if (master.voidCoins < cost) return false;
                    master.voidCoins -= (uint)cost;
                    return true;
                case CostTypeIndex.LunarCoin:
                    var user = master.playerCharacterMasterController?.networkUser;
                    if (user == null || user.lunarCoins < cost) return false;
                    user.lunarCoins -= (uint)cost;
                    return true;
                case CostTypeIndex.PercentHealth:
                    var health = body.healthComponent;
                    var price = body.maxHealth * cost / 100f;
                    if (health.health <= price) return false;
                    health.health -= price;
                    return true;
                case CostTypeIndex.WhiteItem: return PayItems(master.inventory, ItemTier.Tier1);
                case CostTypeIndex.GreenItem: return PayItems(master.inventory, ItemTier.Tier2);
                case CostTypeIndex.RedItem: return PayItems(master.inventory, ItemTier.Tier3);
                case CostTypeIndex.BossItem: return PayItems(master.inventory, ItemTier.Boss);
                // Only lunar items can pay this cost in this stub, while the game's cleansing pool
                // also accepts lunar equipment.
                case CostTypeIndex.LunarItemOrEquipment: return PayItems(master.inventory, ItemTier.Lunar);
                default:
                    return false;
            }
        }

        /// <summary>Pays cost items of one tier, scrap first, then in the order they were picked up.</summary>
        private bool PayItems(Inventory inventory, ItemTier tier)
        {
            var owned = inventory.itemAcquisitionOrder.Where(i => ItemCatalog.GetItemDef(i).tier == tier)
                .OrderBy(i => ItemCatalog.GetItemDef(i).tags.Contains(ItemTag.Scrap) ? 0 : 1).ToArray();
            if (owned.Sum(inventory.GetItemCountPermanent) < cost) return false;
            var left = cost;
            foreach (var i in owned) left -= inventory.RemoveItem(i, left);
            return true;
        }
    }

    public class PickupDropTable : UnityEngine.Object
    {
        public ItemTier tier;
        public bool equipment;

        public PickupIndex Roll(System.Random rng)
        {
            var pool = PickupCatalog.Defs.Where(d => equipment ? d.equipmentIndex != EquipmentIndex.None : d.itemIndex != ItemIndex.None && d.itemTier == tier
                && !ItemCatalog.GetItemDef(d.itemIndex).hidden && !ItemCatalog.GetItemDef(d.itemIndex).tags.Contains(ItemTag.Scrap)).ToArray();
            return pool.Length == 0 ? PickupIndex.none : pool[rng.Next(pool.Length)].pickupIndex;
        }
    }

    public class ChestBehavior : MonoBehaviour, IPurchasable
    {
        private const int OpeningFrames = 20;
        public PickupDropTable dropTable;
        public UniquePickup currentPickup = new UniquePickup(PickupIndex.none);

        private void Awake() => HookTable.Call(typeof(ChestBehavior), nameof(Awake), a => null, this);

        void IPurchasable.OnPurchased(Interactor activator, PurchaseInteraction purchase)
        {
            purchase.available = false;
            // The lid opens for a while before the item comes out.
            Engine.Later(OpeningFrames, () => { if (this) ItemDrop(); });
        }

        public void ItemDrop() => HookTable.Call(typeof(ChestBehavior), nameof(ItemDrop), a =>
        {
            var self = (ChestBehavior)a[0];
            if (!self.currentPickup.pickupIndex.isValid) return null;
            PickupDropletController.CreatePickupDroplet(self.currentPickup.pickupIndex, Vector3.zero, Vector3.zero);
            self.currentPickup = new UniquePickup(PickupIndex.none);
            return null;
        }, this);
    }

    public static class PickupDropletController
    {
        /// <summary>The droplet lands as a pickup on the ground.</summary>
        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
            => HookTable.Call(typeof(PickupDropletController), nameof(CreatePickupDroplet), a =>
            {
                // This stub ignores the position and velocity, so the pickup appears at once. In
                // the game, the droplet flies along the velocity and lands before anyone can pick
                // it up.
                GenericPickupController.Spawn((PickupIndex)a[0]);
                return null;
            }, pickupIndex, position, velocity);
    }

    public class GenericPickupController : MonoBehaviour
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        private bool consumed;

        private void Awake() => InstanceTracker.Add(this);
        private void Start() => HookTable.Call(typeof(GenericPickupController), nameof(Start), a => null, this);
        private void OnDestroy() => InstanceTracker.Remove(this);

        internal static GenericPickupController Spawn(PickupIndex pickupIndex)
        {
            var pickup = Run.instance.SpawnStageObject("GenericPickup(Clone)").AddComponent<GenericPickupController>();
            pickup.pickupIndex = pickupIndex;
            pickup.gameObject.SetActive(true);
            return pickup;
        }

        /// <summary>The body touches the pickup: its master gets the item or equipment and the pickup is gone.</summary>
        public void AttemptGrant(CharacterBody body) => HookTable.Call(typeof(GenericPickupController), nameof(AttemptGrant), a =>
        {
            var self = (GenericPickupController)a[0];
            var recipient = (CharacterBody)a[1];
            var def = PickupCatalog.GetPickupDef(self.pickupIndex);
            var inventory = recipient != null ? recipient.inventory : null;
            if (self.consumed || def == null || inventory == null) return null;
            // In this stub, picking up equipment replaces the held equipment and the old one is
            // lost. In the game, the old equipment is dropped on the ground.
            if (def.itemIndex != ItemIndex.None) inventory.GiveItem(def.itemIndex, 1);
            else inventory.SetEquipmentIndex(def.equipmentIndex);
            self.consumed = true;
            SendPickupMessage(recipient.master, new UniquePickup(self.pickupIndex));
            Destroy(self.gameObject);
            return null;
        }, this, body);

        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup)
            => HookTable.Call(typeof(GenericPickupController), nameof(SendPickupMessage), a =>
            {
                // The game shows the pickup notification on the HUD; the stand-in has no HUD to draw it on.
                return null;
            }, master, pickup);
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
        }

        public Option[] options = Array.Empty<Option>();

        private void Awake() => HookTable.Call(typeof(PickupPickerController), nameof(Awake), a => null, this);
    }

    public class ScrapperController : MonoBehaviour
    {
        private Interactor interactor;
        private int maxItemsToScrapAtATime = 10;

        /// <summary>The player opens the scrapper's item picker.</summary>
        public void Interact(Interactor activator) => interactor = activator;

        /// <summary>Scraps up to maxItemsToScrapAtATime of the item and gives the same number of its tier's scrap.</summary>
        public void BeginScrapping(UniquePickup pickup) => HookTable.Call(typeof(ScrapperController), nameof(BeginScrapping), a =>
        {
            var self = (ScrapperController)a[0];
            var def = PickupCatalog.GetPickupDef(((UniquePickup)a[1]).pickupIndex);
            var inventory = self.interactor != null ? self.interactor.GetComponent<CharacterBody>()?.inventory : null;
            if (def == null || def.itemIndex == ItemIndex.None || inventory == null) return null;
            var scrap = ItemCatalog.Defs.FirstOrDefault(d => d.tier == def.itemTier && d.tags.Contains(ItemTag.Scrap));
            if (scrap == null) return null;
            var removed = inventory.RemoveItem(def.itemIndex, self.maxItemsToScrapAtATime);
            // In this stub, the scrap goes straight into the inventory. The game's scrapper ejects
            // the scrap as pickups that the player must collect.
            if (removed > 0) inventory.GiveItem(scrap.itemIndex, removed);
            return null;
        }, this, pickup);
    }

    public class ShopTerminalBehavior : MonoBehaviour, IPurchasable
    {
        private const int PrinterCooldownFrames = 30;
        private UniquePickup pickup = new UniquePickup(PickupIndex.none);
        private bool hasBeenPurchased;
        private bool hidden;
        internal MultiShopController multiShop;

        public bool NetworkhasBeenPurchased => hasBeenPurchased;
        public bool Networkhidden => hidden;
        public UniquePickup CurrentPickup() => pickup;
        public void SetPickup(PickupIndex index, bool isHidden) { pickup = new UniquePickup(index); hidden = isHidden; }

        private void Start() => HookTable.Call(typeof(ShopTerminalBehavior), nameof(Start), a => null, this);

        void IPurchasable.OnPurchased(Interactor activator, PurchaseInteraction purchase)
        {
            PickupDropletController.CreatePickupDroplet(pickup.pickupIndex, Vector3.zero, Vector3.zero);
            purchase.available = false;
            if (gameObject.name.StartsWith("Duplicator", StringComparison.Ordinal))
            {
                // A printer prints again once it has finished.
                Engine.Later(PrinterCooldownFrames, () => { if (purchase) purchase.available = true; });
                return;
            }
            hasBeenPurchased = true;
            if (multiShop != null) multiShop.OnTerminalPurchased(this);
        }
    }

    public class MultiShopController : MonoBehaviour
    {
        private readonly List<GameObject> _terminals = new List<GameObject>();
        public IReadOnlyList<GameObject> terminalGameObjectsList => _terminals;

        private void Start() => HookTable.Call(typeof(MultiShopController), nameof(Start), a => null, this);

        internal void AddTerminal(ShopTerminalBehavior terminal)
        {
            terminal.multiShop = this;
            _terminals.Add(terminal.gameObject);
        }

        /// <summary>Buying from one terminal closes the others.</summary>
        internal void OnTerminalPurchased(ShopTerminalBehavior bought)
        {
            foreach (var go in _terminals)
                if (go != null && go != bought.gameObject) go.GetComponent<PurchaseInteraction>().available = false;
        }
    }

    public class SummonMasterBehavior : MonoBehaviour, IPurchasable
    {
        public GameObject masterPrefab;

        /// <summary>The repaired drone joins the buyer as a minion.</summary>
        void IPurchasable.OnPurchased(Interactor activator, PurchaseInteraction purchase)
        {
            purchase.available = false;
            var minion = CharacterMaster.Spawn(masterPrefab);
            minion.gameObject.AddComponent<MinionOwnership>().ownerMaster = activator.GetComponent<CharacterBody>().master;
            minion.Respawn();
        }
    }

    public class PortalStatueBehavior : MonoBehaviour, IPurchasable
    {
        public enum PortalType { Shop, Goldshores, MS }
        public PortalType portalType;

        /// <summary>Each altar lights once.</summary>
        void IPurchasable.OnPurchased(Interactor activator, PurchaseInteraction purchase) => purchase.available = false;
    }

    /// <summary>Shrines: each purchase adds a stack; a used-up shrine is no longer available.</summary>
    public abstract class ShrineBehavior : MonoBehaviour, IPurchasable
    {
        public int maxPurchaseCount = 1;
        public abstract void OnPurchased(Interactor activator, PurchaseInteraction purchase);
        protected PurchaseInteraction purchase => GetComponent<PurchaseInteraction>();
        protected void Used(int purchases) { if (purchases >= maxPurchaseCount) purchase.available = false; }
    }

    public class ShrineChanceBehavior : ShrineBehavior
    {
        private int purchaseCount;
        private int successfulPurchaseCount;
        private bool chanceDollWin;
        private bool failNextRoll;
        public ShrineChanceBehavior() { maxPurchaseCount = 2; }

        /// <summary>Makes the next roll fail, as bad luck does.</summary>
        public void FailNextRoll() => failNextRoll = true;

        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => AddShrineStack(activator);

        public void AddShrineStack(Interactor activator) => HookTable.Call(typeof(ShrineChanceBehavior), nameof(AddShrineStack), a =>
        {
            var self = (ShrineChanceBehavior)a[0];
            self.purchaseCount++;
            self.purchase.cost = (int)(self.purchase.cost * 1.4f);
            // Every roll succeeds here unless FailNextRoll was called, and the drop is always a
            // white item. The game rolls for failure and can also drop green, red or equipment
            // pickups.
            if (!self.failNextRoll)
            {
                self.successfulPurchaseCount++;
                var drop = new PickupDropTable { tier = ItemTier.Tier1 }.Roll(Run.instance.rng);
                PickupDropletController.CreatePickupDroplet(drop, Vector3.zero, Vector3.zero);
            }
            self.failNextRoll = false;
            // This stub counts every purchase toward the limit, failed ones included. In the game,
            // only successful purchases use up the shrine of chance, so it gives up to two items.
            self.Used(self.purchaseCount);
            return null;
        }, this, activator);
    }

    public class ShrineCombatBehavior : ShrineBehavior
    {
        private int purchaseCount;
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => AddShrineStack(activator);

        public void AddShrineStack(Interactor interactor) => HookTable.Call(typeof(ShrineCombatBehavior), nameof(AddShrineStack), a =>
        {
            var self = (ShrineCombatBehavior)a[0];
            // Nothing spawns in this stub. The game's combat shrine summons a group of monsters.
            self.Used(++self.purchaseCount);
            return null;
        }, this, interactor);
    }

    public class ShrineBloodBehavior : ShrineBehavior
    {
        private const float GoldPerHealthPaid = 2f;
        private int purchaseCount;
        public ShrineBloodBehavior() { maxPurchaseCount = 3; }
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => AddShrineStack(activator);

        /// <summary>Pays gold for the health the buyer gave.</summary>
        public void AddShrineStack(Interactor interactor) => HookTable.Call(typeof(ShrineBloodBehavior), nameof(AddShrineStack), a =>
        {
            var self = (ShrineBloodBehavior)a[0];
            var body = ((Interactor)a[1]).GetComponent<CharacterBody>();
            body.master.GiveMoney((uint)(body.maxHealth * self.purchase.cost / 100f * GoldPerHealthPaid));
            self.purchase.cost += 25;
            self.Used(++self.purchaseCount);
            return null;
        }, this, interactor);
    }

    public class ShrineRestackBehavior : ShrineBehavior
    {
        private int purchaseCount;
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => AddShrineStack(activator);

        public void AddShrineStack(Interactor interactor) => HookTable.Call(typeof(ShrineRestackBehavior), nameof(AddShrineStack), a =>
        {
            var self = (ShrineRestackBehavior)a[0];
            // This stub leaves the inventory as it is. The game's shrine of order turns the
            // buyer's items of each tier into one random item of that tier.
            self.Used(++self.purchaseCount);
            return null;
        }, this, interactor);
    }

    public class ShrineHealingBehavior : ShrineBehavior
    {
        public int purchaseCount { get; private set; }
        public ShrineHealingBehavior() { maxPurchaseCount = 2; }
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => AddShrineStack(activator);

        public void AddShrineStack(Interactor activator) => HookTable.Call(typeof(ShrineHealingBehavior), nameof(AddShrineStack), a =>
        {
            var self = (ShrineHealingBehavior)a[0];
            // Only the cost changes in this stub. The game's shrine of the woods also creates a
            // healing zone around itself.
            self.purchase.cost *= 2;
            self.Used(++self.purchaseCount);
            return null;
        }, this, activator);
    }

    public class ShrineBossBehavior : ShrineBehavior
    {
        private int purchaseCount;
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => AddShrineStack(activator);

        public void AddShrineStack(Interactor interactor) => HookTable.Call(typeof(ShrineBossBehavior), nameof(AddShrineStack), a =>
        {
            var self = (ShrineBossBehavior)a[0];
            // Only the count changes in this stub. In the game, each use of a mountain shrine adds
            // a boss to the teleporter event and extra item drops when that boss is defeated.
            self.Used(++self.purchaseCount);
            return null;
        }, this, interactor);
    }

    /// <summary>
    /// This class is not an IPurchasable in this stub, so paying at the pool only takes the lunar
    /// item and gives nothing back. The game's cleansing pool returns a pearl.
    /// </summary>
    public class ShrineCleanseBehavior : MonoBehaviour { }

    public class ShrineCompulsionBehaviour : ShrineBehavior
    {
        public int purchaseCount;
        public ShrineCompulsionBehaviour() { maxPurchaseCount = 3; }
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => AddShrineStack(activator);

        public void AddShrineStack(Interactor interactor) => HookTable.Call(typeof(ShrineCompulsionBehaviour), nameof(AddShrineStack), a =>
        {
            var self = (ShrineCompulsionBehaviour)a[0];
            self.Used(++self.purchaseCount);
            return null;
        }, this, interactor);
    }

    public class ShrineCatastropheBehavior : ShrineBehavior
    {
        private int purchaseCount;
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => ActivateMajorCatastrophe(activator);

        public void ActivateMajorCatastrophe(Interactor interactor) => HookTable.Call(typeof(ShrineCatastropheBehavior), nameof(ActivateMajorCatastrophe), a =>
        {
            var self = (ShrineCatastropheBehavior)a[0];
            self.Used(++self.purchaseCount);
            return null;
        }, this, interactor);
    }

    public class ShrineDeathBehavior : ShrineBehavior
    {
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => ActivateShrine(activator);

        public void ActivateShrine(Interactor interactor) => HookTable.Call(typeof(ShrineDeathBehavior), nameof(ActivateShrine), a =>
        {
            ((ShrineDeathBehavior)a[0]).Used(1);
            return null;
        }, this, interactor);
    }

    public class ShrineDreadBehavior : ShrineBehavior
    {
        private bool _purchased;
        public override void OnPurchased(Interactor activator, PurchaseInteraction purchase) => AddShrineStack(activator);

        public void AddShrineStack(Interactor interactor) => HookTable.Call(typeof(ShrineDreadBehavior), nameof(AddShrineStack), a =>
        {
            var self = (ShrineDreadBehavior)a[0];
            if (self._purchased) return null;
            self._purchased = true;
            self.Used(1);
            return null;
        }, this, interactor);
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public enum ActivationState { Idle, IdleToCharging, Charging, Charged, Finished }
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public ActivationState activationState { get; private set; }
        public float chargeFraction { get; private set; }
        public bool isCharged => activationState >= ActivationState.Charged;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        public void BeginCharging()
        {
            if (activationState != ActivationState.Idle) return;
            // This stub goes straight from Idle to Charging. The game enters IdleToCharging first
            // when the teleporter is activated.
            activationState = ActivationState.Charging;
            onTeleporterBeginChargingGlobal?.Invoke(this);
        }

        /// <summary>Charges up to fraction (0 to 1); full charge finishes the event.</summary>
        public void SetCharge(float fraction)
        {
            BeginCharging();
            if (activationState != ActivationState.Charging) return;
            chargeFraction = Mathf.Clamp(fraction, 0f, 1f);
            if (chargeFraction < 1f) return;
            activationState = ActivationState.Charged;
            onTeleporterChargedGlobal?.Invoke(this);
        }
    }

    public class BossGroup : MonoBehaviour
    {
        public struct BossMemory
        {
            public CharacterMaster cachedMaster;
            public CharacterBody cachedBody;
        }

        private BossMemory[] bossMemories = new BossMemory[4];
        private int bossMemoryCount;
        public bool shouldDisplayHealthBarOnHud = true;

        private IEnumerable<CharacterBody> Bodies => bossMemories.Take(bossMemoryCount).Select(m => m.cachedBody).Where(b => b != null);
        public float totalMaxObservedMaxHealth => Bodies.Sum(b => b.maxHealth);
        public float totalObservedHealth => Bodies.Sum(b => b.healthComponent.health);
        public string bestObservedName => Bodies.FirstOrDefault()?.GetDisplayName() ?? "";
        public string bestObservedSubtitle => "<sprite name=\"CloudLeft\" tint=1> " + Language.GetString(Bodies.FirstOrDefault()?.subtitleNameToken ?? "") + " <sprite name=\"CloudRight\" tint=1>";

        private void Awake() => InstanceTracker.Add(this);
        private void OnDestroy() => InstanceTracker.Remove(this);

        public void AddBoss(CharacterMaster master, CharacterBody body)
        {
            if (bossMemoryCount == bossMemories.Length) Array.Resize(ref bossMemories, bossMemoryCount * 2);
            bossMemories[bossMemoryCount++] = new BossMemory { cachedMaster = master, cachedBody = body };
        }

        /// <summary>Every boss in the group dies, and the group is defeated.</summary>
        public void Defeat()
        {
            foreach (var body in Bodies) body.healthComponent.health = 0f;
            OnDefeatedServer();
        }

        /// <summary>A defeated group leaves the HUD.</summary>
        public void OnDefeatedServer() => HookTable.Call(typeof(BossGroup), nameof(OnDefeatedServer), a =>
        {
            ((BossGroup)a[0]).shouldDisplayHealthBarOnHud = false;
            return null;
        }, this);
    }

    /// <summary>Places interactables and monsters in the current stage, named after the game's prefabs.</summary>
    public static class InteractableSpawner
    {
        private static PurchaseInteraction Purchasable(GameObject go, int cost, CostTypeIndex costType, string token)
        {
            var purchase = go.AddComponent<PurchaseInteraction>();
            purchase.cost = cost;
            purchase.costType = costType;
            purchase.displayNameToken = token;
            return purchase;
        }

        private static GameObject Object(string prefab) => Run.instance.SpawnStageObject(prefab + "(Clone)");

        private static GameObject Active(GameObject go)
        {
            go.SetActive(true);
            return go;
        }

        /// <summary>A chest of one of the game's kinds (Chest1, Chest2, GoldChest, LunarChest, EquipmentBarrel, VoidChest, ...).</summary>
        public static GameObject Chest(string prefab, PickupIndex item)
        {
            var go = Object(prefab);
            var (cost, costType, table) =
                prefab.StartsWith("Chest2") || prefab.StartsWith("CategoryChest") ? (50, CostTypeIndex.Money, new PickupDropTable { name = "dtChest2", tier = ItemTier.Tier2 }) :
                prefab.StartsWith("GoldChest") ? (400, CostTypeIndex.Money, new PickupDropTable { name = "dtGoldChest", tier = ItemTier.Tier3 }) :
                prefab.StartsWith("LunarChest") ? (1, CostTypeIndex.LunarCoin, new PickupDropTable { name = "dtLunarChest", tier = ItemTier.Lunar }) :
                prefab.StartsWith("EquipmentBarrel") ? (25, CostTypeIndex.Money, new PickupDropTable { name = "dtEquipment", equipment = true }) :
                prefab.StartsWith("VoidChest") ? (20, CostTypeIndex.PercentHealth, new PickupDropTable { name = "dtVoidChest", tier = ItemTier.VoidTier1 }) :
                (25, CostTypeIndex.Money, new PickupDropTable { name = "dtChest1", tier = ItemTier.Tier1 });
            Purchasable(go, cost, costType, prefab.ToUpperInvariant() + "_NAME");
            var chest = go.AddComponent<ChestBehavior>();
            chest.dropTable = table;
            chest.currentPickup = new UniquePickup(item.isValid ? item : table.Roll(Run.instance.rng));
            return Active(go);
        }

        private static ShopTerminalBehavior Terminal(string prefab, PickupIndex item, bool hidden, int cost, CostTypeIndex costType)
        {
            var go = Object(prefab);
            Purchasable(go, cost, costType, "SHOP_TERMINAL_NAME");
            var terminal = go.AddComponent<ShopTerminalBehavior>();
            terminal.SetPickup(item, hidden);
            Active(go);
            return terminal;
        }

        public static GameObject Shop(PickupIndex item) => Terminal("ShopTerminal", item, false, 25, CostTypeIndex.Money).gameObject;

        /// <summary>Three terminals sold together; an item named with a leading ? is hidden.</summary>
        public static GameObject MultiShop(IEnumerable<(PickupIndex item, bool hidden)> items)
        {
            var controller = Object("TripleShop").AddComponent<MultiShopController>();
            foreach (var (item, hidden) in items) controller.AddTerminal(Terminal("MultiShopTerminal", item, hidden, 25, CostTypeIndex.Money));
            return Active(controller.gameObject);
        }

        public static GameObject Printer(PickupIndex item)
        {
            var tier = PickupCatalog.GetPickupDef(item).itemTier;
            var costType = tier == ItemTier.Tier2 ? CostTypeIndex.GreenItem : tier == ItemTier.Tier3 ? CostTypeIndex.RedItem : tier == ItemTier.Boss ? CostTypeIndex.BossItem : CostTypeIndex.WhiteItem;
            return Terminal("Duplicator", item, false, 1, costType).gameObject;
        }

        public static GameObject LunarPod(PickupIndex item) => Terminal("LunarShopTerminal", item, false, 2, CostTypeIndex.LunarCoin).gameObject;

        public static GameObject Drone(GameObject masterPrefab)
        {
            var go = Object(masterPrefab.name.Replace("Master", "Broken"));
            Purchasable(go, 40, CostTypeIndex.Money, masterPrefab.name.ToUpperInvariant() + "_INTERACTABLE_NAME");
            go.AddComponent<SummonMasterBehavior>().masterPrefab = masterPrefab;
            return Active(go);
        }

        public static GameObject Scrapper()
        {
            var go = Object("Scrapper");
            go.AddComponent<ScrapperController>();
            go.AddComponent<PickupPickerController>();
            return Active(go);
        }

        /// <summary>A shrine of one kind: chance, combat, blood, order, woods, mountain, cleanse, compulsion, descent, malice, endowment.</summary>
        public static GameObject Shrine(string kind)
        {
            GameObject go;
            switch (kind)
            {
                case "chance": go = Object("ShrineChance"); Purchasable(go, 17, CostTypeIndex.Money, "SHRINE_CHANCE_NAME"); go.AddComponent<ShrineChanceBehavior>(); break;
                case "combat": go = Object("ShrineCombat"); Purchasable(go, 0, CostTypeIndex.None, "SHRINE_COMBAT_NAME"); go.AddComponent<ShrineCombatBehavior>(); break;
                case "blood": go = Object("ShrineBlood"); Purchasable(go, 50, CostTypeIndex.PercentHealth, "SHRINE_BLOOD_NAME"); go.AddComponent<ShrineBloodBehavior>(); break;
                case "order": go = Object("ShrineRestack"); Purchasable(go, 1, CostTypeIndex.LunarCoin, "SHRINE_RESTACK_NAME"); go.AddComponent<ShrineRestackBehavior>(); break;
                case "woods": go = Object("ShrineHealing"); Purchasable(go, 25, CostTypeIndex.Money, "SHRINE_HEALING_NAME"); go.AddComponent<ShrineHealingBehavior>(); break;
                case "mountain": go = Object("ShrineBoss"); Purchasable(go, 0, CostTypeIndex.None, "SHRINE_BOSS_NAME"); go.AddComponent<ShrineBossBehavior>(); break;
                case "cleanse": go = Object("ShrineCleanse"); Purchasable(go, 1, CostTypeIndex.LunarItemOrEquipment, "SHRINE_CLEANSE_NAME"); go.AddComponent<ShrineCleanseBehavior>(); break;
                case "compulsion": go = Object("ShrineCompulsion"); Purchasable(go, 0, CostTypeIndex.None, "SHRINE_COMPULSION_NAME"); go.AddComponent<ShrineCompulsionBehaviour>(); break;
                case "descent": go = Object("ShrineCatastrophe"); Purchasable(go, 0, CostTypeIndex.None, "SHRINE_CATASTROPHE_NAME"); go.AddComponent<ShrineCatastropheBehavior>(); break;
                case "malice": go = Object("ShrineDeath"); Purchasable(go, 0, CostTypeIndex.None, "SHRINE_DEATH_NAME"); go.AddComponent<ShrineDeathBehavior>(); break;
                case "endowment": go = Object("ShrineDread"); Purchasable(go, 0, CostTypeIndex.None, "SHRINE_DREAD_NAME"); go.AddComponent<ShrineDreadBehavior>(); break;
                default: throw new ArgumentException("Unknown shrine kind: " + kind);
            }
            return Active(go);
        }

        public static GameObject NewtAltar()
        {
            var go = Object("NewtStatue");
            Purchasable(go, 1, CostTypeIndex.LunarCoin, "NEWT_STATUE_NAME");
            go.AddComponent<PortalStatueBehavior>().portalType = PortalStatueBehavior.PortalType.Shop;
            return Active(go);
        }

        public static GameObject VoidCradle() => Chest("VoidChest", PickupIndex.none);

        /// <summary>A command essence offering every item of one tier.</summary>
        public static GameObject Command(ItemTier tier)
        {
            var go = Object("CommandCube");
            var picker = go.AddComponent<PickupPickerController>();
            picker.options = PickupCatalog.Defs.Where(d => d.itemIndex != ItemIndex.None && d.itemTier == tier)
                .Select(d => new PickupPickerController.Option { pickup = new UniquePickup(d.pickupIndex) }).ToArray();
            return Active(go);
        }

        public static GameObject Pickup(PickupIndex item) => GenericPickupController.Spawn(item).gameObject;

        /// <summary>A boss group holding one monster of this body, elite or not.</summary>
        public static GameObject Boss(GameObject bodyPrefab, bool elite)
        {
            var group = Active(Object("BossGroup")).AddComponent<BossGroup>();
            var masterPrefab = new GameObject(bodyPrefab.name.Replace("Body", "Master"));
            masterPrefab.SetActive(false);
            masterPrefab.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            var master = CharacterMaster.Spawn(masterPrefab);
            var body = master.Respawn();
            body.isElite = elite;
            group.AddBoss(master, body);
            return group.gameObject;
        }

        /// <summary>A monster body with no master, such as the one that kills a player.</summary>
        public static CharacterBody Monster(GameObject bodyPrefab, bool elite)
        {
            var body = CharacterBody.Spawn(bodyPrefab, null);
            body.isElite = elite;
            return body;
        }
    }
}
