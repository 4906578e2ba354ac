/*
 * Serializable save data for one caravan visit and its members, plus shared constants. Normalize
 * discards a loaded visit whose number differs from the trade's, whose stage is undefined, or that
 * has non-finite values, null members or more than PartySize members. Fewer members are kept
 * because the party constructor refills them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class CaravanMemberState
    {
        public Vector2 position, target;
        /// <summary>
        /// A value of 0 or less means no decision is scheduled.
        /// </summary>
        public double nextDecision;
        public bool delivered;
    }

    [Serializable]
    public sealed class CaravanVisitState
    {
        public int visit;
        public CaravanVisitStage stage;
        public bool entranceChosen, siteChosen;
        public Vector2 entrance, site;
        public double stageStarted;
        public List<CaravanMemberState> members = new();
    }

    public static class CaravanVisitRules
    {
        public const int PartySize = 3;
        public const double WarningMinutes = 600, PackingMinutes = 25, UnloadingMinutes = 30;
        /// <summary>
        /// Minutes 480 to 1199, that is 08:00 up to but excluding 20:00.
        /// </summary>
        public static bool BusinessHours(float minuteOfDay) => minuteOfDay is >= 480f and < 1200f;
        /// <summary>
        /// Day index times 1440 minutes. With firstArrivalDay 1 and visit 0 this gives 2*1440 =
        /// 2880, and each later visit adds six days.
        /// </summary>
        public static double Departure(SettlementTradeState trade) => (trade.firstArrivalDay - 1 + trade.visit * 6 + 2) * 1440.0;
        public static bool Finite(Vector2 point) => float.IsFinite(point.x) && float.IsFinite(point.y);
        public static void Normalize(SettlementTradeState trade)
        {
            var visit = trade.localVisit;
            if (visit == null) return;
            if (visit.visit != trade.visit || !Enum.IsDefined(typeof(CaravanVisitStage), visit.stage) || !Finite(visit.entrance) || !Finite(visit.site) || !double.IsFinite(visit.stageStarted) || visit.members == null || visit.members.Count > PartySize || visit.members.Exists(m => m == null || !Finite(m.position) || !Finite(m.target) || !double.IsFinite(m.nextDecision))) trade.localVisit = null;
        }
    }
}
