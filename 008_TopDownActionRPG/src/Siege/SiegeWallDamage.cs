using UnityEngine;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using UnityEngine.SceneManagement;
using TopDownActionRPG.WorldEvents;
using TopDownActionRPG.WorldMap;

namespace TopDownActionRPG.Siege
{
}
