using UnityEngine;
using UnityEngine.InputSystem;
using TopDownActionRPG.Enemies;
using TopDownActionRPG.Props;

namespace TopDownActionRPG.Navigation
{
}
