/*
 * Defines trade goods with a buy and sell price, a default reserve and a stock, and a catalog
 * asset loaded from the Trade/TradeCatalog resource path.
 */
using TopDownActionRPG.Commander;
using System;
using System.Linq;
using TopDownActionRPG.Items; using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>売買価格・標準取引量・取扱在庫を定める小売品目。</summary>
    [Serializable] public sealed class TradeGood { public ItemDefinition item; [Min(0)] public int defaultReserve;[Min(1)] public int buyPrice=2; [Min(1)] public int sellPrice=1; [Min(1)] public int stock=20; }
    /// <summary>交易品の目録。値段と取扱量は本資産が定める。</summary>
    [CreateAssetMenu(menuName="Top-Down RPG/Trade/Catalog")]
    public sealed class TradeCatalog : ScriptableObject
    {
        [SerializeField] private TradeGood[] goods = Array.Empty<TradeGood>();
        public TradeGood[] Goods { get { return goods; } }
        /// <summary>
        /// Returns the first good whose item id matches, skipping entries without an item; returns
        /// null when none match.
        /// </summary>
        public TradeGood Find(string id) { return goods.FirstOrDefault(x=>x.item!=null&&x.item.ItemId==id); }
        public static TradeCatalog Load() { return Presentation.ArtResources.Load<TradeCatalog>("Trade/TradeCatalog"); }
        /// <summary>
        /// Replaces the whole goods array with the given reference.
        /// </summary>
        public void Configure(TradeGood[] entries) { goods = entries; }
    }
}
