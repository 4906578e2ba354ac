/*
 * Holds the shared geometry and keyframed animation behind melee attacks. The footprint constants
 * describe the elliptical fighter body. RigidMeleeFrame maps local weapon coordinates into a world
 * frame that can be aimed in any direction, and maps them back. RigidMeleeMotion interpolates
 * per-style keyframes into grip, off-hand, angle and lean poses. It also turns a pose into blade
 * endpoints in local or world space, mirrored by facing and scaled by VisualScale.
 * RigidMeleeEnvelope and the frame's Blade method consume these endpoints.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>Shared fighter-body footprint (Unity Vector2, Y up).</summary>
    public static class RigidMeleeFootprint
    {
        /// <summary>
        /// The body footprint is an ellipse with these half-axes, raised by OffsetY from the feet.
        /// </summary>
        public const float RadiusX = 0.28f;
        public const float RadiusY = 0.16f;
        public const float OffsetY = 0.06f;
        public const int Segments = 24;

        public static Vector2 Center(Vector2 feet)
            => feet + Vector2.up * OffsetY;

        /// <summary>
        /// Points on the ellipse outline, relative to its centre. Index 0 is the +x extreme, and
        /// indices run counter-clockwise through Segments steps.
        /// </summary>
        public static Vector2 Vertex(int index) =>
            new(Mathf.Cos(index * Mathf.PI * 2f / Segments) * RadiusX,
                Mathf.Sin(index * Mathf.PI * 2f / Segments) * RadiusY);

        /// <summary>
        /// Divides each axis by the full ellipse diameters (0.56 and 0.32). A value of 1 therefore
        /// means two equal footprints just touch along that axis, and below 1 means they overlap
        /// there.
        /// </summary>
        public static float Spacing(Vector2 delta) =>
            new Vector2(delta.x / 0.56f, delta.y / 0.32f).magnitude;
    }

    /// <summary>
    /// One frozen aim frame. Forward/Side form the local attack plane.
    /// </summary>
    public readonly struct RigidMeleeFrame
    {
        public const float WaistHeight = 0.5f;
        public readonly Vector2 Feet;
        public readonly Vector2 Forward;
        public readonly Vector2 Side;
        public readonly float WeaponHeight;

        public RigidMeleeFrame(Vector2 feet, Vector2 aim, int facing,
            RigidWeaponStyle style = RigidWeaponStyle.SwordShield)
        {
            Feet = feet;
            // The weapon pivots at this height above the feet: 0.345 for spears, 0.5 otherwise.
            WeaponHeight = style == RigidWeaponStyle.Spear ? 0.345f : 0.5f;
            // A near-zero aim falls back to the facing direction, so Forward is always a unit
            // vector.
            Forward = aim.sqrMagnitude > 0.0001f
                ? aim.normalized : Vector2.right * facing;
            // Side is Forward rotated 90 degrees, then flipped by facing, so left-facing frames
            // mirror the weapon's vertical axis.
            Side = new Vector2(-Forward.y, Forward.x) * facing;
        }

        /// <summary>
        /// With aim (1,0) and facing 1 this reduces to feet plus local times 1.5, matching
        /// RigidMeleeMotion's world mapping. Other aims rotate the same pattern about the point at
        /// WeaponHeight above the feet.
        /// </summary>
        public Vector2 Point(Vector2 local)
            => Feet + Vector2.up * WeaponHeight + Forward * (local.x
                * RigidMeleeMotion.VisualScale) + Side
                * (local.y * RigidMeleeMotion.VisualScale - WeaponHeight);

        public Vector2 Vector(Vector2 local)
            => Forward * local.x + Side * local.y;

        /// <summary>
        /// Exact inverse of Point, valid because Forward and Side are orthonormal. Removing the
        /// pivot and re-adding WeaponHeight on the side axis recovers the local y.
        /// </summary>
        public Vector2 Local(Vector2 world)
        {
            var d = world - Feet - Vector2.up * WeaponHeight;
            return new Vector2(Vector2.Dot(d, Forward), Vector2.Dot(d, Side)
                + WeaponHeight) / RigidMeleeMotion.VisualScale;
        }

        /// <summary>
        /// Samples the blade at facing 1 from the origin, converts back to local units, then
        /// re-projects through this frame's aim.
        /// </summary>
        public void Blade(RigidWeaponStyle style, float phase,
            out Vector2 a, out Vector2 b)
        {
            RigidMeleeMotion.Blade(style, phase, Vector2.zero, 1, out var ra, out var rb);
            a = Point(ra / RigidMeleeMotion.VisualScale); b = Point(rb / RigidMeleeMotion.VisualScale);
        }
    }

    public readonly struct RigidWeaponPose
    {
        public readonly Vector2 Grip;
        public readonly Vector2 OtherHand;
        public readonly float Angle;
        public readonly float Lean;
        public RigidWeaponPose(Vector2 grip,Vector2 otherHand,float angle,float lean){Grip=grip;OtherHand=otherHand;Angle=angle;Lean=lean;}
    }

    /// <summary>Keyframed melee weapon animation. Positive angle raises the weapon.</summary>
    public static class RigidMeleeMotion
    {
        /// <summary>Scale from local weapon units to world units.</summary>
        public const float VisualScale = 1.5f;
        public const float SpearGripHeight = 0.23f;
        public const float SwordReadyHeight = 0.25666666f;

        readonly struct Key
        {
            public readonly float Phase, Angle, Lean;
            public readonly Vector2 Grip;
            public Key(float phase,float x,float y,float angle,float lean){Phase=phase;Grip=new Vector2(x,y);Angle=angle;Lean=lean;}
        }

        /// <summary>Rigid guard is a strap grip, shifted backward rather than bent.</summary>
        public static readonly Vector2 ShieldRelaxedGrip=new(-5f/40f,0.18f);
        public static Vector2 ShieldRestPoint(Vector2 feet, int facing) =>
            feet + new Vector2(ShieldRelaxedGrip.x * facing, ShieldRelaxedGrip.y)
                * VisualScale;
        public static readonly Vector2 ShieldGuardGrip=new(12f/40f,0.34f);
        public const float ShieldRaiseDuration = 0.16f;
        static readonly Vector2 SwordReadyGrip=new(8f/40f,SwordReadyHeight);
        /// <summary>
        /// One key table per style, indexed by the enum's integer value. Each table needs key
        /// phases 0, .30, .48, .63 and 1, because SampleAttack picks segments by those fixed
        /// boundaries.
        /// </summary>
        static readonly Key[][] Keys={new[]{
            new Key(0,  SwordReadyGrip.x,SwordReadyGrip.y, 35,  0),
            new Key(.30f, -.10f,.43f,108, 4),
            new Key(.48f,.35f,.36f, -3, -5),
            new Key(.63f,.30f,.27f,-48, -3),
            new Key(1, SwordReadyGrip.x,SwordReadyGrip.y, 35,  0)},
        new[]{
            new Key(0,  SwordReadyGrip.x,SwordReadyGrip.y, 35,  0),
            new Key(.30f,  .03f,.47f,112, 5),
            new Key(.48f,.44f,.36f, -3, -6),
            new Key(.63f,.36f,.23f,-58, -4),
            new Key(1, SwordReadyGrip.x,SwordReadyGrip.y, 35,  0)},
        new[]{
            new Key(0,  .18f,.23f, 0, 0),
            new Key(.30f,  .04f,.23f, 0, 3),
            new Key(.48f,.44f,.23f, 0, -4),
            new Key(.63f,.39f,.23f, 0, -2),
            new Key(1, .18f,.23f, 0, 0)}
        };

        /// <summary>
        /// Separate wider-swinging table, sampled with two-hand-sword rules for the off hand.
        /// </summary>
        static readonly Key[] SweepKeys={
            new Key(0,  SwordReadyGrip.x,SwordReadyGrip.y, 35,  0),
            new Key(.30f, -.08f,.42f,135,10),
            new Key(.48f,.46f,.30f, -3,-12),
            new Key(.63f,.24f,.21f,-105,-8),
            new Key(1, SwordReadyGrip.x,SwordReadyGrip.y, 35,  0)};
        public static RigidWeaponPose SampleSweep(float phase)=>SampleAttack(RigidWeaponStyle.TwoHandSword,phase,SweepKeys);
        public const float ActiveStart = 0.34f;
        public const float ActiveEnd = 0.66f;
        public const float ContactPhase = 0.48f;
        public const float SweepDuration = 1.25f;
        public static float Duration(RigidWeaponStyle style)=>style==RigidWeaponStyle.TwoHandSword?1.12f:style==RigidWeaponStyle.Spear?1.02f:0.94f;
        /// <summary>Forward-lane allowance around the centered blade spine.</summary>
        public static float LaneTolerance(RigidWeaponStyle style)=>
            style == RigidWeaponStyle.Spear ? 0.32f : ContactPhase;
        public static float Damage(RigidWeaponStyle style)=>style==RigidWeaponStyle.TwoHandSword?19:15;

        /// <summary>
        /// Outside an attack, returns the fixed ready pose with no lean; only here can blocking
        /// reach Pose.
        /// </summary>
        public static RigidWeaponPose Sample(RigidWeaponStyle style,float phase,bool attacking,bool blocking){
            if(!attacking)return Pose(style,style==RigidWeaponStyle.Spear?new Vector2(.18f,SpearGripHeight):SwordReadyGrip,style==RigidWeaponStyle.Spear?0:35,0,blocking);
            return SampleAttack(style,phase,Keys[(int)style]);
        }
        static RigidWeaponPose SampleAttack(RigidWeaponStyle style,float phase,Key[] keys){
            // Chooses the key segment from hard-coded phase boundaries. Phase is clamped first, so
            // values outside 0 to 1 stay within the first or last segment.
            float p=Mathf.Clamp01(phase);int i=p<.30f?0:p<ContactPhase?1:p<.63f?2:3;
            float t=Mathf.InverseLerp(keys[i].Phase,keys[i+1].Phase,p);
            // Rising segment eases in, falling segment eases out, others use smoothstep. For
            // example, phase 0.39 gives t = 0.5 in segment 1, eased to 0.25. Angles use
            // shortest-path interpolation.
            t=i==1?t*t:i==2?1-(1-t)*(1-t):Mathf.SmoothStep(0,1,t);var a=keys[i];var b=keys[i+1];return Pose(style,Vector2.Lerp(a.Grip,b.Grip,t),Mathf.LerpAngle(a.Angle,b.Angle,t),Mathf.Lerp(a.Lean,b.Lean,t),false);
        }
        static RigidWeaponPose Pose(RigidWeaponStyle style,Vector2 grip,float angle,float lean,bool blocking){
            // The sword-and-shield off hand sits at a fixed shield grip. Other styles place it
            // along the shaft behind the grip, rotated by the weapon angle.
            Vector2 off=style==RigidWeaponStyle.SwordShield?(blocking?ShieldGuardGrip:ShieldRelaxedGrip):grip+Rotate(new Vector2(style==RigidWeaponStyle.Spear?-5f/24f:-3f/40f,0),angle);
            return new RigidWeaponPose(grip,off,angle,lean);
        }
        public static Vector2 Rotate(Vector2 point, float degrees)=>Quaternion.Euler(0,0,degrees)*point;

        /// <summary>
        /// Always samples the attacking, non-blocking pose, then maps both ends to world space.
        /// </summary>
        public static void Blade(RigidWeaponStyle style,float phase,Vector2 feet,int facing,out Vector2 start,out Vector2 end){
            var pose=Sample(style,phase,true,false);LocalBlade(style,pose,out var a,out var b);start=World(a,feet,facing);end=World(b,feet,facing);
        }
            /// <summary>
            /// Both ends are fixed offsets along the weapon from the grip, rotated by the pose
            /// angle. The spear's segment sits further out from the grip than the sword's.
            /// </summary>
            public static void LocalBlade(RigidWeaponStyle style,RigidWeaponPose pose,out Vector2 start,out Vector2 end){
            var rotated=Vector2.right*(style==RigidWeaponStyle.Spear?12f/24f:4f/24f);
            var tip=new Vector2(style==RigidWeaponStyle.Spear?17f/24f:10f/24f,style==RigidWeaponStyle.Spear?0:1f/24f);
            start=pose.Grip+Rotate(rotated,pose.Angle);end=pose.Grip+Rotate(tip,pose.Angle);
        }
        /// <summary>
        /// Mirrors x by facing and scales local units by VisualScale around the feet.
        /// </summary>
        static Vector2 World(Vector2 p,Vector2 feet,int facing)=>feet+new Vector2(p.x*facing,p.y)*VisualScale;
    }
}
