/*
 * Draws bubble coverage on the minimap. Tick hides or shows two overlay roots, one on each map
 * image, and rebuilds the overlays through Refresh when the set of active bubbles or the tint
 * changes. It then places and sizes the images on the visible root on every call. Refresh packs
 * each active bubble into a Vector3, groups circles that overlap, and asks Build for one texture
 * and two RawImages per group. Position converts each overlay's world centre and size into
 * map-image units. Clear and Destroy own the teardown of the textures, the images and the roots.
 */
using System.Collections.Generic;
using HomeBubble.Prefabs;
using UnityEngine;
using UnityEngine.UI;

namespace HomeBubble.Bubble
{
    // Draws bubble coverage on the minimap: each group of overlapping bubbles gets one texture, shown
    // by a small RawImage on both the small and the large map image and placed through WorldToMapPoint.
    internal static class BubbleMap
    {
        /// <summary>
        /// Seconds between checks of whether the bubbles have changed.
        /// </summary>
        private const float RefreshInterval = 1f;
        /// <summary>
        /// Smallest world size in metres of one texel; Build only grows it.
        /// </summary>
        private const float CellSize = 0.5f;
        /// <summary>
        /// Build picks the cell size so the longer side of a group spans about this many texels.
        /// </summary>
        private const int MaxTextureSize = 512;
        /// <summary>
        /// Outline thickness in texels; IsEdge uses it as the radius of its neighbourhood disc.
        /// </summary>
        private const int EdgeCells = 2;
        private const byte FillAlpha = 60;
        private const byte EdgeAlpha = 220;

        /// <summary>
        /// One entry per group of overlapping bubbles, each owning a texture and its two images.
        /// </summary>
        private static readonly List<Overlay> Overlays = new List<Overlay>();
        /// <summary>
        /// Scratch list reused by Refresh: x holds world x, y holds world z and z holds the radius.
        /// </summary>
        private static readonly List<Vector3> Circles = new List<Vector3>();
        private static RectTransform _largeRoot;
        private static RectTransform _smallRoot;
        /// <summary>
        /// Starting at the lowest float makes the first interval check pass.
        /// </summary>
        private static float _checkedAt = -float.MaxValue;
        private static bool _visible;
        /// <summary>
        /// Hash of the last circles and tint that were built; Refresh compares against it to skip
        /// rebuilds.
        /// </summary>
        private static int _signature;

        public static void Tick()
        {
            Minimap map = Minimap.instance;
            if (!BubbleConfig.MapCoverage.Value || map == null || map.m_mode == Minimap.MapMode.None ||
                Player.m_localPlayer == null)
            {
                Hide();
                return;
            }

            // Coming back from hidden forces a rebuild even if the signature has not changed.
            bool show = !_visible;
            // Unity's null check is also true for destroyed roots, so roots lost with the map are
            // recreated here, and leftover overlays and roots are cleared first.
            if (_largeRoot == null || _smallRoot == null)
            {
                Clear();
                DestroyRoots();
                _largeRoot = CreateRoot(map.m_mapImageLarge.rectTransform);
                _smallRoot = CreateRoot(map.m_mapImageSmall.rectTransform);
                show = true;
            }

            // Checked once a second; Refresh rebuilds only when the bubbles or the tint have changed.
            if (show || Time.time - _checkedAt >= RefreshInterval || Time.time < _checkedAt)
            {
                // The extra clause for a clock reading earlier than the last check also forces a
                // check, so a reset clock cannot stall refreshes.
                _checkedAt = Time.time;
                Refresh(show);
            }

            bool large = map.m_mode == Minimap.MapMode.Large;
            _largeRoot.gameObject.SetActive(large);
            _smallRoot.gameObject.SetActive(!large);
            _visible = true;
            // Runs on every call, not only after a refresh, because the map view can pan or zoom
            // between refreshes.
            Position(map, large);
        }

        public static void Destroy()
        {
            Clear();
            DestroyRoots();
            _visible = false;
        }

