/*
 * Pairs up eligible village residents who stand near each other doing a similar activity, runs
 * short timed conversations between them and turns each conversation into a mood event for both
 * sides. LateUpdate drives everything. It resets the tracked pairs when the campaign state changes
 * or the mood clock jumps. Every 0.45 unscaled seconds, Scan rebuilds the set of nearby pairs from
 * a spatial grid. Pairs that have stayed close long enough and are past their cooldowns start a
 * 1.2-second conversation. When it ends, Finish rolls an outcome for each resident and Apply
 * records it with per-peer, per-day diminishing returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Settlement.Governance;
using TopDownActionRPG.Settlement.Mood;

namespace TopDownActionRPG.Settlement {
    [DefaultExecutionOrder(650)]
    public sealed class VillageSocialService2D : MonoBehaviour {
        public event Action<VillageResident2D, VillageResident2D> Started;
        public event Action<VillageResident2D, VillageResident2D, string, string> Completed;
        public int NearbyContactCount => contacts.Count;
        public int ConversationsStarted { get; private set; }
        /// <summary>
        /// Keyed by the two resident ids in ordinal order, so a pair has one entry no matter which
        /// resident found the other.
        /// </summary>
        readonly Dictionary<(string, string), Contact> contacts = new Dictionary<(string, string), Contact>();
        /// <summary>
        /// nextScan and elapsed are unscaled real seconds; lastMinute is the previous
        /// VillageMood.Now reading and is used to detect clock jumps.
        /// </summary>
        double nextScan, lastMinute, elapsed;
        TopDownActionRPG.Campaign.CampaignState campaign;
        SettlementClock2D clock;

        /// <summary>
        /// since marks when the current stretch of proximity began, seen is the last scan that
        /// found the pair, next is the earliest time to try again, and a positive finish means a
        /// conversation is in progress until that time; all are in elapsed seconds.
        /// </summary>
        sealed class Contact {
            public VillageResident2D a, b;
            public double since, seen, next, finish;
            public string eventId;
        }

        /// <summary>
        /// Points at the most recently awakened instance and is cleared only by that same instance.
        /// </summary>
        public static VillageSocialService2D Active { get; private set; }

        void Awake() {
            Active = this;
            clock = GetComponent<SettlementClock2D>();
        }

        void OnDestroy() {
            if (Active == this) {
                Active = null;
            }
        }

        /// <summary>
        /// Requires an active resident that is not sheltered and has an active VillagerBrain2D that
        /// is not inside its home; a null resident yields false.
        /// </summary>
        static bool Eligible(VillageResident2D r) {
            VillagerBrain2D brain = r != null && r.isActiveAndEnabled && !r.IsSheltered
                ? r.GetComponent<VillagerBrain2D>()
                : null;
            return brain != null && brain.isActiveAndEnabled && !brain.IsInsideHome;
        }

        /// <summary>
        /// Both residents must carry a VillagerBrain2D, which this class ensures by checking
        /// Eligible first. Working counts only when both residents do the same work type.
        /// </summary>
        public static bool SimilarActivity(VillageResident2D a,
            VillageResident2D b) {
            VillagerBrain2D aBrain = a.GetComponent<VillagerBrain2D>();
            VillagerBrain2D bBrain = b.GetComponent<VillagerBrain2D>();
            if (aBrain.IsAtGatheringPoint && bBrain.IsAtGatheringPoint) return true;
            if (aBrain.IsAtLeisureStop && bBrain.IsAtLeisureStop) return true;
            if (aBrain.IsEatingLunch && bBrain.IsEatingLunch) return true;
            if (aBrain.State == VillagerActivityState.Working &&
                bBrain.State == VillagerActivityState.Working &&
                aBrain.CurrentWorkType == bBrain.CurrentWorkType) return true;
            if (aBrain.State == VillagerActivityState.Idle &&
                bBrain.State == VillagerActivityState.Idle) return true;
            return false;
        }

        void LateUpdate() {
            // While any of these gates is closed, elapsed does not advance, so pending timers are
            // effectively paused.
            if (!TopDownActionRPG.Campaign.CampaignSession.IsInitialized ||
                clock == null || !clock.TimePasses || clock.InternalTimeScale <= 0f ||
                Time.timeScale <= 0f) return;
            double now = VillageMood.Now;
            // A different campaign state object, a jump of more than 15 mood minutes, or a clock
            // running backwards drops every pair; setting nextScan to elapsed forces a scan this
            // frame.
            if (!ReferenceEquals(campaign,
                    TopDownActionRPG.Campaign.CampaignSession.State) ||
                now - lastMinute > 15 || now < lastMinute) {
                contacts.Clear();
                campaign = TopDownActionRPG.Campaign.CampaignSession.State;
                nextScan = elapsed;
            }
            lastMinute = now;
            elapsed += Time.unscaledDeltaTime;
            if (elapsed >= nextScan) {
                Scan(elapsed);
                nextScan = elapsed + 0.45;
            }
            foreach (Contact contact in contacts.Values) {
                // A conversation in progress completes only if the pair still qualifies and is
                // within 3.5 units when time runs out. Either way it is cleared and retried no
                // earlier than 4 seconds later, and the cooldown stamped at start still applies.
                if (contact.finish > 0) {
                    if (elapsed >= contact.finish) {
                        if (Eligible(contact.a) && Eligible(contact.b) &&
                            SimilarActivity(contact.a, contact.b) &&
                            Vector2.Distance(contact.a.transform.position,
                                contact.b.transform.position) <= 3.5f)
                            Finish(contact, now);
                        contact.finish = 0;
                        contact.next = elapsed + 4;
                    }
                    continue;
                }
                // A pair must have stayed together for at least 4 seconds of its current proximity
                // stretch before a conversation can begin.
                if (elapsed < contact.next ||
                    elapsed - contact.since < 4 ||
                    !Eligible(contact.a) ||
                    !Eligible(contact.b) ||
                    !SimilarActivity(contact.a, contact.b)) continue;
                // Moving apart restarts the proximity stretch.
                if (Vector2.Distance(contact.a.transform.position,
                    contact.b.transform.position) > 3.5f) {
                    contact.since = elapsed;
                    contact.next = elapsed + 4;
                    continue;
                }
                ResidentMoodState aState = VillageMood.Get(contact.a.ResidentId);
                ResidentMoodState bState = VillageMood.Get(contact.b.ResidentId);
                // Cooldowns are in mood minutes: a resident whose mood is below 20 waits 90
                // minutes between conversations, others wait 35.
                double aCooldown = VillageMood.Value(contact.a.ResidentId) < 20 ? 90 : 35;
                double bCooldown = VillageMood.Value(contact.b.ResidentId) < 20 ? 90 : 35;
                if (now - aState.lastConversationMinute < aCooldown ||
                    now - bState.lastConversationMinute < bCooldown) continue;
                // Set before the roll so that a rejected roll is retried after 6 seconds.
                contact.next = elapsed + 6;
                // If either side is unhappy, the conversation goes ahead only when the roll is at
                // most 0.35. The seed includes floor(now / 6), so retries within the same 6-minute
                // window get the same answer.
                if ((aState.value < 20 || bState.value < 20) &&
                    Roll(contact.a.ResidentId + contact.b.ResidentId +
                        Math.Floor(now / 6)) > 0.35) continue;
                // The sequence lives in the campaign state, so each conversation gets an event id
                // that is not reused within that campaign.
                TopDownActionRPG.Campaign.CampaignSession.State.mood
                    .conversationSequence++;
                contact.eventId = "conversation:" +
                    TopDownActionRPG.Campaign.CampaignSession.State.mood
                        .conversationSequence;
                // Both cooldowns are stamped when the conversation starts, not when it ends.
                aState.lastConversationMinute = bState.lastConversationMinute = now;
                contact.finish = elapsed + 1.2;
                ConversationsStarted++;
                Started?.Invoke(contact.a, contact.b);
            }
        }

        /// <summary>
        /// now here is elapsed seconds, not mood minutes. The cell size equals the 3.5-unit talking
        /// range, so any partner in range lies in the same cell or one of the eight around it; for
        /// example, (7.2, -0.1) falls in cell (2, -1).
        /// </summary>
        void Scan(double now) {
            var cells = new Dictionary<Vector2Int, List<VillageResident2D>>();
            foreach (VillageResident2D r in SettlementSceneIndex.Residents) {
                if (!Eligible(r)) continue;
                Vector2Int cell = Vector2Int.FloorToInt(r.transform.position / 3.5f);
                if (!cells.TryGetValue(cell, out List<VillageResident2D> list))
                    cells[cell] = list = new List<VillageResident2D>();
                list.Add(r);
            }

            foreach (KeyValuePair<Vector2Int, List<VillageResident2D>> pair in cells)
                foreach (VillageResident2D a in pair.Value) {
                    // Caps each resident at 48 candidates examined and 12 in-range matches. The
                    // break only leaves the inner loop, so the for conditions end the rest.
                    int attempts = 0, count = 0;
                    for (int x = -1; x <= 1 && count < 12 && attempts < 48; x++)
                        for (int y = -1; y <= 1 && count < 12 && attempts < 48; y++) {
                            if (!cells.TryGetValue(pair.Key + new Vector2Int(x, y),
                                out List<VillageResident2D> nearby)) continue;
                            // Every pair is visited from both sides, and both visits refresh the
                            // same contact.
                            foreach (VillageResident2D b in nearby) {
                                if (a == b) continue;
                                if (++attempts > 48) break;
                                if (!SimilarActivity(a, b) ||
                                    Vector2.Distance(a.transform.position,
                                        b.transform.position) > 3.5f) continue;
                                if (++count > 12) break;
                                string firstId = a.ResidentId, secondId = b.ResidentId;
                                if (string.CompareOrdinal(firstId, secondId) > 0) {
                                    (firstId, secondId) = (secondId, firstId);
                                }
                                // A new pair first becomes eligible 4 to 10 seconds after it is
                                // found; a and b keep the order in which the pair was discovered.
                                if (!contacts.TryGetValue((firstId, secondId), out Contact contact))
                                    contacts[(firstId, secondId)] = contact = new Contact {
                                        a = a,
                                        b = b,
                                        since = now,
                                        next = now + 4 + Roll(firstId + secondId) * 6
                                    };
                                // A previously seen pair missing for more than 1 second, roughly
                                // two scans, is treated as having separated, so its stretch
                                // restarts with a 4 to 8 second delay.
                                if (now - contact.seen > 1 && contact.seen > 0) {
                                    contact.since = now;
                                    contact.next = now + 4 + Roll(firstId + secondId) * 4;
                                }
                                contact.seen = now;
                            }
                        }
                }
            // Pairs unseen for over 1.5 seconds are dropped unless a conversation is in progress.
            // The keys are copied first because the dictionary is modified during the loop.
            foreach ((string, string) key in contacts
                .Where(p => now - p.Value.seen > 1.5 &&
                    p.Value.finish <= 0)
                .Select(p => p.Key).ToArray())
                contacts.Remove(key);
        }

        /// <summary>
        /// Turns a string into a repeatable draw by dividing its hash by 2^32, which puts a 32-bit
        /// unsigned hash in [0, 1).
        /// </summary>
        static double Roll(string id) {
            return VillageMoodService2D.StableHash(id) / ((double)uint.MaxValue + 1);
        }

        /// <summary>
        /// The lordship relationship shifts both scores before clamping to 0..100. Each roll is
        /// nudged by the peer's score: a peer at 10 adds (50 - 10) / 100 * 0.15 = 0.06, and a peer
        /// at 100 subtracts 0.075. The result is clamped below 1.
        /// </summary>
        void Finish(Contact contact, double now) {
            double aScore = VillageMood.Value(contact.a.ResidentId);
            double bScore = VillageMood.Value(contact.b.ResidentId);
            int lord = LordshipService
                .Relationship(contact.a.ResidentId, contact.b.ResidentId);
            aScore = Math.Clamp(aScore + lord, 0, 100);
            bScore = Math.Clamp(bScore + lord, 0, 100);
            int aOutcome = MoodRules.ConversationOutcome(aScore,
                Math.Clamp(Roll(contact.eventId + contact.a.ResidentId) +
                    (50 - bScore) / 100 * .15, 0, .99999));
            int bOutcome = MoodRules.ConversationOutcome(bScore,
                Math.Clamp(Roll(contact.eventId + contact.b.ResidentId) +
                    (50 - aScore) / 100 * .15, 0, .99999));
            Apply(contact.a, contact.b, contact.eventId, aOutcome, now);
            Apply(contact.b, contact.a, contact.eventId, bOutcome, now);
            // Outcomes are reported by sign only.
            Completed?.Invoke(contact.a, contact.b,
                aOutcome > 0 ? "happy" : aOutcome < 0 ? "angry" : "neutral",
                bOutcome > 0 ? "happy" : bOutcome < 0 ? "angry" : "neutral");
        }

        /// <summary>
        /// Returns false without changes when this resident already has a receipt for the event id.
        /// The peer memory entry is created even if the event is not recorded.
        /// </summary>
        public static bool Apply(VillageResident2D resident,
            VillageResident2D peer, string eventId, int outcome, double now) {
            ResidentMoodState state = VillageMood.Get(resident.ResidentId);
            if (state.receipts.Any(r => r.id == eventId)) return false;
            MoodPeer peerMemory =
                state.peers.FirstOrDefault(x => x.residentId == peer.ResidentId);
            if (peerMemory == null)
                state.peers.Add(peerMemory = new MoodPeer {
                    residentId = peer.ResidentId
                });
            // Days are 1440 mood minutes and counted from 1; now = 2000 gives day 2, and the
            // per-peer count resets when the day changes.
            int day = (int)(now / 1440) + 1;
            if (peerMemory.day != day) {
                peerMemory.day = day;
                peerMemory.count = 0;
            }
            // The first conversation with a peer on a given day has full effect, the second has
            // half, and later ones a quarter. A working resident halves this again.
            double decay = peerMemory.count == 0 ? 1 :
                peerMemory.count == 1 ? .5 : .25;
            if (resident.GetComponent<VillagerBrain2D>()?.State ==
                VillagerActivityState.Working) decay *= .5;
            MoodSettings settings = VillageMood.Settings;
            // Strong emotions are the tail of each distribution, not their mean.
            bool great = Roll(eventId + resident.ResidentId + "intensity") < .15;
            double delta = (outcome > 0 ? great ?
                settings.conversationGreat : settings.conversationGood :
                outcome < 0 ? great ? settings.argument :
                    settings.conversationBad : 0) * decay;
            // Residents without a household default to living level 1.
            bool applied = VillageMood.RecordEvent(resident.ResidentId,
                MoodEventKind.Conversation, eventId, delta,
                VillageHouseholds.FindMember(resident.ResidentId)?.living.level ?? 1,
                peer.ResidentId);
            // Memory only advances when the event was recorded. Peers last met more than two days
            // before today are pruned.
            if (applied) {
                peerMemory.lastMinute = now;
                peerMemory.count++;
                state.peers.RemoveAll(x => x.day < day - 2);
            }
            return applied;
        }
    }
}
