/*
 * Builds a UI mesh for one page face turning over its spine. The page is a chain of segments
 * hinged at spineX, each rotated by an angle that sweeps from 0 to PI as progress goes from 0 to
 * 1, plus a bend and corner lift that peak halfway. ConfigureGeometry sets the page rectangle and
 * mesh density, SetFace sets texture, UV rect, tint and shown side, and SetProgress moves the
 * turn. Each marks the graphic dirty so OnPopulateMesh rebuilds the vertices, which
 * AddColumnTriangles joins into quads column by column.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Deforms one rectangular page face around its spine.</summary>
    [DisallowMultipleComponent]
    public sealed class CommandBookPageTurnGraphic : MaskableGraphic
    {
        private Texture pageTexture;
        private Rect textureUv = new Rect(0f, 0f, 1f, 1f);
        private Color faceTint = Color.white;
        private float spineX;
        private float pageWidth = 1f;
        private float pageCenterY;
        private float pageHeight = 1f;
        private int columns = 12;
        private int rows = 3;
        private bool forward = true;
        private float progress;
        private float maximumCurlRadians;
        private float cornerLift;
        private float depthCompression;
        private bool backFace;

        /// <summary>
        /// With no page texture assigned, the face is drawn with the white texture, so it still
        /// shows the tint.
        /// </summary>
        public override Texture mainTexture => pageTexture != null ? pageTexture : Texture2D.whiteTexture;
        /// <summary>
        /// Matches the vertices OnPopulateMesh adds: one column of rows + 1 vertices at each of
        /// columns + 1 positions.
        /// </summary>
        public int VertexCount => (columns + 1) * (rows + 1);
        public void ConfigureGeometry(float configuredSpineX, float configuredPageWidth,
            float configuredPageCenterY, float configuredPageHeight, bool configuredForward,
            int horizontalSegments, int verticalSegments, float curlDegrees, float configuredCornerLift,
            float configuredDepthCompression)
        {
            spineX = configuredSpineX;
            pageWidth = Mathf.Max(1f, configuredPageWidth);
            pageCenterY = configuredPageCenterY;
            pageHeight = Mathf.Max(1f, configuredPageHeight);
            forward = configuredForward;
            // Columns are kept between 4 and 32 and rows between 1 and 12, and width and height
            // are kept at least 1, so later divisions by columns, rows and pageWidth never divide
            // by zero.
            columns = Mathf.Clamp(horizontalSegments, 4, 32);
            rows = Mathf.Clamp(verticalSegments, 1, 12);
            maximumCurlRadians = Mathf.Deg2Rad * curlDegrees;
            cornerLift = configuredCornerLift;
            depthCompression = configuredDepthCompression;
            SetVerticesDirty();
        }
        public void SetFace(Texture texture, Rect uv, bool showBack, Color tint)
        {
            pageTexture = texture;
            textureUv = uv;
            backFace = showBack;
            faceTint = tint;
            // The material is dirtied because the texture may change, and the vertices because
            // UVs, tint and mirroring are baked into each vertex.
            SetMaterialDirty();
            SetVerticesDirty();
        }
        public void SetProgress(float normalizedProgress)
        {
            // Progress 0 leaves the page flat on its starting side; 1 lays it flat on the opposite
            // side.
            progress = Mathf.Clamp01(normalizedProgress);
            SetVerticesDirty();
        }
        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            int countX = columns + 1;
            float segmentWidth = pageWidth / columns;
            float side = forward ? 1f : -1f;
            float angle = Mathf.PI * progress;
            // Both sine terms are zero at progress 0 and 1 and largest at 0.5, so the page is only
            // bent and lifted while mid-turn.
            float chordBend = maximumCurlRadians * Mathf.Sin(Mathf.PI * progress);
            float curlLift = pageHeight * cornerLift * Mathf.Sin(Mathf.PI * progress);
            float[] x = new float[countX];
            float[] y = new float[countX];
            x[0] = spineX;
            for (int column = 1; column < countX; column++)
            {
                // t is the segment midpoint along the page, so sagitta runs linearly from about
                // -chordBend near the spine to about +chordBend at the free edge.
                float t = (column - 0.5f) / columns;
                float sagitta = chordBend * (t * 2f - 1f);
                float localAngle = angle + sagitta;
                // With pageWidth 120 and 12 columns each step is 10; at progress 0.5 with no curl
                // every step has angle PI/2, so x stays at spineX and y climbs 10 per column to
                // 120.
                x[column] = x[column - 1] + side * segmentWidth * Mathf.Cos(localAngle);
                y[column] = y[column - 1] + segmentWidth * Mathf.Sin(localAngle);
            }
            for (int column = 0; column < countX; column++)
            {
                float u = (float)column / columns;
                // heightScale is the column's height as a fraction of page width, so 0 on the
                // spine line and 1 for the free edge at the upright example; foreshorten then
                // shrinks that column by depthCompression.
                float heightScale = Mathf.Clamp01(Mathf.Abs(y[column]) / pageWidth);
                // The exponent 1.45 keeps lift near zero close to the spine and strongest at the
                // free edge.
                float lift = curlLift * Mathf.Pow(u, 1.45f) * (0.55f + heightScale * 0.45f);
                float foreshorten = 1f - depthCompression * heightScale;
                float halfCurrentHeight = pageHeight * foreshorten * 0.5f;
                for (int row = 0; row <= rows; row++)
                {
                    float v = (float)row / rows;
                    // sin(PI*u) peaks mid-page and (v - 0.5) has opposite signs at top and bottom,
                    // so the middle columns stretch vertically.
                    float belly = curlLift * Mathf.Sin(Mathf.PI * u) * (v - 0.5f) * 0.34f;
                    float vertX = x[column];
                    float vertY = pageCenterY + Mathf.Lerp(-halfCurrentHeight, halfCurrentHeight, v) + lift + belly;
                    // Showing the back face or turning backward each mirrors U; doing both cancels
                    // out.
                    float tu = (backFace ? -side : side) > 0
                        ? Mathf.Lerp(textureUv.xMin, textureUv.xMax, u)
                        : Mathf.Lerp(textureUv.xMax, textureUv.xMin, u);
                    float tv = Mathf.Lerp(textureUv.yMin, textureUv.yMax, v);
                    Color vertexColor = new Color(faceTint.r, faceTint.g, faceTint.b, faceTint.a);
                    UIVertex vertex = UIVertex.simpleVert;
                    // Height only feeds a small z offset; the visible vertical position comes from
                    // pageCenterY, lift and belly.
                    vertex.position = new Vector3(vertX, vertY, -y[column] * 0.001f);
                    vertex.uv0 = new Vector2(tu, tv);
                    vertex.color = vertexColor;
                    vertexHelper.AddVert(vertex);
                }
            }
            // Columns added later draw over earlier ones where they overlap, so the order flips
            // once the page passes upright.
            if (progress <= 0.5f)
            {
                for (int column = 0; column < columns; column++) AddColumnTriangles(vertexHelper, column);
            }
            else
            {
                for (int column = columns - 1; column >= 0; column--) AddColumnTriangles(vertexHelper, column);
            }
        }
        private void AddColumnTriangles(VertexHelper vertexHelper, int column)
        {
            int vertsPerColumn = rows + 1;
            for (int row = 0; row < rows; row++)
            {
                // Vertices were added column by column, so a column's first vertex index is column
                // * (rows + 1).
                int bottomLeft = column * vertsPerColumn + row;
                int topLeft = bottomLeft + 1;
                int bottomRight = (column + 1) * vertsPerColumn + row;
                int topRight = bottomRight + 1;
                vertexHelper.AddTriangle(bottomLeft, topLeft, topRight);
                vertexHelper.AddTriangle(bottomLeft, topRight, bottomRight);
            }
        }
    }
}