        /// <summary>
        /// Deactivates the roots but keeps them and their overlays; the next Tick sees _visible
        /// false and forces a rebuild.
        /// </summary>
        private static void Hide()
        {
            if (_largeRoot != null)
            {
                _largeRoot.gameObject.SetActive(false);
            }

            if (_smallRoot != null)
            {
                _smallRoot.gameObject.SetActive(false);
            }

            _visible = false;
        }

        private static void DestroyRoots()
        {
            if (_largeRoot != null)
            {
                Object.Destroy(_largeRoot.gameObject);
            }

            if (_smallRoot != null)
            {
                Object.Destroy(_smallRoot.gameObject);
            }

            _largeRoot = null;
            _smallRoot = null;
        }

        // Clipped to the map image by a RectMask2D.
        private static RectTransform CreateRoot(RectTransform mapImage)
        {
            var go = new GameObject("HomeBubbleCoverage", typeof(RectTransform), typeof(RectMask2D));
            // Created inactive; Tick activates only the root that matches the current map mode.
            go.SetActive(false);
            var root = (RectTransform)go.transform;
            root.SetParent(mapImage, false);
            // As first sibling the coverage is drawn before the map image's other children, so it
            // sits beneath them.
            root.SetAsFirstSibling();
            // Zero offsets with anchors at both corners stretch the root over the whole map image.
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            return root;
        }

        /// <summary>
        /// With force false, a matching signature leaves the existing overlays as they are.
        /// </summary>
        private static void Refresh(bool force)
        {
            Circles.Clear();
            foreach (HomeBubbleZone bubble in HomeBubbleZone.Instances)
            {
                if (bubble != null && bubble.IsUp)
                {
                    Vector3 centre = bubble.Centre;
                    Circles.Add(new Vector3(centre.x, centre.z, bubble.Radius));
                }
            }

            // With no active bubbles, the signature still differs from one with bubbles, so the
            // old overlays are cleared and none are built.
            int signature = SignatureOf(Circles);
            if (!force && signature == _signature)
            {
                return;
            }

            _signature = signature;
            Clear();
            Color32 color = BubblePrefab.ParseTint();
            // The alpha is overwritten per texel in Build; only the RGB of the tint is used.
            color.a = 255;
            foreach (List<Vector3> group in Groups(Circles))
            {
                Overlays.Add(Build(group, color));
            }
        }

        // Overlapping circles are merged into one group, and each group is drawn as one texture.
        private static List<List<Vector3>> Groups(List<Vector3> circles)
        {
            // Each circle starts labelled with its own index. When two circles overlap, every
            // circle carrying j's label is relabelled to i's, which makes grouping transitive.
            // Example: if A overlaps B and B overlaps C, then at i=0, j=1 B takes label 0, and at
            // i=1, j=2 C takes B's label 0, so all three form one group even though A and C do not
            // touch.
            var parent = new int[circles.Count];
            for (int i = 0; i < parent.Length; i++)
            {
                parent[i] = i;
            }

            for (int i = 0; i < circles.Count; i++)
            {
                for (int j = i + 1; j < circles.Count; j++)
                {
                    Vector3 a = circles[i];
                    Vector3 b = circles[j];
                    // Strict less-than, so circles that only touch stay in separate groups.
                    if (Vector2.Distance(new Vector2(a.x, a.y), new Vector2(b.x, b.y)) < a.z + b.z)
                    {
                        int from = parent[j];
                        int into = parent[i];
                        for (int k = 0; k < parent.Length; k++)
                        {
                            if (parent[k] == from)
                            {
                                parent[k] = into;
                            }
                        }
                    }
                }
            }

            var groups = new Dictionary<int, List<Vector3>>();
            for (int i = 0; i < circles.Count; i++)
            {
                if (!groups.TryGetValue(parent[i], out List<Vector3> group))
                {
                    groups[parent[i]] = group = new List<Vector3>();
                }

                group.Add(circles[i]);
            }

            return new List<List<Vector3>>(groups.Values);
        }

