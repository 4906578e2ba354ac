using UnityEngine;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.Enemies;
using TopDownActionRPG.MapObjects;
using UnityEngine.SceneManagement;
using TopDownActionRPG.WorldEvents;
using TopDownActionRPG.UI.Reports;
using TopDownActionRPG.Window.Relations;
using TopDownActionRPG.WorldMap;

namespace TopDownActionRPG.Siege
{
}
