/*
 * Opens production for a workstation by selecting its building through the commander, falling back
 * to the first active station, and closes any open command book first. IsOpen always reports
 * false.
 */
using System.Linq;
using TopDownActionRPG.Commander;
using UnityEngine;

namespace TopDownActionRPG.Settlement;

/// <summary>Opener for the existing building-specific production inspector.</summary>
public sealed class ProductionPanel2D : MonoBehaviour
{
    public static bool IsOpen => false;
    public static void Open(ProductionWorkstation2D target = null)
    {
        target = target != null ? target.Authority : ProductionWorkstation2D.ActiveStations.FirstOrDefault();
        if (target == null) return;
        var book = Object.FindAnyObjectByType<SettlementCommandBookUI>(); if (book != null && book.IsOpen) book.CloseForSiege();
        Object.FindAnyObjectByType<CommanderController2D>()?.Select(target.GetComponentInParent<PlacedBuilding2D>()?.gameObject ?? target.gameObject);
    }
}
