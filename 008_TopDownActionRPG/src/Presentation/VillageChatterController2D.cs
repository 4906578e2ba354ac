/*
 * Shows ambient village life: short-lived mood icons above residents, sprites of items flying
 * between points, and per-villager action timers. The controller's LateUpdate rescans residents
 * every two seconds and, at random intervals, gives one eligible on-screen resident a mood icon
 * drawn from a fixed pool of bubbles. It also listens to the active social service, showing "chat"
 * icons when two residents start talking and swapping in each one's reaction when they finish. Its
 * timing runs on its own unscaled clock, which only advances while chatter is not suppressed. The
 * remaining types are standalone: item transfer visuals destroy themselves when done, and action
 * presentations time one activity per villager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Prototypes.RigMotionLab;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Story;
using UnityEngine;

namespace TopDownActionRPG.Presentation {
    /// <summary>
    /// Maps each chatter group to its number of variants; Pick builds keys of the form
    /// "chatter.&lt;group&gt;.&lt;index&gt;" with the index below that count.
    /// </summary>
    public static class VillageChatterCatalog {
        public static readonly IReadOnlyDictionary<string, int> Groups = new Dictionary<string, int> {
            ["chop"] = 3, ["mine"] = 3, ["farm"] = 3, ["build"] = 3, ["haul"] = 3, ["forge"] = 2,
            ["cook"] = 2, ["research"] = 2, ["idle"] = 3, ["evening"] = 3, ["meal"] = 4, ["winter"] = 2,
            ["cold"] = 2, ["hungry"] = 2, ["homeless"] = 2, ["safe"] = 2, ["improved"] = 2,
            ["brandt"] = 3, ["pair"] = 2
        };

        /// <summary>
        /// Avoids repeating only the immediately previous key. For example, "forge" has 2 variants;
        /// if random gives 1 and previous is "chatter.forge.1", the result becomes (1 + 1) % 2 = 0,
        /// so "chatter.forge.0".
        /// </summary>
        public static string Pick(string group, string previous, System.Random random) {
            // Unknown groups fall back to "idle".
            if (!Groups.TryGetValue(group, out _)) group = "idle";
            int count = Groups[group];
            int selected = random.Next(count);
            string key = "chatter." + group + "." + selected;
            return key == previous ? "chatter." + group + "." + ((selected + 1) % count) : key;
        }
    }

    /// <summary>
    /// Execution order 1200 makes this LateUpdate run after scripts with lower order, so residents
    /// have already moved when icons are placed.
    /// </summary>
    [DefaultExecutionOrder(1200), DisallowMultipleComponent]
    public sealed class VillageChatterController2D : MonoBehaviour {
        /// <summary>
        /// Resolve pads a pool of one to seven bubbles to eight by cloning the first one. That
        /// matches the cap of eight active speeches in Show.
        /// </summary>
        [SerializeField] private VillageChatterBubble2D[] bubbles;
        [SerializeField] private Canvas canvas;
        private readonly System.Random random = new();
        /// <summary>
        /// Keyed by ResidentId. The value is the elapsed time before which the resident may not
        /// speak again. It is wiped when the campaign changes.
        /// </summary>
        private readonly Dictionary<string, float> cooldown = new();
        private readonly List<Speech> active = new();
        private CommanderController2D commander;
        private SettlementClock2D clock;
        private StoryDialogueController2D dialogue;
        private Camera worldCamera;
        private VillageResident2D[] residents = Array.Empty<VillageResident2D>();
        private VillageSocialService2D social;
        /// <summary>
        /// elapsed only grows while chatter is not suppressed. Because nextSpeech starts at 8, the
        /// first idle icon waits eight seconds of unsuppressed time.
        /// </summary>
        private float elapsed, nextScan, nextSpeech = 8f;
        private string campaignId;
        /// <summary>
        /// reactionAt stays at infinity until OnSocialCompleted sets both a reaction and the time
        /// to show it.
        /// </summary>
        private sealed class Speech { public VillageResident2D resident; public VillageChatterBubble2D bubble; public float expires; public string reaction; public float reactionAt = float.PositiveInfinity; }
        public int ActiveCount => active.Count;
        /// <summary>
        /// These counters come from whichever social service is active, and are 0 when none is.
        /// </summary>
        public int NearbyContactCount => VillageSocialService2D.Active?.NearbyContactCount ?? 0;
        public int ConversationsStarted => VillageSocialService2D.Active?.ConversationsStarted ?? 0;
        public bool IsSpeaking(VillageResident2D resident) => active.Any(x => x.resident == resident);
        public void Configure(Canvas overlay, VillageChatterBubble2D[] views) { canvas = overlay; bubbles = views; }
        /// <summary>
        /// Hides every pooled bubble but keeps cooldowns, so residents cannot immediately speak
        /// again.
        /// </summary>
        public void Clear() {
            active.Clear();
            if (bubbles != null) foreach (var value in bubbles) if (value != null) value.Hide();
        }
        private void OnDisable() => Clear();
        private void Resolve() {
            // Lookups are lazy and repeated on every call, so references destroyed with a scene
            // are found again later.
            if (commander == null) commander = FindAnyObjectByType<CommanderController2D>(); if (clock == null) clock = FindAnyObjectByType<SettlementClock2D>(); if (dialogue == null) dialogue = FindAnyObjectByType<StoryDialogueController2D>(); if (worldCamera == null) worldCamera = Camera.main;
            // When the active social service instance changes, handlers move from the old one to
            // the new one, so events are never received from a stale or duplicated subscription.
            if (social != VillageSocialService2D.Active) { if (social != null) { social.Started -= OnSocialStarted; social.Completed -= OnSocialCompleted; } social = VillageSocialService2D.Active; if (social != null) { social.Started += OnSocialStarted; social.Completed += OnSocialCompleted; } }
            if (bubbles != null && bubbles.Length > 0 && bubbles.Length < 8) {
                var list = new List<VillageChatterBubble2D>(bubbles);
                while (list.Count < 8) { var extra = Instantiate(bubbles[0], bubbles[0].transform.parent); extra.name = "Mood icon " + list.Count; extra.Hide(); list.Add(extra); }
                bubbles = list.ToArray();
            }
        }
        /// <summary>
        /// Chatter needs every one of these conditions; if any single one fails, it is suppressed.
        /// The camera check lets Eligible and Place use worldCamera without further null tests.
        /// </summary>
        public bool IsSuppressed => !(GameSettingsState.VillagerChatterEnabled && CampaignSession.IsInitialized && commander != null && commander.Ready && !commander.IsModalOpen && !commander.IsTactical && (dialogue == null || !dialogue.IsModalActive) && clock != null && clock.TimePasses && clock.InternalTimeScale > 0f && Time.timeScale > 0f && worldCamera != null);
        private void LateUpdate() {
            Resolve();
            // nextSpeech is pushed 3 seconds past a frozen elapsed, so chatter resumes only after
            // three seconds of unsuppressed time.
            if (IsSuppressed) { Clear(); nextSpeech = elapsed + 3f; return; }
            // Switching campaigns drops all icons and cooldowns and forces an immediate resident
            // rescan.
            if (campaignId != CampaignSession.State.campaignId) { Clear(); cooldown.Clear(); campaignId = CampaignSession.State.campaignId; nextScan = 0f; }
            elapsed += Time.unscaledDeltaTime;
            // Residents are snapshotted into an array, so the loops below are not affected by
            // changes to the scene index.
            if (elapsed >= nextScan) { residents = SettlementSceneIndex.Residents.ToArray(); nextScan = elapsed + 2f; }
            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = active.Count - 1; i >= 0; i--) {
                var speech = active[i];
                // A pending reaction replaces the icon only once, because it is then cleared.
                if (speech.reaction != null && elapsed >= speech.reactionAt) { speech.bubble.Show("mood." + speech.reaction); speech.reaction = null; }
                // Place is re-run every frame so the icon follows the resident. A failed placement
                // ends the speech just like expiry or loss of eligibility.
                if (elapsed >= speech.expires || !Eligible(speech.resident) || !speech.bubble.Place(worldCamera, Anchor(speech.resident), out _)) { speech.bubble.Hide(); active.RemoveAt(i); }
            }
            if (elapsed < nextSpeech || residents.Length == 0) return;
            // Next attempt comes 2.5 to 4.5 seconds later, whether or not anyone speaks.
            nextSpeech = elapsed + 2.5f + (float)random.NextDouble() * 2f;
            int start = random.Next(residents.Length);
            // Starts at a random index and wraps, so with 5 residents and start 3 it tries 3, 4,
            // 0, 1, 2. It stops at the first success, so at most one idle icon is added per
            // attempt.
            for (int n = 0; n < residents.Length; n++) if (TrySpeak(residents[(start + n) % residents.Length])) break;
        }
        /// <summary>
        /// A resident must be active, outdoors, have an id and an enabled brain, and be visibly
        /// rendered. Its position must also fall in front of the camera and inside these viewport
        /// margins.
        /// </summary>
        private bool Eligible(VillageResident2D r) {
            if (r == null || !r.isActiveAndEnabled || r.IsSheltered || string.IsNullOrEmpty(r.ResidentId)) return false;
            var brain = r.GetComponent<VillagerBrain2D>(); if (brain == null || !brain.isActiveAndEnabled || brain.IsInsideHome) return false;
            // At least one enabled child sprite must be drawn with alpha above 0.1; hidden or
            // faded residents get no icon.
            if (!r.GetComponentsInChildren<SpriteRenderer>().Any(s => s.enabled && !s.forceRenderingOff && s.color.a > .1f)) return false;
            var v = worldCamera.WorldToViewportPoint(r.transform.position); return v.z > 0 && v.x > .02f && v.x < .98f && v.y > .04f && v.y < .92f;
        }
        /// <summary>
        /// Checks run in priority order, so a resident eating lunch at a gathering point counts as
        /// "meal". Other states return null and TrySpeak gives up. This reads VillagerBrain2D
        /// directly; TrySpeak calls it only after Eligible has confirmed a brain exists.
        /// </summary>
        public string ContextFor(VillageResident2D resident) {
            var brain = resident.GetComponent<VillagerBrain2D>();
            if (brain.IsEatingLunch) return "meal"; if (brain.IsAtGatheringPoint) return "social"; if (brain.IsAtLeisureStop) return "social"; if (brain.State == VillagerActivityState.Working) return "work"; return brain.State == VillagerActivityState.Idle || brain.State == VillagerActivityState.Wandering ? "idle" : null;
        }
        /// <summary>
        /// Each participant is handled on its own, so one off-screen resident does not stop the
        /// other's "chat" icon.
        /// </summary>
        private void OnSocialStarted(VillageResident2D a, VillageResident2D b) {
            Resolve();
            if (IsSuppressed) return;
            if (Eligible(a)) { Show(a, "chat"); a.GetComponent<VillagerSpriteAnimator2D>()?.FaceSocialTowards(b.transform.position - a.transform.position); }
            if (Eligible(b)) { Show(b, "chat"); b.GetComponent<VillagerSpriteAnimator2D>()?.FaceSocialTowards(a.transform.position - b.transform.position); }
        }
        /// <summary>
        /// Only participants with a live speech get a reaction. Setting reactionAt to the current
        /// elapsed makes the next LateUpdate swap the icon.
        /// </summary>
        private void OnSocialCompleted(VillageResident2D a, VillageResident2D b, string first, string second) {
            if (IsSuppressed) return;
            foreach (var speech in active) if (speech.resident == a || speech.resident == b) { speech.reaction = (speech.resident == a) ? first : second; speech.reactionAt = elapsed; }
        }
        private void OnDestroy() { if (social != null) { social.Started -= OnSocialStarted; social.Completed -= OnSocialCompleted; } }
        /// <summary>
        /// A resident may speak when it has no live speech and either no cooldown entry or one that
        /// has passed.
        /// </summary>
        private bool Available(VillageResident2D r) => !IsSpeaking(r) && (!cooldown.TryGetValue(r.ResidentId, out var until) || elapsed >= until);
        /// <summary>
        /// The mood normally comes from VillageMood.Icon. A working resident with 200 continuous
        /// work minutes and a mood value of 50 shows "tired" instead; at 170 minutes the usual icon
        /// is kept.
        /// </summary>
        internal bool TrySpeak(VillageResident2D r) {
            Resolve(); if (IsSuppressed || !Eligible(r) || !Available(r)) return false;
            string group = ContextFor(r); if (group == null) return false;
            string mood = VillageMood.Icon(r.ResidentId);
            if (group == "work" && VillageMood.Get(r.ResidentId).continuousWorkMinutes >= 180d && VillageMood.Value(r.ResidentId) < 60d) mood = "tired";
            return Show(r, mood);
        }
        /// <summary>
        /// Takes the first pooled bubble not used by a live speech, showing it before Place, which
        /// yields its bounds.
        /// </summary>
        private bool Show(VillageResident2D r, string mood) {
            if (bubbles == null || active.Count >= 8 || IsSpeaking(r)) return false;
            var bubble = bubbles.FirstOrDefault(v => v != null && !active.Any(s => s.bubble == v));
            if (bubble == null) return false; bubble.Show("mood." + mood);
            // Reject before becoming visible if another active mood icon occupies substantially the same placement.
            if (!bubble.Place(worldCamera, Anchor(r), out var bounds) || active.Any(s => s.bubble.Place(worldCamera, Anchor(s.resident), out var other) && other.Overlaps(bounds))) { bubble.Hide(); return false; }
            // Icons last 2.2 to 3.4 seconds.
            active.Add(new Speech { resident = r, bubble = bubble, expires = elapsed + 2.2f + (float)random.NextDouble() * 1.2f });
            // Cooldown is 18 to 38 seconds and is also set by social "chat" icons.
            cooldown[r.ResidentId] = elapsed + 18f + (float)random.NextDouble() * 20f;
            return true;
        }
        /// <summary>
        /// Prefers the rig's head top. Otherwise it uses the top centre of the sprite bounds at the
        /// resident's own z, and finally the bare position.
        /// </summary>
        internal static Vector3 Anchor(VillageResident2D resident) {
            var rig = resident.GetComponent<RealtimeVillagerRig2D>()?.Actor;
            if (rig != null) return rig.HeadTop;
            var renderer = resident.GetComponent<SpriteRenderer>();
            return renderer != null && renderer.sprite != null ? new Vector3(renderer.bounds.center.x, renderer.bounds.max.y, resident.transform.position.z) : resident.transform.position;
        }
    }

    /// <summary>
    /// A one-shot sprite that Play creates on a new GameObject. It moves toward target (followed
    /// live) or a fixed point, then destroys its own object.
    /// </summary>
    public sealed class VillageItemTransferVisual2D : MonoBehaviour {
        private SpriteRenderer image;
        private SettlementClock2D clock;
        private Transform target;
        private Vector2 from, to;
        private float elapsed, duration, delay, arc, startScale, endScale;
        private bool falling;
        private bool toss;
        private bool fitTarget;
        private TopDownSpriteSorter sortOwner;
        public bool Complete => elapsed >= duration + delay;
        /// <summary>
        /// Returns null for a missing sprite. Non-positive scales default to 1. With no sorting
        /// owner the order depends on height, e.g. from.y = 3.4 gives 500 - 34 = 466, so lower
        /// items draw in front.
        /// </summary>
        public static VillageItemTransferVisual2D Play(Sprite sprite, Vector2 from, Vector2 to, Transform target, float seconds = .4f, bool falling = false, float startScale = -1f, float endScale = -1f, float delay = 0f, Transform sortingOwner = null, bool toss = false) {
            if (sprite == null) return null;
            sprite = WorldItemPresentation.Resolve(sprite);
            var o = new GameObject(falling ? "Falling item" : "Item collected into arms");
            var v = o.AddComponent<VillageItemTransferVisual2D>();
            v.image = o.AddComponent<SpriteRenderer>(); v.image.sprite = sprite; v.image.sharedMaterial = ArtResources.Load<Material>("Environment/SettlementLit"); v.image.sortingLayerName = "Default"; v.image.sortingOrder = 2000;
            v.clock = FindAnyObjectByType<SettlementClock2D>(); v.from = from; v.to = to; v.target = target; v.duration = Mathf.Max(.05f, seconds); v.delay = delay; v.arc = falling ? .06f : .12f; v.falling = falling; v.toss = toss; v.sortOwner = (sortingOwner != null ? sortingOwner : target)?.GetComponentInParent<TopDownSpriteSorter>(); v.image.sortingOrder = v.sortOwner != null ? v.sortOwner.CurrentSortingOrder + 2 : 500 - Mathf.RoundToInt(from.y * 10f); v.startScale = startScale > 0 ? startScale : 1f;
            // fitTarget is set only when endScale is not given and the target shows the same
            // sprite; the item then grows to the target's current scale.
            v.endScale = endScale > 0 ? endScale : 1f; v.fitTarget = target != null && endScale <= 0f && target.TryGetComponent(out SpriteRenderer targetRenderer) && targetRenderer.sprite == sprite; o.transform.position = from; o.transform.localScale = Vector3.one * v.startScale; return v;
        }
        private void Update() {
            // Pauses while the game or settlement clock is stopped, but advances with plain
            // deltaTime, ignoring the clock's internal scale.
            if (Time.timeScale <= 0f || (clock != null && (!clock.TimePasses || clock.InternalTimeScale <= 0f))) return; elapsed += Time.deltaTime;
            // While elapsed is still within delay, t stays 0 and the item rests at from.
            float t = Mathf.Clamp01((elapsed - delay) / duration); if (sortOwner != null) image.sortingOrder = sortOwner.CurrentSortingOrder + 2;
            Vector2 end = target != null ? (Vector2)target.position : to;
            Vector2 p;
            if (toss) {
                // Travel ends at t = 0.76 on a parabola whose peak is 1.2 × 0.5 × 0.5 = 0.3 units.
                // The remaining 0.24 of t adds a 0.08 bounce while the item tilts away from the
                // direction of travel.
                float travel = Mathf.Clamp01(t / .76f);
                p = Vector2.Lerp(from, end, travel) + Vector2.up * (1.2f * travel * (1f - travel));
                if (t > .76f) p.y += Mathf.Sin(((t - .76f) / .24f) * Mathf.PI) * .08f;
                float direction = end.x >= from.x ? -18f : 18f;
                transform.localRotation = Quaternion.Euler(0f, 0f, direction * Mathf.Sin(travel * Mathf.PI));
            } else if (falling) {
                // Squaring gives an accelerating drop that lands at t = 0.74, followed by a bounce
                // of arc height (0.06).
                float drop = Mathf.Clamp01(t / .74f);
                p = Vector2.Lerp(from, end, drop * drop);
                if (t > .74f) p.y += Mathf.Sin(((t - .74f) / .26f) * Mathf.PI) * arc;
                transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * Mathf.PI) * 9f);
            } else p = Vector2.Lerp(from, end, Mathf.SmoothStep(0f, 1f, t)) + Vector2.up * Mathf.Sin(t * Mathf.PI) * arc;
            // Scale is re-read each frame, so a target that rescales mid-flight is matched at the
            // end.
            float targetScale = fitTarget && target != null ? Mathf.Abs(target.lossyScale.x) : endScale;
            transform.position = p; transform.localScale = Vector3.one * Mathf.Lerp(startScale, targetScale, t); if (Complete) Destroy(gameObject);
        }
    }

    /// <summary>
    /// SetMood takes its sprite from the icon set and resets tint to white. It also turns off
    /// raycasting so the icon never blocks UI clicks.
    /// </summary>
    public sealed class VillageMoodIconGraphic : UnityEngine.UI.Image {
        public string Mood { get; private set; } = "happy";
        public void SetMood(string value, VillageMoodIconSet icons) { Mood = value; sprite = icons.ForMood(value); color = UnityEngine.Color.white; preserveAspect = true; raycastTarget = false; }
    }
    [CreateAssetMenu(menuName = "Top-Down RPG/UI/Village Mood Icons")]
    public sealed class VillageMoodIconSet : ScriptableObject {
        [SerializeField] private Sprite happy, sad, neutral, angry, tired, chat;
        /// <summary>
        /// Any unlisted mood, including "happy", falls back to the happy sprite.
        /// </summary>
        public Sprite ForMood(string mood) => mood switch { "sad" => sad, "neutral" => neutral, "angry" => angry, "tired" => tired, "chat" => chat, _ => happy };
    }
    /// <summary>
    /// Times one activity per villager. Order -10 updates the timer before default-order scripts
    /// read it in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-10)]
    public sealed class VillagerActionPresentation2D : MonoBehaviour {
        private SettlementClock2D clock;
        private float elapsed, duration;
        private bool blocksWork;
        public RigActivity Activity { get; private set; }
        public string Key { get; private set; }
        public Vector2 AimDirection { get; set; }
        /// <summary>
        /// With no duration, such as after Cancel, Phase reports 1.
        /// </summary>
        public float Phase { get { if (duration <= 0f) return 1f; return Mathf.Clamp01(elapsed / duration); } }
        public bool IsBusy => Activity != RigActivity.None && elapsed < duration;
        public bool BlocksOrdinaryWork => blocksWork && IsBusy;
        private bool hideCargo;
        private VillageItemTransferVisual2D transfer;
        /// <summary>
        /// Cargo can stay hidden after the action ends, as long as its tracked transfer visual is
        /// still flying.
        /// </summary>
        public bool HideCargo => hideCargo && (IsBusy || (transfer != null && !transfer.Complete));
        /// <summary>
        /// With the default 0.6 seconds, contact is reached after 0.33 seconds of internal clock
        /// time.
        /// </summary>
        public bool ReachedContact => Phase >= .55f;
        public bool IsFor(RigActivity activity, string key) => Activity == activity && Key == key;
        public static VillagerActionPresentation2D For(VillagerBrain2D worker) { if (!worker.TryGetComponent(out VillagerActionPresentation2D value)) value = worker.gameObject.AddComponent<VillagerActionPresentation2D>(); return value; }
        /// <summary>
        /// Starting an action cancels the previous one first, destroying any tracked transfer
        /// visual.
        /// </summary>
        public void Play(RigActivity activity, string key, float seconds = .6f, bool blocksOrdinary = false, bool hideHeld = false) { Cancel(); if (clock == null) clock = FindAnyObjectByType<SettlementClock2D>(); Activity = activity; Key = key; elapsed = 0f; duration = Mathf.Max(.05f, seconds); blocksWork = blocksOrdinary; hideCargo = hideHeld; }
        public void Track(VillageItemTransferVisual2D value) => transfer = value;
        /// <summary>
        /// Unlike the transfer visual, this timer is scaled by the clock's internal time scale, so
        /// actions speed up with settlement time.
        /// </summary>
        private void Update() { if (IsBusy && Time.timeScale > 0f && (clock == null || (clock.TimePasses && clock.InternalTimeScale > 0f))) elapsed += Time.deltaTime * (clock != null ? clock.InternalTimeScale : 1f); }
        /// <summary>
        /// Resets every field Play sets except blocksWork and hideCargo; both are harmless because
        /// IsBusy is false once Activity is None.
        /// </summary>
        public void Cancel() { if (transfer != null) Destroy(transfer.gameObject); transfer = null; Activity = RigActivity.None; Key = null; elapsed = duration = 0f; AimDirection = Vector2.zero; }
    }
}
