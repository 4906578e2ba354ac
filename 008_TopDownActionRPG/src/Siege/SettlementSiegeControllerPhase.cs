/*
 * Lists the four phases of the settlement siege controller: idle, preparation, battle and result.
 */
using TopDownActionRPG.Audio;
using TopDownActionRPG.Combat.Commands;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.Turns;
using TopDownActionRPG.Enemies;
using TopDownActionRPG.Camera;
using TopDownActionRPG.System;
using TopDownActionRPG.UI;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Siege
{
    public enum SettlementSiegeControllerPhase
    {
        /// <summary>
        /// Idle is value 0, the default for an unset field.
        /// </summary>
        Idle,
        Preparation,
        Battle,
        Result
    }
}