        private static Overlay Build(List<Vector3> circles, Color32 color)
        {
            // Bounds only; nothing reaches beyond a circle.
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (Vector3 circle in circles)
            {
                minX = Mathf.Min(minX, circle.x - circle.z);
                minZ = Mathf.Min(minZ, circle.y - circle.z);
                maxX = Mathf.Max(maxX, circle.x + circle.z);
                maxZ = Mathf.Max(maxZ, circle.y + circle.z);
            }

            // Example: a lone circle of radius 10 spans 20 metres, and 20 / 510 is below 0.5, so
            // the cell is 0.5.
            float cell = Mathf.Max(CellSize, Mathf.Max(maxX - minX, maxZ - minZ) / (MaxTextureSize - 2));
            // One cell of padding on the low side, plus the +1 below, leaves a margin that is
            // never covered. This lets IsEdge draw the outline inside the texture.
            minX -= cell;
            minZ -= cell;
            // Continuing the example: minX is -10.5 and maxX is 10, so width is ceil(20.5 / 0.5) +
            // 1 = 42 texels, covering 21 metres centred on the circle.
            int width = Mathf.CeilToInt((maxX - minX) / cell) + 1;
            int height = Mathf.CeilToInt((maxZ - minZ) / cell) + 1;

            // What the bubbles cover, sampled at the texel centres.
            var mask = new bool[width * height];
            for (int row = 0; row < height; row++)
            {
                float z = minZ + (row + 0.5f) * cell;
                for (int column = 0; column < width; column++)
                {
                    mask[row * width + column] = Covers(circles, minX + (column + 0.5f) * cell, z);
                }
            }

            // Uncovered texels keep the default all-zero Color32 and so are fully transparent.
            var pixels = new Color32[mask.Length];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    int index = row * width + column;
                    if (!mask[index])
                    {
                        continue;
                    }

                    // color is a copy passed by value, so changing its alpha here does not touch
                    // the caller's tint.
                    color.a = IsEdge(mask, width, height, column, row) ? EdgeAlpha : FillAlpha;
                    pixels[index] = color;
                }
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "HomeBubbleCoverage",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(pixels);
            // Apply(false, true) uploads without mipmaps and drops the CPU-side copy of the
            // pixels, since they are not read again.
            texture.Apply(false, true);

            // The centre is the midpoint of the padded texture area, not the midpoint of the
            // circles' bounds.
            float worldWidth = width * cell;
            float worldHeight = height * cell;
            return new Overlay(
                CreateImage(_largeRoot, texture),
                CreateImage(_smallRoot, texture),
                texture,
                minX + worldWidth / 2f,
                minZ + worldHeight / 2f,
                worldWidth,
                worldHeight);
        }

        private static bool Covers(List<Vector3> circles, float x, float z)
        {
            foreach (Vector3 circle in circles)
            {
                float dx = x - circle.x;
                float dz = z - circle.y;
                // Strict comparison, so a point exactly on a circle's rim counts as uncovered.
                if (dx * dx + dz * dz < circle.z * circle.z)
                {
                    return true;
                }
            }

            return false;
        }

        private static RectTransform CreateImage(RectTransform root, Texture2D texture)
        {
            var go = new GameObject("Bubble", typeof(RectTransform), typeof(RawImage));
            var rect = (RectTransform)go.transform;
            rect.SetParent(root, false);
            rect.anchorMin = Vector2.zero;
            // With both anchors at the root's bottom-left and a centred pivot, anchoredPosition in
            // Position places the image's centre relative to the map image's bottom-left corner.
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            RawImage image = go.GetComponent<RawImage>();
            image.texture = texture;
            // Keeps the overlay from taking pointer input away from the map beneath it.
            image.raycastTarget = false;
            return rect;
        }

