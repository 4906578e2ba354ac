/*
 * Keeps every enabled training ground in a static set, added in OnEnable and removed in OnDisable.
 * Ready filters that set to operational, active and undestroyed grounds in ordinal id order.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class TrainingGround2D : MonoBehaviour
    {
        private PlacedBuilding2D building;
        private static readonly HashSet<TrainingGround2D> grounds=new HashSet<TrainingGround2D>();
        public const int SlotCount=4;
        public string Id=>(building??=GetComponent<PlacedBuilding2D>())?.InstanceId;
        public bool IsReady=>(building??=GetComponent<PlacedBuilding2D>())?.IsOperational==true&&isActiveAndEnabled
            &&GetComponent<TopDownActionRPG.Buildings.Defense.DefenseStructure2D>()?.IsDestroyed!=true;
        public static IEnumerable<TrainingGround2D> Ready=>grounds.Where(g=>g!=null&&g.IsReady).OrderBy(g=>g.Id,System.StringComparer.Ordinal);
        /// <summary>
        /// Even slots sit on the left (-1.25) and odd slots on the right. Slots 0 and 1 are upper
        /// (0.7) and 2 and 3 are lower. The offsets are local, so the object's rotation and scale
        /// apply.
        /// </summary>
        public Vector2 Position(int slot)=>(Vector2)transform.TransformPoint(new Vector3(slot%2==0?-1.25f:1.25f,slot<2?.7f:-.7f));
        private void OnEnable(){grounds.Add(this);}
        private void OnDisable(){grounds.Remove(this);}
    }
}
