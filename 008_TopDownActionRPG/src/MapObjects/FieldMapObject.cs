using UnityEngine;
using TopDownActionRPG.Items;
using TopDownActionRPG.Loot;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Enemies;
using TopDownActionRPG.Navigation;

namespace TopDownActionRPG.MapObjects
{
}