        // A covered texel is an edge when any texel within EdgeCells of it is uncovered or lies off the texture.
        private static bool IsEdge(bool[] mask, int width, int height, int column, int row)
        {
            for (int dz = -EdgeCells; dz <= EdgeCells; dz++)
            {
                for (int dx = -EdgeCells; dx <= EdgeCells; dx++)
                {
                    // Offsets outside a disc of radius EdgeCells are skipped, so with 2 the check
                    // looks at 13 texels rather than the full 5x5 square.
                    if (dx * dx + dz * dz > EdgeCells * EdgeCells)
                    {
                        continue;
                    }

                    int nx = column + dx;
                    int nz = row + dz;
                    if (nx < 0 || nz < 0 || nx >= width || nz >= height || !mask[nz * width + nx])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static void Position(Minimap map, bool large)
        {
            RawImage view = large ? map.m_mapImageLarge : map.m_mapImageSmall;
            Rect uv = view.uvRect;
            Rect window = view.rectTransform.rect;
            // pixelSize * textureSize * uv.width is the width in metres of the visible part of the
            // map, so scaleX is map-image units per metre. Example: 1000 units showing 2000 metres
            // gives 0.5, so a 21-metre overlay becomes 10.5 units wide.
            float scaleX = window.width / (map.m_pixelSize * map.m_textureSize * uv.width);
            float scaleZ = window.height / (map.m_pixelSize * map.m_textureSize * uv.height);
            foreach (Overlay overlay in Overlays)
            {
                // u and v are in the map texture's UV space; subtracting the visible uvRect origin
                // and dividing by its size turns them into a fraction across the window.
                map.WorldToMapPoint(new Vector3(overlay.CenterX, 0f, overlay.CenterZ), out float u, out float v);
                // Only the active root's images are moved; the other root's images are placed on
                // the call after the mode switches.
                RectTransform rect = large ? overlay.Large : overlay.Small;
                rect.anchoredPosition = new Vector2((u - uv.xMin) / uv.width * window.width,
                                                    (v - uv.yMin) / uv.height * window.height);
                rect.sizeDelta = new Vector2(overlay.Width * scaleX, overlay.Height * scaleZ);
            }
        }

        private static void Clear()
        {
            foreach (Overlay overlay in Overlays)
            {
                // Both images share this one texture, so it is destroyed once per overlay.
                Object.Destroy(overlay.Texture);
                if (overlay.Large != null)
                {
                    Object.Destroy(overlay.Large.gameObject);
                }

                if (overlay.Small != null)
                {
                    Object.Destroy(overlay.Small.gameObject);
                }
            }

            Overlays.Clear();
        }

        private static int SignatureOf(List<Vector3> circles)
        {
            // The tint's hash is included so a tint change rebuilds. Coordinates are rounded to
            // half metres, so smaller moves do not change the signature. int arithmetic wraps on
            // overflow, which C# allows by default.
            int signature = circles.Count * 31 + BubbleConfig.Tint.Value.GetHashCode();
            foreach (Vector3 circle in circles)
            {
                signature = signature * 31 + Mathf.RoundToInt(circle.x * 2f);
                signature = signature * 31 + Mathf.RoundToInt(circle.y * 2f);
                signature = signature * 31 + Mathf.RoundToInt(circle.z * 2f);
            }

            return signature;
        }

        /// <summary>
        /// Immutable record of one group: its images on both maps, the shared texture, and the
        /// world centre and size that Position needs.
        /// </summary>
        private sealed class Overlay
        {
            public Overlay(RectTransform large, RectTransform small, Texture2D texture,
                float centerX, float centerZ, float width, float height)
            {
                Large = large;
                Small = small;
                Texture = texture;
                CenterX = centerX;
                CenterZ = centerZ;
                Width = width;
                Height = height;
            }

            public RectTransform Large { get; }
            public RectTransform Small { get; }
            public Texture2D Texture { get; }
            public float CenterX { get; }
            public float CenterZ { get; }
            public float Width { get; }
            public float Height { get; }
        }
    }
}
