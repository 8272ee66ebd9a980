/*
 * Builds a target mesh that holds only the parts of a source mesh lying on the negative side of
 * every given plane, copying every vertex attribute the source has. Source data are read once per
 * mesh and cached, and an unreadable mesh is replaced by a UV sphere built from its bounds. Build
 * resets the static output buffers, then clips each triangle. MapSource copies each source vertex
 * into the output lazily, and EdgeVertex adds vertices where edges cross a plane, sharing them
 * between neighbouring triangles. All scratch state is static, so Build calls must not overlap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HomeBubble.Bubble
{
    /// <summary>
    /// Clips the field mesh against planes, keeping what lies behind each of them. Falls back to a generated
    /// sphere when the mesh is not readable.
    /// </summary>
    internal static class FieldClipper
    {
        /// <summary>
        /// Cached attribute arrays for one mesh; a null array means the mesh has no such attribute.
        /// </summary>
        private sealed class Source
        {
            public Vector3[] Positions;
            public Vector3[] Normals;
            public Vector4[] Tangents;
            public Color[] Colors;
            public Vector2[] Uv0;
            public Vector2[] Uv1;
            public int[][] SubMeshes;
            public Bounds Bounds;
        }

        /// <summary>
        /// Keyed by the mesh itself, so each mesh's arrays are read or generated once.
        /// </summary>
        private static readonly Dictionary<Mesh, Source> Sources = new Dictionary<Mesh, Source>();
        private static readonly List<Vector3> OutPositions = new List<Vector3>();
        private static readonly List<Vector3> OutNormals = new List<Vector3>();
        private static readonly List<Vector4> OutTangents = new List<Vector4>();
        private static readonly List<Color> OutColors = new List<Color>();
        private static readonly List<Vector2> OutUv0 = new List<Vector2>();
        private static readonly List<Vector2> OutUv1 = new List<Vector2>();
        private static readonly List<int> OutIndices = new List<int>();
        /// <summary>
        /// Maps a cut index and an ordered edge to the output vertex made where that edge crosses
        /// that cut.
        /// </summary>
        private static readonly Dictionary<long, int> EdgeVertices = new Dictionary<long, int>();
        /// <summary>
        /// Working polygon and scratch buffer, swapped after each cut so clipping allocates
        /// nothing.
        /// </summary>
        private static List<int> _polygon = new List<int>();
        private static List<int> _clipped = new List<int>();
        /// <summary>
        /// Output index for each source vertex, or -1 if it hasn't been copied yet; the array only
        /// grows.
        /// </summary>
        private static int[] _sourceToOut = System.Array.Empty<int>();

        public static void Build(Mesh mesh, List<Plane> cuts, Mesh target)
        {
            Source source = GetSource(mesh);
            OutPositions.Clear();
            OutNormals.Clear();
            OutTangents.Clear();
            OutColors.Clear();
            OutUv0.Clear();
            OutUv1.Clear();
            EdgeVertices.Clear();
            // Reset once per Build, so a source vertex is copied once and shared by all triangles
            // and submeshes.
            if (_sourceToOut.Length < source.Positions.Length)
            {
                _sourceToOut = new int[source.Positions.Length];
            }

            for (int i = 0; i < source.Positions.Length; i++)
            {
                _sourceToOut[i] = -1;
            }

            target.Clear();
            // 32-bit indices, because new edge vertices can push the count past the 16-bit limit.
            target.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            int[][] subMeshes = new int[source.SubMeshes.Length][];
            for (int m = 0; m < source.SubMeshes.Length; m++)
            {
                OutIndices.Clear();
                int[] triangles = source.SubMeshes[m];
                // Reads whole triangles only; any trailing indices that don't make a full triangle
                // are ignored.
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    ClipTriangle(source, triangles[t], triangles[t + 1], triangles[t + 2], cuts);
                }

                subMeshes[m] = OutIndices.ToArray();
            }

            // Each attribute list was filled in step with OutPositions, so the lengths match.
            target.SetVertices(OutPositions);
            if (source.Normals != null)
            {
                target.SetNormals(OutNormals);
            }

            if (source.Tangents != null)
            {
                target.SetTangents(OutTangents);
            }

            if (source.Colors != null)
            {
                target.SetColors(OutColors);
            }

            if (source.Uv0 != null)
            {
                target.SetUVs(0, OutUv0);
            }

            if (source.Uv1 != null)
            {
                target.SetUVs(1, OutUv1);
            }

            target.subMeshCount = subMeshes.Length;
            for (int m = 0; m < subMeshes.Length; m++)
            {
                target.SetTriangles(subMeshes[m], m, false);
            }

            // Copies the source bounds instead of recomputing them, and SetTriangles was told not
            // to calculate bounds, so the clipped mesh keeps the full mesh's bounds.
            target.bounds = source.Bounds;
        }

        /// <summary>Clips one triangle against every cut in turn, keeping the part on each plane's negative side,
        /// and fans the remaining polygon into triangles.</summary>
        private static void ClipTriangle(Source source, int a, int b, int c, List<Plane> cuts)
        {
            _polygon.Clear();
            _polygon.Add(MapSource(source, a));
            _polygon.Add(MapSource(source, b));
            _polygon.Add(MapSource(source, c));
            // Clipping stops early once the polygon has fewer than three corners, leaving no
            // triangles for it.
            for (int cut = 0; cut < cuts.Count && _polygon.Count >= 3; cut++)
            {
                Plane plane = cuts[cut];
                _clipped.Clear();
                int previous = _polygon[_polygon.Count - 1];
                // Walks each edge from the last corner back to the first, so the closing edge is
                // tested too.
                float previousDistance = plane.GetDistanceToPoint(OutPositions[previous]);
                foreach (int current in _polygon)
                {
                    float currentDistance = plane.GetDistanceToPoint(OutPositions[current]);
                    // A point lying exactly on the plane counts as kept.
                    bool currentInside = currentDistance <= 0f;
                    bool previousInside = previousDistance <= 0f;
                    if (currentInside != previousInside)
                    {
                        // Each edge that crosses the plane gets a new vertex, placed before the
                        // kept corner so the winding order is preserved.
                        _clipped.Add(EdgeVertex(previous, previousDistance, current, currentDistance, cut));
                    }

                    if (currentInside)
                    {
                        _clipped.Add(current);
                    }

                    previous = current;
                    previousDistance = currentDistance;
                }

                (_polygon, _clipped) = (_clipped, _polygon);
            }

            // Clipping a convex polygon by a plane keeps it convex, so a fan from the first corner
            // triangulates it. For example, a triangle cut once into a quad yields two triangles.
            for (int i = 1; i + 1 < _polygon.Count; i++)
            {
                OutIndices.Add(_polygon[0]);
                OutIndices.Add(_polygon[i]);
                OutIndices.Add(_polygon[i + 1]);
            }
        }

        private static int MapSource(Source source, int index)
        {
            // Returns the existing copy when the vertex has already been used by another triangle.
            int copy = _sourceToOut[index];
            if (copy >= 0)
            {
                return copy;
            }

            // Each attribute is appended only when the source has it, keeping every list in step
            // with OutPositions.
            copy = OutPositions.Count;
            OutPositions.Add(source.Positions[index]);
            if (source.Normals != null)
            {
                OutNormals.Add(source.Normals[index]);
            }

            if (source.Tangents != null)
            {
                OutTangents.Add(source.Tangents[index]);
            }

            if (source.Colors != null)
            {
                OutColors.Add(source.Colors[index]);
            }

            if (source.Uv0 != null)
            {
                OutUv0.Add(source.Uv0[index]);
            }

            if (source.Uv1 != null)
            {
                OutUv1.Add(source.Uv1[index]);
            }

            _sourceToOut[index] = copy;
            return copy;
        }

        private static int EdgeVertex(int i, float di, int j, float dj, int cut)
        {
            // Orders the edge by index so the two triangles sharing it, which walk it in opposite
            // directions, build the same key and reuse one vertex.
            if (j < i)
            {
                (i, j) = (j, i);
                (di, dj) = (dj, di);
            }

            // Keys stay distinct while vertex indices fit in 24 bits.
            long key = ((long)cut << 48) ^ ((long)i << 24) ^ j;
            if (EdgeVertices.TryGetValue(key, out int vertex))
            {
                return vertex;
            }

            // The signed distances have opposite signs here, so t lies between 0 and 1. For
            // example, di = 0.3 and dj = −0.1 give 0.3 / 0.4 = 0.75 of the way from i toward j.
            float t = di / (di - dj);
            vertex = OutPositions.Count;
            OutPositions.Add(Vector3.LerpUnclamped(OutPositions[i], OutPositions[j], t));
            // A non-empty list shows the source has this attribute, because MapSource has already
            // added the triangle's corners.
            if (OutNormals.Count > 0)
            {
                OutNormals.Add(Vector3.LerpUnclamped(OutNormals[i], OutNormals[j], t).normalized);
            }

            if (OutTangents.Count > 0)
            {
                // The direction is interpolated and renormalized, while w (the handedness sign) is
                // taken from the lower-indexed end.
                Vector4 a = OutTangents[i];
                Vector3 b = Vector3.LerpUnclamped(a, OutTangents[j], t).normalized;
                OutTangents.Add(new Vector4(b.x, b.y, b.z, a.w));
            }

            if (OutColors.Count > 0)
            {
                OutColors.Add(Color.LerpUnclamped(OutColors[i], OutColors[j], t));
            }

            if (OutUv0.Count > 0)
            {
                OutUv0.Add(Vector2.LerpUnclamped(OutUv0[i], OutUv0[j], t));
            }

            if (OutUv1.Count > 0)
            {
                OutUv1.Add(Vector2.LerpUnclamped(OutUv1[i], OutUv1[j], t));
            }

            EdgeVertices[key] = vertex;
            return vertex;
        }

        private static Source GetSource(Mesh mesh)
        {
            if (Sources.TryGetValue(mesh, out Source source))
            {
                return source;
            }

            // Unreadable meshes can't return vertex data on the CPU, so a replacement is
            // generated.
            if (mesh.isReadable)
            {
                source = new Source
                {
                    Positions = mesh.vertices,
                    Normals = NullIfEmpty(mesh.normals),
                    Tangents = NullIfEmpty(mesh.tangents),
                    Colors = NullIfEmpty(mesh.colors),
                    Uv0 = NullIfEmpty(mesh.uv),
                    Uv1 = NullIfEmpty(mesh.uv2),
                    SubMeshes = new int[mesh.subMeshCount][],
                    Bounds = mesh.bounds
                };
                for (int i = 0; i < mesh.subMeshCount; i++)
                {
                    source.SubMeshes[i] = mesh.GetTriangles(i);
                }
            }
            else
            {
                HomeBubblePlugin.Log.LogInfo($"The force field mesh '{mesh.name}' is not readable; overlapping bubbles use a generated sphere.");
                // The replacement sphere keeps the submesh count, so the materials still line up.
                source = BuildSphere(mesh.bounds, mesh.subMeshCount);
            }

            Sources[mesh] = source;
            return source;
        }

        private static T[] NullIfEmpty<T>(T[] values)
        {
            // A missing attribute can come back as an empty array; turning it into null lets the
            // null checks mean absent.
            return values == null || values.Length == 0 ? null : values;
        }

        private static Source BuildSphere(Bounds bounds, int subMeshCount)
        {
            const int rings = 40;
            const int sectors = 64;
            // The radius is taken from the x extent of the bounds alone.
            float radius = bounds.extents.x;
            Vector3 centre = bounds.center;
            // 41 rings × 65 sectors gives 2665 vertices; the last sector repeats the first so UVs
            // can wrap across the seam.
            var positions = new Vector3[(rings + 1) * (sectors + 1)];
            var normals = new Vector3[positions.Length];
            var uv = new Vector2[positions.Length];
            for (int ring = 0; ring <= rings; ring++)
            {
                float phi = ring / (float)rings * Mathf.PI;
                for (int sector = 0; sector <= sectors; sector++)
                {
                    // phi runs from the top pole (+y) at 0 to the bottom at π, and theta runs once
                    // around the y axis.
                    float theta = sector / (float)sectors * 2f * Mathf.PI;
                    Vector3 normal = new(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                    int index = ring * (sectors + 1) + sector;
                    positions[index] = centre + normal * radius;
                    normals[index] = normal;
                    // V is 1 at the top pole and 0 at the bottom.
                    uv[index] = new Vector2(sector / (float)sectors, 1f - ring / (float)rings);
                }
            }

            var triangles = new List<int>();
            for (int ring = 0; ring < rings; ring++)
            {
                for (int sector = 0; sector < sectors; sector++)
                {
                    // Each ring and sector cell gives two triangles, 40 × 64 × 2 = 5120 in all;
                    // cells at the poles collapse to degenerate triangles.
                    int a = ring * (sectors + 1) + sector;
                    int b = a + sectors + 1;
                    triangles.Add(a);
                    triangles.Add(a + 1);
                    triangles.Add(b);
                    triangles.Add(a + 1);
                    triangles.Add(b + 1);
                    triangles.Add(b);
                }
            }

            // At least one submesh is made, and every submesh shares the same index array.
            var subMeshes = new int[Mathf.Max(1, subMeshCount)][];
            int[] shared = triangles.ToArray();
            for (int i = 0; i < subMeshes.Length; i++)
            {
                subMeshes[i] = shared;
            }

            return new Source { Positions = positions, Normals = normals, Uv0 = uv, SubMeshes = subMeshes, Bounds = bounds };
        }
    }
}
