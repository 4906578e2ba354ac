using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.WorldMap;
using TopDownActionRPG.UI.Tooltips;

namespace TopDownActionRPG.UI
{
}
