using UnityEngine;
using UnityEngine.SceneManagement;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;

namespace TopDownActionRPG.Campaign
{
}
