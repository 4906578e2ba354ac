/*
 * Keeps a scene's item inventory in step with the campaign session. A static hook runs once after
 * the first scene loads and again on each later scene load. In scenes with an expedition service,
 * it attaches this binding to the inventory if none is there, seeding it from the inventory's own
 * initial items. It then replaces any roster recovery on the day cycle with settlement upkeep.
 * Binding initializes the session, merges catalog items into the known list, loads the session
 * snapshot into the inventory and then writes each inventory change back to the session.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using TopDownActionRPG.Items;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Settlement;
using UnityEngine.SceneManagement;
using TopDownActionRPG.Expedition;

namespace TopDownActionRPG.Campaign
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ItemInventory2D))]
    public sealed class CampaignInventoryBinding2D : MonoBehaviour
    {
        [SerializeField] private ItemInventory2D inventory;
        [SerializeField] private InitialItemStack[] startingStock = Array.Empty<InitialItemStack>();
        [SerializeField] private ItemDefinition[] knownItems = Array.Empty<ItemDefinition>();
        [SerializeField] private CampaignUnitCatalog unitCatalog;
        /// <summary>
        /// Serialized so a binding set up through Configure binds again on later enables;
        /// IsConfigured also needs an inventory reference.
        /// </summary>
        [SerializeField, HideInInspector] private bool configured;

        /// <summary>
        /// Stops Bind from adding the change handler twice when Configure and OnEnable both reach
        /// it.
        /// </summary>
        private bool subscribed;

        public bool IsConfigured => configured && inventory != null;
        public IReadOnlyList<ItemDefinition> KnownItems => knownItems;
        public CampaignUnitCatalog UnitCatalog => unitCatalog;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void RegisterSettlementSceneHook()
        {
            // Removing before adding keeps a single registration if this hook runs more than once.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            // The active scene is already loaded when this runs, so it is handled directly; both
            // arguments are ignored.
            HandleSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        static void HandleSceneLoaded(Scene _, LoadSceneMode __)
        {
            if (FindAnyObjectByType<ExpeditionService>() == null) return;
            var inventory=FindAnyObjectByType<ItemInventory2D>(); if(inventory==null)return;
            // An existing binding is left alone; only the upkeep setup is refreshed.
            if(inventory.GetComponent<CampaignInventoryBinding2D>()!=null){EnsureDailyUpkeep();return;}
            var stock=inventory.InitialItems.ToArray();
            // Unity's bool conversion drops missing items, and Distinct keeps each definition
            // once.
            var items=stock.Where(s=>s.item).Select(s=>s.item).Distinct().ToArray();
            inventory.gameObject.AddComponent<CampaignInventoryBinding2D>().Configure(inventory,stock,items);
            EnsureDailyUpkeep();
        }

        static void EnsureDailyUpkeep()
        {
            var dayCycle=FindAnyObjectByType<FarmDayCycle2D>();
            var inventory=FindAnyObjectByType<ItemInventory2D>();
            var population=FindAnyObjectByType<VillagePopulationManager2D>();
            var workforce=FindAnyObjectByType<VillageWorkforceManager2D>();
            // Upkeep needs a day cycle, an inventory and a population, but the workforce may be
            // null and is passed as is.
            if(dayCycle==null||inventory==null||population==null)return;
            var recovery=dayCycle.GetComponent<CampaignRosterRecovery2D>();
            // Unity's Destroy is deferred to the end of the frame, so the old component is still
            // attached while upkeep is configured.
            if(recovery!=null)Destroy(recovery);
            var upkeep=dayCycle.GetComponent<SettlementDailyUpkeep2D>();if(upkeep==null)upkeep=dayCycle.gameObject.AddComponent<SettlementDailyUpkeep2D>();
            upkeep.Configure(dayCycle,inventory,population.RecruitmentFood,workforce);
        }

        public void Configure(
            ItemInventory2D targetInventory,
            InitialItemStack[] initialStock,
            ItemDefinition[] campaignItems,
            CampaignUnitCatalog campaignUnitCatalog=null)
        {
            // Dropping the old subscription first keeps the handler off the previous inventory
            // when the target changes.
            Unsubscribe();
            inventory=targetInventory;
            startingStock=initialStock??Array.Empty<InitialItemStack>();
            knownItems=campaignItems??Array.Empty<ItemDefinition>();
            unitCatalog=campaignUnitCatalog;
            configured=true;
            // Outside play mode only the fields are stored; at runtime OnEnable binds later.
            if(Application.isPlaying) Bind();
        }

        private void OnEnable()
        {
            if(Application.isPlaying&&configured)Bind();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void Bind()
        {
            if(inventory==null)inventory=GetComponent<ItemInventory2D>();
            if(!configured||inventory==null||subscribed)return;
            if(unitCatalog!=null)CampaignSession.ConfigureUnitCatalog(unitCatalog);
            // The session is set up with the starting stock before items are registered and the
            // snapshot is built from it.
            CampaignSession.EnsureInitialized(startingStock);
            var catalog=TopDownActionRPG.Settlement.MetalworkingCatalog.Load();
            // Each loaded catalog's items are appended, with nulls and repeats removed. The list
            // therefore keeps first-seen order: configured items, then metalworking, crop, food
            // and production items.
            if(catalog!=null)
                knownItems=knownItems
                    .Concat(catalog.Items)
                    .Where(x=>x!=null)
                    .Distinct()
                    .ToArray();
            var crops=CropCatalog.Load();
            if(crops!=null)knownItems=knownItems.Concat(crops.Items).Where(item=>item!=null).Distinct().ToArray();
            var food=FoodCatalog.Load();
            if(food!=null)knownItems=knownItems.Concat(food.ItemsInConsumptionOrder).Where(item=>item!=null).Distinct().ToArray();
            var processing=ProductionCatalog.Load();
            if(processing!=null)knownItems=knownItems.Concat(processing.Items).Where(item=>item!=null).Distinct().ToArray();
            CampaignSession.RegisterItems(knownItems);
            var snapshot=CampaignSession.BuildInventorySnapshot();
            // Accounting is cleared so ReplaceContents runs without one. It is reattached
            // afterwards only when food content is ready, creating the session's food storage
            // state if it is null.
            inventory.Accounting=null;
            inventory.ReplaceContents(snapshot);
            if (FoodStorage.ContentReady)
                inventory.Accounting=new FoodStorage(inventory, CampaignSession.State.foodStorage ??= new FoodStorageState());
            // Subscribing only after the replace means any Changed events it raised are not sent
            // back to the session.
            inventory.Changed+=HandleInventoryChanged;
            subscribed=true;
        }

        private void Unsubscribe()
        {
            if(subscribed&&inventory!=null)inventory.Changed-=HandleInventoryChanged;
            subscribed=false;
        }

        private void HandleInventoryChanged(ItemDefinition item,int quantity)
        {
            // The item and quantity from the event go straight to the session through
            // SetItemCount.
            CampaignSession.SetItemCount(item,quantity);
        }
    }
}
