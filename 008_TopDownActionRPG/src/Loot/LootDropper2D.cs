/*
 * Spawns loot once when the attached Health2D raises Died. Awake fills in the health reference,
 * OnEnable and OnDisable subscribe and unsubscribe, and the death handler starts a coroutine. The
 * coroutine waits dropDelay, asks LootTableDefinition to roll its entries into a reused list, then
 * instantiates one WorldPickup2D per roll. Each pickup is scattered in a ring around the object
 * and launched from an offset origin.
 */
using System.Collections; using System.Collections.Generic; using UnityEngine; using TopDownActionRPG.Combat;
namespace TopDownActionRPG.Loot
{
[DisallowMultipleComponent,RequireComponent(typeof(Health2D))]
public sealed class LootDropper2D:MonoBehaviour
    {
    [SerializeField]Health2D health;
    [SerializeField]LootTableDefinition lootTable;[SerializeField]WorldPickup2D pickupPrefab;
    [SerializeField]Vector2 spawnOffset=new(0,.6f);[SerializeField,Min(0)]float dropDelay=.25f;
    [SerializeField,Min(0)]float minimumLandingRadius=.35f;[SerializeField,Min(0)]float maximumLandingRadius=.7f;
    bool dropped;
    readonly List<LootRoll>rolls=new();
    /// <summary>
    /// Awake runs before OnEnable, so this fallback lookup is done before the Died subscription.
    /// </summary>
    void Awake(){if(health==null)health=GetComponent<Health2D>();}
    void OnEnable(){if(health!=null)health.Died+=HandleDeath;}void OnDisable(){if(health!=null)health.Died-=HandleDeath;}
    public void Configure(Health2D sourceHealth,LootTableDefinition table,WorldPickup2D worldPickupPrefab,Vector2 sourceOffset,float delay,float landingRadiusMinimum,float landingRadiusMaximum)
        {
        health=sourceHealth;lootTable=table;pickupPrefab=worldPickupPrefab;spawnOffset=sourceOffset;
        // Maximum is clamped to at least the clamped minimum, so Configure(..., .5f, .2f) yields a
        // fixed radius of .5.
        dropDelay=Mathf.Max(0,delay);minimumLandingRadius=Mathf.Max(0,landingRadiusMinimum);maximumLandingRadius=Mathf.Max(minimumLandingRadius,landingRadiusMaximum);
        }
    /// <summary>
    /// The flag is never reset, so repeated Died events produce one drop per component instance.
    /// </summary>
    void HandleDeath(Health2D _){if(dropped)return;dropped=true;StartCoroutine(DropAfterDelay());}
    IEnumerator DropAfterDelay(){if(dropDelay>0)yield return new WaitForSeconds(dropDelay);
        // The rolls list is cleared first because it is shared across calls. A missing table or
        // prefab ends the coroutine without dropping anything.
        if(lootTable==null||pickupPrefab==null)yield break;rolls.Clear();lootTable.RollInto(rolls);
        Vector2 origin=(Vector2)transform.position+spawnOffset;
        // A near-zero random vector would normalize to nothing, so it is replaced by right. The
        // landing point is measured from transform.position, while the launch starts at origin,
        // which includes spawnOffset.
        foreach(var roll in rolls){Vector2 direction=Random.insideUnitCircle;if(direction.sqrMagnitude<=.0001f)direction=Vector2.right;
            float distance=Random.Range(minimumLandingRadius,maximumLandingRadius);Vector2 landing=(Vector2)transform.position+direction.normalized*distance;
            var pickup=Instantiate(pickupPrefab,landing,Quaternion.identity);pickup.Configure(roll.Item,roll.Quantity);pickup.LaunchFrom(origin);}
        }
    }
public readonly struct LootRoll
    {public LootRoll(Items.ItemDefinition item,int quantity){Item=item;Quantity=quantity;}public Items.ItemDefinition Item{get;}public int Quantity{get;}}
[CreateAssetMenu(fileName="LootTable",menuName="Top-Down RPG/Loot/Loot Table")]
public sealed class LootTableDefinition:ScriptableObject
    {
    [SerializeField]LootEntry[]entries=System.Array.Empty<LootEntry>();
    public void RollInto(List<LootRoll>results)
        {if(results==null)throw new System.ArgumentNullException(nameof(results));
        // Each entry rolls independently. Random.value can return 1, so only a dropChance of 1 or
        // more is guaranteed to drop.
        foreach(var entry in entries){if(entry.item==null||entry.dropChance<=0||Random.value>entry.dropChance)continue;
            // Quantities are at least 1, and the integer Random.Range excludes its upper bound,
            // hence +1. For example, min 0 and max 3 become 1 and 3, and Range(1,4) gives 1 to 3.
            int minimum=Mathf.Max(1,entry.minimumQuantity),maximum=Mathf.Max(minimum,entry.maximumQuantity);
            results.Add(new LootRoll(entry.item,Random.Range(minimum,maximum+1)));}
        }
    /// <summary>
    /// A null array becomes empty so RollInto and FindItem can iterate without checks.
    /// </summary>
    public void Configure(LootEntry[]lootEntries){entries=lootEntries??System.Array.Empty<LootEntry>();}
    public Items.ItemDefinition FindItem(string itemId)
        {if(string.IsNullOrWhiteSpace(itemId))return null;
        // Matching is case-sensitive and the first matching entry wins.
        foreach(var entry in entries)if(entry.item!=null&&string.Equals(entry.item.ItemId,itemId,System.StringComparison.Ordinal))return entry.item;
        return null;}
    }
}
