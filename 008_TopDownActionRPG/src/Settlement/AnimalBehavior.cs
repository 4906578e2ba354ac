/*
 * Turns a species' pen sprite sheet into cropped, foot-anchored animation frames and uses them to
 * draw the animals of a livestock pen. LivestockAnimationProfile loads one sheet per species into
 * a static cache, scans each frame cell once for its opaque bounds, and builds each sprite the
 * first time its row and column is asked for. LivestockFlockView is refreshed with the pen state
 * each tick. It fades out rigs handed to ShowDeath, drops rigs for animals no longer listed and
 * rebuilds stale ones. It then places each rig from its pasture cell, a transfer or its simulated
 * motion, each later source overriding the earlier.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Sprite sheet animation frames for penned livestock.
    /// </summary>
    internal sealed class LivestockAnimationProfile
    {
        /// <summary>
        /// Profiles are shared by every view of a species; Clear destroys their sprites and empties
        /// this cache at startup.
        /// </summary>
        private static readonly Dictionary<string, LivestockAnimationProfile> profiles = new Dictionary<string, LivestockAnimationProfile>();
        private readonly Texture2D sheet;
        /// <summary>
        /// For each cell, the tightest rectangle of non-transparent pixels, always including the
        /// cell's anchor point at its horizontal centre and Foot height.
        /// </summary>
        private readonly RectInt[,] visibleFrames;
        private readonly Sprite[,] sprites;
        private readonly bool chicken;
        private readonly int frameSize;
        private readonly int skinRows;
        private LivestockAnimationProfile(Texture2D sheet, bool chicken)
        {
            this.sheet = sheet;
            this.chicken = chicken;
            // Chicken sheets use 15-pixel cells and 4 rows per coat; other species use 32-pixel
            // cells and 9 rows per coat. The sprite table has six columns and one row per full
            // cell of sheet height.
            frameSize = chicken ? 15 : 32;
            skinRows = chicken ? 4 : 9;
            sprites = new Sprite[sheet.height / frameSize, 6];
            visibleFrames = new RectInt[sprites.GetLength(0), sprites.GetLength(1)];
            CacheFrameBounds();
        }

        public static LivestockAnimationProfile For(string species)
        {
            // A cached sheet that Unity has since destroyed compares equal to null, so that entry
            // is reloaded instead of reused. A failed load returns null and is not cached, so the
            // next call tries again.
            if (profiles.TryGetValue(species, out var cached) && cached.sheet != null) return cached;
            var loaded = TopDownActionRPG.Presentation.ArtResources.Load<Texture2D>("Animals/PenAnimations/" + species);
            return loaded == null ? null : profiles[species] = new LivestockAnimationProfile(loaded, species == "chicken");
        }

        /// <summary>
        /// Young animals always use the young coat; only adult sheep the species reports as ready
        /// get full wool, every other adult the plain adult coat.
        /// </summary>
        public static LivestockCoat Appearance(LivestockSpecies species, LivestockAnimalState animal)
        {
            if (!animal.Adult)
                return LivestockCoat.Young;
            return species == LivestockSpecies.Sheep && species.Ready(animal)
                ? LivestockCoat.FullWool
                : LivestockCoat.Adult;
        }

        /// <summary>
        /// Chickens take .66 of a full step and young animals .78 of that, so a young chicken's
        /// cycle is .66 × .78 ≈ .51.
        /// </summary>
        public float CycleDistance(LivestockCoat coat) => (chicken ? .66f : 1f) * (coat == LivestockCoat.Young ? .78f : 1f);
        public Vector3 ShadowScale(LivestockCoat coat)
        {
            // A young sheep gets .8 × .65 = .52; z stays 1 so only the flat shadow shrinks.
            var scale = (chicken ? .46f : .8f) * (coat == LivestockCoat.Young ? .65f : 1f);
            return new Vector3(scale, scale, 1f);
        }
        public Sprite Frame(LivestockCoat coat, AnimalActivity activity, LivestockFacing facing,
            bool sideRight, float elapsed, float gaitCycle, out bool flipX)
        {
            // The coat's enum value picks a block of skinRows sheet rows; row below is the offset
            // inside that block.
            var skin = (int)coat;
            int row, frame = 4; float rate = 4f;
            // Back maps to 2, Front to 1, and Left, Right or any other facing to 0, the side view.
            var direction = facing == LivestockFacing.Back ? 2 :
                facing == LivestockFacing.Front ? 1 : 0;
            var moving = activity == AnimalActivity.Walk || activity == AnimalActivity.Run ||
                activity == AnimalActivity.Follow;
            // An explicit Left or Right facing overrides the caller's sideRight; other facings
            // keep it for flipping.
            if (facing == LivestockFacing.Left) sideRight = false;
            else if (facing == LivestockFacing.Right) sideRight = true;
            if (moving)
            {
                // Non-chicken walk rows are 3, 4 and 5 for side, front and back, six frames each;
                // chickens have one walk row. For a coat value of 1, a sheep walking toward the
                // camera reads sheet row 1 × 9 + 4 = 13.
                row = chicken ? 1 : 3 + direction; frame = 6;
            }
            else if (activity == AnimalActivity.Graze)
            {
                // Grazing has no back view: a back-facing non-chicken uses the side graze row and
                // is treated as side-facing so it can still flip.
                row = chicken ? 2 : direction == 1 ? 7 : 6;
                if (!chicken && direction == 2) direction = 0;
                rate = 6f;
            }
            else if (activity == AnimalActivity.Rest || activity == AnimalActivity.Dead)
            {
                // Rest and dead share one row and ignore direction; dead holds that row's last
                // frame.
                row = chicken ? 3 : 8;
                direction = 0;
                frame = chicken ? 4 : 6;
                rate = 3f;
            }
            else row = chicken ? 0 : direction;
            // Chickens flip whenever they face right; other species flip only in the side view
            // when facing left.
            flipX = chicken ? sideRight : direction == 0 && !sideRight;
            int column;
            // Moving frames follow the fractional gait phase: a gaitCycle of 2.4 gives .4 × 6 =
            // 2.4, column 2. Idle loops by time instead: elapsed 1.3 at rate 4 gives floor(5.2) =
            // 5, and 5 % 4 = column 1.
            if (moving)
                column = Mathf.FloorToInt(Mathf.Repeat(gaitCycle, 1f) * frame);
            else if (activity == AnimalActivity.Dead)
                column = frame - 1;
            else if (activity == AnimalActivity.Alert || activity == AnimalActivity.Hurt)
                column = 0;
            else
                column = Mathf.FloorToInt(elapsed * rate) % frame;
            return SpriteAt(skin * skinRows + row, column);
        }
        /// <summary>
        /// Height of the ground contact above a cell's bottom edge, in sheet pixels.
        /// </summary>
        private int Foot => chicken ? 0 : 5;
        private void CacheFrameBounds()
        {
            // Pixels come back row by row starting from the bottom, as Unity stores textures, so
            // sheet row 0 is the topmost cell.
            var pixels = sheet.GetPixels32();
            for (var row = 0; row < visibleFrames.GetLength(0); row++)
                for (var column = 0; column < visibleFrames.GetLength(1); column++)
                {
                    var x = column * frameSize; var y = sheet.height - (row + 1) * frameSize;
                    // Bounds start as the single anchor pixel, so a fully transparent cell yields
                    // a 1×1 rect at the anchor rather than an empty one.
                    int left = x + frameSize / 2, right = left, bottom = y + Foot, top = bottom;
                    for (var py = y; py < y + frameSize; py++)
                        for (var px = x; px < x + frameSize; px++)
                            if (pixels[py * sheet.width + px].a != 0)
                            { left = Mathf.Min(left, px); right = Mathf.Max(right, px); bottom = Mathf.Min(bottom, py); top = Mathf.Max(top, py); }
                    visibleFrames[row, column] = new RectInt(left, bottom, right - left + 1, top - bottom + 1);
                }
        }

        private Sprite SpriteAt(int row, int column)
        {
            if (sprites[row, column] != null) return sprites[row, column];
            // Fixed pen anchors keep a boundary frame's extra artwork on its
            // side instead of translating every animal in that direction.
            var visible = visibleFrames[row, column];
            // The pivot is the anchor's position as a fraction of the cropped rect. With 32-pixel
            // cells, column 1 and a visible rect starting at x 36 with width 20, pivot x is (32 +
            // 16 − 36) / 20 = .6.
            var pivot = new Vector2(((column * frameSize) + frameSize / 2 - visible.x) / (float)visible.width,
                ((sheet.height - ((row + 1) * frameSize)) + Foot - visible.y) / (float)visible.height);
            // Feet anchor keeps the animal on its stable ground tile.
            var sprite = Sprite.Create(sheet, new Rect(visible.x, visible.y, visible.width, visible.height),
                pivot, 16f);
            // Row and column in the name tell cached frames of one sheet apart.
            sprite.name = sheet.name + string.Format(" {0}:{1}", row, column);
            return sprites[row, column] = sprite;
        }
        /// <summary>
        /// Runs before the first scene loads in each play session, so sprites from an earlier
        /// session are destroyed and the static cache starts empty.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Clear()
        {
            foreach (var profile in profiles.Values)
                foreach (var sprite in profile.sprites)
                    if (sprite != null) UnityEngine.Object.Destroy(sprite);
            profiles.Clear();
        }
    }

    /// <summary>
    /// Presents the animals of a pen, following their simulated motion bodies
    /// and fading out animals that died.
    /// </summary>
    internal sealed class LivestockFlockView
    {
        /// <summary>
        /// Live rigs keyed by animal id; an id leaves here when the animal drops out of the pen
        /// state or is handed to ShowDeath.
        /// </summary>
        private readonly Dictionary<string, AnimalRig2D> visuals = new Dictionary<string, AnimalRig2D>();
        /// <summary>
        /// Detached rigs still fading out; remaining counts down from .8 seconds.
        /// </summary>
        private readonly List<(AnimalRig2D rig, Vector2 position, float scale, float remaining)> dying =
            new List<(AnimalRig2D, Vector2, float, float)>();
        private SettlementBuildGrid2D grid; private AnimalSimulation2D simulation;
        /// <summary>
        /// These queries fall back to the caller's value when no rig exists or its objects were
        /// destroyed.
        /// </summary>
        public Vector2 Position(string id, Vector2 fallback) =>
            visuals.TryGetValue(id, out var rig) && rig.Root != null ? (Vector2)rig.Root.position : fallback;
        public Sprite Sprite(string id) => visuals.TryGetValue(id, out var rig) && rig.Image != null ? rig.Image.sprite : null;
        public Bounds Bounds(string id, Vector2 fallback) =>
            visuals.TryGetValue(id, out var rig) && rig.Image != null ? rig.Image.bounds
                : new Bounds(fallback, Vector3.one);
        public void ShowDeath(string id)
        {
            // Removing the id first keeps Refresh from disposing the rig; unparenting with world
            // position kept leaves the corpse where it fell instead of following the simulated
            // body.
            if (!visuals.Remove(id, out var rig) || rig.Root == null) return;
            var position = (Vector2)rig.Root.position;
            var scale = rig.Root.localScale.x;
            rig.Root.SetParent(null, true);
            rig.Present(position, AnimalActivity.Dead, 0f, scale);
            dying.Add((rig, position, scale, .8f));
        }
        public void Dispose()
        {
            foreach (var rig in visuals.Values) rig.Dispose();
            foreach (var item in dying) item.rig.Dispose();
            visuals.Clear(); dying.Clear();
        }
        public void SetVisible(bool visible)
        {
            foreach (var rig in visuals.Values) rig.SetVisible(visible);
        }
        public void Refresh(Transform parent, Sprite sprite, LivestockPenState state, bool legacy, float dt)
        {
            for (var i = dying.Count - 1; i >= 0; i--)
            {
                // List entries are tuple copies, so the decremented entry must be written back
                // below. Alpha runs from 1 to 0 over .8 seconds, e.g. .4 left gives .5.
                var item = dying[i]; item.remaining -= dt;
                if (item.remaining <= 0f) { item.rig.Dispose(); dying.RemoveAt(i); continue; }
                item.rig.Present(item.position, AnimalActivity.Dead, dt, item.scale,
                    new Color(1f, 1f, 1f, item.remaining / 0.8f));
                dying[i] = item;
            }
            // Ids are copied to an array first because the dictionary is modified inside the loop.
            foreach (var id in visuals.Keys.Where(id => !state.sheep.Any(s => s.id == id)).ToArray())
            {
                visuals[id].Dispose(); visuals.Remove(id);
            }
            // Scene lookups repeat each refresh until found; with no simulation, motion stays null
            // and the pen transform is the parent.
            if (grid == null) grid = Object.FindAnyObjectByType<SettlementBuildGrid2D>();
            if (simulation == null) simulation = Object.FindAnyObjectByType<AnimalSimulation2D>();
            var species = LivestockSpecies.For(state);
            var movementProfile = AnimalMotionDefinition.ForSpecies(species.Id);
            var appearance = LivestockAnimationProfile.For(species.Id);
            foreach (var animal in state.sheep)
            {
                var motion = simulation?.Find(animal.motion);
                // The simulated body carries the rig; the pen transform is the
                // fallback when no simulation is present.
                var motionParent = motion?.Body ?? parent;
                // A rig is rebuilt when its root was destroyed or its movement definition changed,
                // or, when the species has neither an animation profile nor a movement definition,
                // the passed sprite changed.
                if (visuals.TryGetValue(animal.id, out var existingRig) &&
                    (existingRig.Root == null || existingRig.Definition != movementProfile ||
                    appearance == null && movementProfile == null &&
                    existingRig.Image.sprite != sprite))
                {
                    existingRig.Dispose();
                    visuals.Remove(animal.id);
                }
                if (!visuals.TryGetValue(animal.id, out var rig))
                {
                    rig = new AnimalRig2D(motionParent, animal.id, movementProfile, sprite, appearance);
                    visuals.Add(animal.id, rig);
                }
                // World position is kept so a rig moving between pen and body does not jump.
                if (rig.Root.parent != motionParent) rig.Root.SetParent(motionParent, true);
                var index = state.sheep.IndexOf(animal);
                Vector2 position;
                // Animals take pasture cells in list order, wrapping when there are more animals
                // than cells.
                if (!legacy && grid != null && state.pastureCells.Count > 0)
                {
                    var cell = state.pastureCells[index % state.pastureCells.Count];
                    position = grid.GetPlacementCenter(cell, Vector2Int.one);
                }
                else
                {
                    // Without pasture, animals sit on a 3×3 grid around the pen: index 0 at (−.8,
                    // −.7), index 4 at the centre, and index 9 wraps back to index 0's spot.
                    position = (Vector2)parent.position + new Vector2((index % 3 - 1) * .8f, ((index / 3) % 3 - 1) * .7f);
                }
                // An active transfer overrides the layout position, and an initialised simulated
                // motion overrides both.
                var transfer = LivestockTransfers.Find(animal.id);
                if (transfer != null) position = transfer.Position;
                if (animal.motion is { initialized: true }) position = animal.motion.position;
                rig.SetVisible(true);
                rig.Coat = LivestockAnimationProfile.Appearance(species, animal);
                // Rigs drawn from a species sheet use scale 1; otherwise adults are enlarged to
                // 1.5 and young animals drawn at .9.
                rig.Present(position, animal.motion is { initialized: true } ? animal.motion.activity : AnimalActivity.Idle, dt,
                    appearance != null ? 1f : animal.Adult ? 1.5f : .9f,
                    lookAt: motion?.LookTarget);
            }
        }
    }
}
