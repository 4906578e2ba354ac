/*
 * Keeps a list of live SimpleMeleeBrain2D units and a uniform grid of them for radius queries.
 * DefaultExecutionOrder(-90) runs its Unity callbacks before scripts at the default order.
 * Registering subscribes to the unit's Health2D.Died event, so a dying unit is removed without
 * further calls, and UnitRegistered and UnitRemoved report each change. The grid is rebuilt only
 * by RefreshSpatialIndex. A query therefore finds units by the cell they occupied at the last
 * rebuild, but tests their current positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DefaultExecutionOrder(-90)]
    [DisallowMultipleComponent]
    public sealed class CombatUnitRegistry2D : MonoBehaviour
    {
        [SerializeField, Min(0.5f)] private float spatialCellSize = 2.5f;

        private readonly List<SimpleMeleeBrain2D> units = new List<SimpleMeleeBrain2D>();
        private readonly Dictionary<Vector2Int, List<SimpleMeleeBrain2D>> cells = new Dictionary<Vector2Int, List<SimpleMeleeBrain2D>>();
        /// <summary>
        /// Maps each subscribed Health2D back to its unit, so the Died handler can find which unit
        /// to unregister.
        /// </summary>
        private readonly Dictionary<Health2D, SimpleMeleeBrain2D> healthOwners = new Dictionary<Health2D, SimpleMeleeBrain2D>();

        public event Action<SimpleMeleeBrain2D> UnitRegistered;
        public event Action<SimpleMeleeBrain2D> UnitRemoved;

        public IReadOnlyList<SimpleMeleeBrain2D> Units => units;
        public int Count => units.Count;

        public void Configure(float cellSize)
        {
            spatialCellSize = Mathf.Max(0.5f, cellSize);
            RefreshSpatialIndex();
        }

        /// <summary>
        /// Dead, disabled and duplicate units are rejected. Defense cannot be null at this point
        /// because IsAlive checked it. Removing the handler before adding it keeps it from being
        /// subscribed twice. The grid is not updated here.
        /// </summary>
        public bool Register(SimpleMeleeBrain2D brain)
        {
            if (!IsAlive(brain) || units.Contains(brain))
            {
                return false;
            }

            units.Add(brain);

            var health = brain.Defense.Health;
            if (health != null)
            {
                healthOwners[health] = brain;
                health.Died -= HandleUnitDied;
                health.Died += HandleUnitDied;
            }

            UnitRegistered?.Invoke(brain);
            return true;
        }

        /// <summary>
        /// The grid buckets are left unchanged; they change only when RefreshSpatialIndex runs.
        /// </summary>
        public bool Unregister(SimpleMeleeBrain2D brain)
        {
            if (brain == null || !units.Remove(brain))
            {
                return false;
            }

            var health = brain.Defense != null ? brain.Defense.Health : null;
            if (health != null)
            {
                health.Died -= HandleUnitDied;
                healthOwners.Remove(health);
            }

            UnitRemoved?.Invoke(brain);
            return true;
        }

        /// <summary>
        /// Drops invalid units first, then buckets each unit by the cell its current position falls
        /// in.
        /// </summary>
        public void RefreshSpatialIndex()
        {
            PruneInvalidUnits();
            cells.Clear();

            foreach (var unit in units)
            {
                var cell = WorldToCell(unit.transform.position);
                if (!cells.TryGetValue(cell, out var bucket))
                {
                    bucket = new List<SimpleMeleeBrain2D>();
                    cells.Add(cell, bucket);
                }

                bucket.Add(unit);
            }
        }

        /// <summary>
        /// Scans every cell touched by the square around the circle, then keeps only units within
        /// the exact radius. With cell 2.5, center (3,3) and radius 2, the corners (1,1) and (5,5)
        /// give cells (0,0) to (2,2), so 9 cells. A negative radius becomes 0, and the list is
        /// cleared before it is filled.
        /// </summary>
        public void QueryNearby(Vector2 center, float radius, List<SimpleMeleeBrain2D> results)
        {
            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }

            results.Clear();
            var safeRadius = Mathf.Max(0f, radius);
            var radiusSquared = safeRadius * safeRadius;
            var minCell = WorldToCell(center - Vector2.one * safeRadius);
            var maxCell = WorldToCell(center + Vector2.one * safeRadius);

            for (var y = minCell.y; y <= maxCell.y; y++)
            {
                for (var x = minCell.x; x <= maxCell.x; x++)
                {
                    if (!cells.TryGetValue(new Vector2Int(x, y), out var bucket))
                    {
                        continue;
                    }

                    foreach (var unit in bucket)
                    {
                        if (!IsAlive(unit))
                        {
                            continue;
                        }

                        if (((Vector2)unit.transform.position - center).sqrMagnitude <= radiusSquared)
                        {
                            results.Add(unit);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the handler from every tracked health component and raises no UnitRemoved
        /// events.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var pair in healthOwners)
            {
                if (pair.Key != null)
                {
                    pair.Key.Died -= HandleUnitDied;
                }
            }

            healthOwners.Clear();
            units.Clear();
            cells.Clear();
        }

        private void HandleUnitDied(Health2D health)
        {
            if (health != null && healthOwners.TryGetValue(health, out var brain))
            {
                Unregister(brain);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next element. Units that have been
        /// destroyed are removed but fail the null check, so they get no unsubscribe and no event.
        /// </summary>
        private void PruneInvalidUnits()
        {
            for (var index = units.Count - 1; index >= 0; index--)
            {
                var unit = units[index];
                if (!IsAlive(unit))
                {
                    units.RemoveAt(index);
                    if (unit != null)
                    {
                        var health = unit.Defense != null ? unit.Defense.Health : null;
                        if (health != null)
                        {
                            health.Died -= HandleUnitDied;
                            healthOwners.Remove(health);
                        }

                        UnitRemoved?.Invoke(unit);
                    }
                }
            }
        }

        /// <summary>
        /// FloorToInt puts negative positions in the correct cell: -0.1 / 2.5 floors to -1, not 0.
        /// </summary>
        private Vector2Int WorldToCell(Vector2 position)
        {
            var size = Mathf.Max(0.5f, spatialCellSize);
            return new Vector2Int(
                Mathf.FloorToInt(position.x / size),
                Mathf.FloorToInt(position.y / size));
        }

        private static bool IsAlive(SimpleMeleeBrain2D brain)
        {
            return brain != null && brain.isActiveAndEnabled && brain.Defense != null && !brain.Defense.IsDead;
        }
    }
}
