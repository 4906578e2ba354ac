/*
 * Builds looping LineRenderer outlines of melee hit shapes in world space. CreateLine makes a
 * hidden renderer under a parent with the shared material. SetShape later rewrites its color and
 * points as a box, circle or horizontal capsule, and the caller decides when to enable it. The
 * same material is also used by the combat spark particles.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Creates world-space outlines for melee hit shapes. The lines start hidden.
    /// </summary>
    public static class CombatDebugDraw2D
    {
        private const int CircleSegments = 32;
        private static Material sharedMaterial;

        /// <summary>
        /// Created on first read and reused afterwards; HideAndDontSave keeps it out of the
        /// hierarchy and out of saved scenes.
        /// </summary>
        public static Material SharedMaterial
        {
            get
            {
                if (sharedMaterial == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    sharedMaterial = new Material(shader) { name = "Combat Debug Material", hideFlags = HideFlags.HideAndDontSave };
                }

                return sharedMaterial;
            }
        }

        public static LineRenderer CreateLine(Transform parent, string name, Color color, float width)
        {
            GameObject owner = new GameObject(name, typeof(LineRenderer));
            owner.transform.SetParent(parent, false);
            LineRenderer line = owner.GetComponent<LineRenderer>();
            // Points are world coordinates, so moving the parent does not move an outline that is
            // already drawn.
            line.useWorldSpace = true;
            line.loop = true;
            line.widthMultiplier = width;
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            line.material = SharedMaterial;
            line.startColor = color;
            line.endColor = color;
            // short.MaxValue is the highest sorting order, so the outline draws over other
            // renderers in its sorting layer.
            line.sortingOrder = short.MaxValue;
            line.enabled = false;
            return line;
        }

        public static void SetShape(LineRenderer line, MeleeHitShape shape, Vector2 center, Vector2 size, Color color)
        {
            if (line == null)
            {
                return;
            }

            line.startColor = color;
            line.endColor = color;
            // Each axis is clamped to at least 0.05, so a zero or negative size still draws
            // something visible.
            size = new Vector2(Mathf.Max(0.05f, size.x), Mathf.Max(0.05f, size.y));
            switch (shape)
            {
                case MeleeHitShape.Box: SetBox(line, center, size); break;
                case MeleeHitShape.Circle:
                    // The larger axis becomes the diameter: size (1, 0.5) gives radius 0.5.
                    float circleDiameter = Mathf.Max(size.x, size.y);
                    SetCircle(line, center, circleDiameter * 0.5f);
                    break;
                // Any value other than Box or Circle falls through to the capsule.
                default: SetHorizontalCapsule(line, center, size); break;
            }
        }

        private static void SetBox(LineRenderer line, Vector2 center, Vector2 size)
        {
            Vector2 half = size * 0.5f;
            line.positionCount = 4;
            line.SetPosition(0, center + new Vector2(-half.x, -half.y));
            line.SetPosition(1, center + new Vector2(-half.x, half.y));
            line.SetPosition(2, center + new Vector2(half.x, half.y));
            line.SetPosition(3, center + new Vector2(half.x, -half.y));
        }

        private static void SetCircle(LineRenderer line, Vector2 center, float radius)
        {
            line.positionCount = CircleSegments;
            for (int index = 0; index < CircleSegments; index++)
            {
                // Gives 32 evenly spaced angles below 2π; loop supplies the closing edge, so no
                // point repeats.
                float angle = index / (float)CircleSegments * Mathf.PI * 2f;
                line.SetPosition(index, center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
            }
        }

        private static void SetHorizontalCapsule(LineRenderer line, Vector2 center, Vector2 size)
        {
            // The end radius is half the smaller axis. For size (2, 0.5), the radius is 0.25 and
            // the cap centers sit at ±0.75, so the outline spans x from -1 to 1. If height exceeds
            // width, the offset is 0 and the outline becomes a circle whose diameter is the width.
            float edgeRadius = Mathf.Min(size.x, size.y) * 0.5f;
            float centerOffset = Mathf.Max(0f, size.x * 0.5f - edgeRadius);
            const int endSegments = 16;
            // Two 16-point arcs fill the 32 slots, so CircleSegments must stay twice endSegments.
            line.positionCount = CircleSegments;
            for (int index = 0; index < endSegments; index++)
            {
                float amount = index / (float)(endSegments - 1);
                float angle = Mathf.Lerp(-90f, 90f, amount) * Mathf.Deg2Rad;
                line.SetPosition(index, center + new Vector2(centerOffset, 0f) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * edgeRadius);
            }
            for (int index = 0; index < endSegments; index++)
            {
                float amount = index / (float)(endSegments - 1);
                float angle = Mathf.Lerp(90f, 270f, amount) * Mathf.Deg2Rad;
                line.SetPosition(endSegments + index, center + new Vector2(-centerOffset, 0f) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * edgeRadius);
            }
        }
    }
}
