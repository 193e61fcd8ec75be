/*
 * Clips the meshes of a sliding leaf against a jamb plane, a fixed x value in the local frame of a
 * given space transform, so the part of the leaf that has slid past the jamb is hidden. TryCreate
 * copies each readable child mesh's geometry and attributes and pairs it with an empty dynamic
 * working mesh. Apply, called whenever the leaf has moved, stores each vertex's signed distance to
 * the plane and switches each MeshFilter between the original, an emptied working mesh and a
 * freshly clipped one. BuildClipped, ClipTriangle, AppendEdge, Emit and EmitLerp rebuild the clip
 * through shared output buffers, reading the distances Apply just stored. Restore puts the
 * originals back; Dispose does so and destroys the working meshes, after which Apply does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZENRIRIX.Compatibility
{
    internal sealed class SlidingLeafJambClipper
    {
        /// <summary>
        /// Tolerance on the kept side: a vertex counts as kept while its distance is at least
        /// -0.0005, so vertices on the plane or a hair past it are not clipped. With outwardSign 1
        /// and jambX 0.5, x = 0.5004 gives distance -0.0004 and is kept; x = 0.6 gives -0.1 and is
        /// clipped.
        /// </summary>
        private const float KeepEpsilon = 0.0005f;

        private readonly Transform _space;
        /// <summary>
        /// Either 1 or -1 after TryCreate; it picks the kept side: with 1, points with x below
        /// jambX get positive distance, with -1 points above it do.
        /// </summary>
        private readonly float _outwardSign;
        private readonly float _jambX;
        private readonly List<LeafMesh> _meshes;
        private bool _disposed;

        /// <summary>
        /// Output buffers reused by every BuildClipped call. Emit and EmitLerp add to an attribute
        /// list only when the leaf has that channel, so each list in use stays index-aligned with
        /// _outVertices.
        /// </summary>
        private readonly List<Vector3> _outVertices = new List<Vector3>();
        private readonly List<Vector3> _outNormals = new List<Vector3>();
        private readonly List<Vector4> _outTangents = new List<Vector4>();
        private readonly List<Vector2> _outUv = new List<Vector2>();
        private readonly List<Vector2> _outUv2 = new List<Vector2>();
        private readonly List<Color32> _outColors = new List<Color32>();
        /// <summary>
        /// Triangle indices for the submesh being rebuilt; cleared and copied out once per submesh.
        /// </summary>
        private readonly List<int> _outIndices = new List<int>();
        /// <summary>
        /// Corner slots for one clipped triangle; clipping a triangle against a single plane yields
        /// at most four corners.
        /// </summary>
        private readonly int[] _polygon = new int[4];

        private sealed class LeafMesh
        {
            internal MeshFilter Filter;
            internal Mesh Source;
            internal Mesh Working;
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector4[] Tangents;
            internal Vector2[] Uv;
            internal Vector2[] Uv2;
            internal Color32[] Colors;
            internal int[][] SubMeshes;
            /// <summary>
            /// Signed distance of each vertex to the jamb plane from the latest Apply; ClipTriangle
            /// and AppendEdge read these, so they hold only for the leaf position Apply last
            /// measured.
            /// </summary>
            internal float[] Distances;
            /// <summary>
            /// Whether the filter currently holds Source; ShowSource and ShowWorking check it so
            /// sharedMesh is only reassigned when the choice changes.
            /// </summary>
            internal bool ShowingSource;
        }

        private SlidingLeafJambClipper(
            Transform space,
            float outwardSign,
            float jambX,
            List<LeafMesh> meshes)
        {
            _space = space;
            _outwardSign = outwardSign;
            _jambX = jambX;
            _meshes = meshes;
        }

        /// <summary>
        ///     Builds a clipper for one leaf: a working copy for every readable child mesh. Meshes that cannot be
        ///     read are skipped. Returns null, and reports why through `failure`, when no usable mesh is found.
        /// </summary>
        internal static SlidingLeafJambClipper TryCreate(Transform leaf, Transform space, float outwardSign, float jambX, out string failure)
        {
            failure = null;
            if (leaf == null || space == null)
            {
                failure = "missing leaf or gate space";
                return null;
            }

            // Any non-negative sign, zero included, becomes 1.
            outwardSign = outwardSign < 0f ? -1f : 1f;
            var meshes = new List<LeafMesh>();
            var filters = leaf.GetComponentsInChildren<MeshFilter>(true);
            for (var i = 0; i < filters.Length; i++)
            {
                var filter = filters[i];
                Mesh source = filter != null ? filter.sharedMesh : null;
                if (source == null || source.vertexCount == 0)
                {
                    continue;
                }

                // An unreadable mesh is skipped but its name is kept in failure; if another mesh
                // succeeds, failure is cleared below, so the skip is not reported.
                if (!source.isReadable)
                {
                    failure = "mesh '" + source.name + "' is not readable";
                    continue;
                }

                var vertices = source.vertices;
                var vertexCount = vertices.Length;
                var subMeshCount = source.subMeshCount;
                var submeshes = new int[subMeshCount][];
                for (var submesh = 0; submesh < subMeshCount; submesh++)
                {
                    // Index lists are kept per submesh so each clipped triangle stays in its
                    // original submesh.
                    submeshes[submesh] = source.GetTriangles(submesh);
                }

                // 32-bit indices because vertices are emitted unwelded, three new ones per kept
                // triangle, so a clipped copy can pass the 65535 limit of 16-bit indices even when
                // the source did not.
                var working = new Mesh { name = source.name + "_JambClipped", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                working.MarkDynamic();
                meshes.Add(new LeafMesh
                {
                    Filter = filter,
                    Source = source,
                    Working = working,
                    Vertices = vertices,
                    Normals = SizedOrNull(source.normals, vertexCount),
                    Tangents = SizedOrNull(source.tangents, vertexCount),
                    Uv = SizedOrNull(source.uv, vertexCount),
                    Uv2 = SizedOrNull(source.uv2, vertexCount),
                    Colors = SizedOrNull(source.colors32, vertexCount),
                    SubMeshes = submeshes,
                    Distances = new float[vertexCount],
                    ShowingSource = true,
                });
            }

            if (meshes.Count == 0)
            {
                if (failure == null)
                {
                    failure = "no mesh filters under the leaf";
                }

                return null;
            }

            // Clears any unreadable-mesh message left by the loop, since at least one mesh is
            // usable.
            failure = null;
            return new SlidingLeafJambClipper(space, outwardSign, jambX, meshes);
        }

        /// <summary>
        ///     Measures every vertex against the jamb plane for the leaf's current position, then shows the original
        ///     mesh when nothing is outside, an empty working mesh when nothing is inside, or rebuilds the clip.
        /// </summary>
        internal void Apply()
        {
            if (_disposed || _space == null)
            {
                return;
            }

            var spaceToLocal = _space.worldToLocalMatrix;
            for (var m = 0; m < _meshes.Count; m++)
            {
                var leaf = _meshes[m];
                if (leaf.Filter == null || leaf.Working == null)
                {
                    continue;
                }

                // Leaf-local to world to space-local, recomputed each call because the leaf moves.
                // Only the first row is used below, since the plane test needs nothing but x.
                Matrix4x4 toSpace = spaceToLocal * leaf.Filter.transform.localToWorldMatrix;
                var vertices = leaf.Vertices;
                var distances = leaf.Distances;
                var anyOutside = false;
                var anyInside = false;
                for (var i = 0; i < vertices.Length; i++)
                {
                    var v = vertices[i];
                    var x = toSpace.m00 * v.x + toSpace.m01 * v.y + toSpace.m02 * v.z + toSpace.m03;
                    // Positive on the kept side of the jamb, negative past it, in the space
                    // transform's units.
                    var distance = _outwardSign * (_jambX - x);
                    distances[i] = distance;
                    if (distance >= -KeepEpsilon)
                    {
                        anyInside = true;
                    }
                    else
                    {
                        anyOutside = true;
                    }
                }

                // No vertex past the jamb: the untouched original is shown and no rebuild is done.
                if (!anyOutside)
                {
                    ShowSource(leaf);
                }
                else if (!anyInside)
                {
                    // Every vertex past the jamb: an emptied working mesh hides the whole piece.
                    leaf.Working.Clear();
                    ShowWorking(leaf);
                }
                else
                {
                    // Relies on the distances the loop above just filled for this leaf.
                    BuildClipped(leaf);
                    ShowWorking(leaf);
                }
            }
        }

        internal void Restore()
        {
            for (var i = 0; i < _meshes.Count; i++)
            {
                ShowSource(_meshes[i]);
            }
        }

        internal void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Originals go back onto the filters before the working meshes are destroyed, so no
            // filter is left pointing at a destroyed mesh.
            Restore();
            for (var i = 0; i < _meshes.Count; i++)
            {
                if (_meshes[i].Working != null)
                {
                    Object.Destroy(_meshes[i].Working);
                }

                _meshes[i].Working = null;
            }
        }

        private static void ShowSource(LeafMesh leaf)
        {
            if (leaf.ShowingSource || leaf.Filter == null)
            {
                return;
            }

            leaf.Filter.sharedMesh = leaf.Source;
            leaf.ShowingSource = true;
        }

        private static void ShowWorking(LeafMesh leaf)
        {
            if (!leaf.ShowingSource || leaf.Filter == null)
            {
                return;
            }

            leaf.Filter.sharedMesh = leaf.Working;
            leaf.ShowingSource = false;
        }

        /// <summary>
        ///     Rebuilds the working mesh: every kept triangle passes through with its original attributes, every
        ///     straddling triangle is clipped against the plane with all attributes interpolated, and submesh
        ///     membership is preserved. Vertices are not welded.
        /// </summary>
        private void BuildClipped(LeafMesh leaf)
        {
            _outVertices.Clear();
            _outNormals.Clear();
            _outTangents.Clear();
            _outUv.Clear();
            _outUv2.Clear();
            _outColors.Clear();

            var mesh = leaf.Working;
            mesh.Clear();
            var subMeshCount = leaf.SubMeshes.Length;
            // The vertex buffers are shared across submeshes, so each index list points into one
            // combined vertex array.
            var perSubmesh = new List<int>[subMeshCount];
            for (var submesh = 0; submesh < subMeshCount; submesh++)
            {
                _outIndices.Clear();
                var triangles = leaf.SubMeshes[submesh];
                // Reads whole triangles only; a trailing partial triple is ignored.
                for (var t = 0; t + 2 < triangles.Length; t += 3)
                {
                    ClipTriangle(leaf, triangles[t], triangles[t + 1], triangles[t + 2]);
                }

                perSubmesh[submesh] = new List<int>(_outIndices);
            }

            // Vertices go in before the triangles so the indices set below refer to existing
            // vertices. Channels the source lacked stay unset.
            mesh.SetVertices(_outVertices);
            if (leaf.Normals != null)
            {
                mesh.SetNormals(_outNormals);
            }

            if (leaf.Tangents != null)
            {
                mesh.SetTangents(_outTangents);
            }

            if (leaf.Uv != null)
            {
                mesh.SetUVs(0, _outUv);
            }

            if (leaf.Uv2 != null)
            {
                mesh.SetUVs(1, _outUv2);
            }

            if (leaf.Colors != null)
            {
                mesh.SetColors(_outColors);
            }

            // The submesh count is set before the per-submesh triangles are assigned.
            mesh.subMeshCount = subMeshCount;
            for (var submesh = 0; submesh < subMeshCount; submesh++)
            {
                // Bounds are not computed per submesh here; RecalculateBounds does it once after
                // all submeshes are set.
                mesh.SetTriangles(perSubmesh[submesh], submesh, false);
            }

            mesh.RecalculateBounds();
        }

        private void ClipTriangle(LeafMesh leaf, int a, int b, int c)
        {
            var distances = leaf.Distances;
            var aIn = distances[a] >= -KeepEpsilon;
            var bIn = distances[b] >= -KeepEpsilon;
            var cIn = distances[c] >= -KeepEpsilon;
            if (aIn && bIn && cIn)
            {
                // Whole triangle on the kept side: the vertices are re-emitted unwelded with every attribute, so UVs,
                // normals and tangents stay numerically identical to the source.
                var ia = Emit(leaf, a);
                var ib = Emit(leaf, b);
                var ic = Emit(leaf, c);
                _outIndices.Add(ia);
                _outIndices.Add(ib);
                _outIndices.Add(ic);
                return;
            }

            // Triangle wholly past the jamb: nothing is emitted.
            if (!aIn && !bIn && !cIn)
            {
                return;
            }

            // Straddling triangle: Sutherland-Hodgman against a plane has at most four corners. Each kept edge start
            // contributes its vertex and each crossing contributes one interpolated entry.
            var corners = 0;
            // Edges are walked a, b, c, a so the polygon keeps the source winding. Example: a and
            // b kept, c past: a, then b plus the b-c crossing, then the c-a crossing, four
            // corners; the fan below emits (p0,p1,p2) and (p0,p2,p3). One kept vertex gives three
            // corners and one triangle.
            AppendEdge(leaf, a, b, aIn, bIn, ref corners);
            AppendEdge(leaf, b, c, bIn, cIn, ref corners);
            AppendEdge(leaf, c, a, cIn, aIn, ref corners);
            for (var n = 1; n + 1 < corners; n++)
            {
                _outIndices.Add(_polygon[0]);
                _outIndices.Add(_polygon[n]);
                _outIndices.Add(_polygon[n + 1]);
            }
        }

        private void AppendEdge(LeafMesh leaf, int from, int to, bool fromIn, bool toIn, ref int corners)
        {
            if (fromIn)
            {
                // Only the start of a kept edge is emitted here; its end is emitted as the start
                // of the next edge, so no kept vertex is added twice within one triangle.
                _polygon[corners++] = Emit(leaf, from);
            }

            if (fromIn == toIn)
            {
                return;
            }

            var df = leaf.Distances[from];
            var dt = leaf.Distances[to];
            // Distances within the keep tolerance can put t slightly outside [0, 1]; the clamp keeps it on the edge.
            var denominator = df - dt;
            // t is where the distance reaches zero along the edge: df = 0.2 and dt = -0.2 give t =
            // 0.2 / 0.4 = 0.5, the midpoint. A near-zero denominator means nearly equal distances
            // and falls back to the midpoint.
            var t = Mathf.Abs(denominator) > 1e-9f ? Mathf.Clamp01(df / denominator) : 0.5f;
            _polygon[corners++] = EmitLerp(leaf, from, to, t);
        }

        /// <summary>
        /// Appends a fresh copy of the source vertex with every channel in use and returns its new
        /// slot; no earlier copy is looked up.
        /// </summary>
        private int Emit(LeafMesh leaf, int index)
        {
            var slot = _outVertices.Count;
            _outVertices.Add(leaf.Vertices[index]);
            if (leaf.Normals != null)
            {
                _outNormals.Add(leaf.Normals[index]);
            }

            if (leaf.Tangents != null)
            {
                _outTangents.Add(leaf.Tangents[index]);
            }

            if (leaf.Uv != null)
            {
                _outUv.Add(leaf.Uv[index]);
            }

            if (leaf.Uv2 != null)
            {
                _outUv2.Add(leaf.Uv2[index]);
            }

            if (leaf.Colors != null)
            {
                _outColors.Add(leaf.Colors[index]);
            }

            return slot;
        }

        private int EmitLerp(LeafMesh leaf, int from, int to, float t)
        {
            var slot = _outVertices.Count;
            _outVertices.Add(Vector3.LerpUnclamped(leaf.Vertices[from], leaf.Vertices[to], t));
            if (leaf.Normals != null)
            {
                var normal = Vector3.LerpUnclamped(leaf.Normals[from], leaf.Normals[to], t);
                // Interpolated normals are renormalized; if opposite normals cancel to near zero,
                // the from vertex's normal is used.
                _outNormals.Add(normal.sqrMagnitude > 1e-12f ? normal.normalized : leaf.Normals[from]);
            }

            if (leaf.Tangents != null)
            {
                var tangent = Vector4.LerpUnclamped(leaf.Tangents[from], leaf.Tangents[to], t);
                // The w sign is taken from the from vertex rather than interpolated, so it keeps a
                // source value instead of landing between two signs.
                tangent.w = leaf.Tangents[from].w;
                _outTangents.Add(tangent);
            }

            if (leaf.Uv != null)
            {
                _outUv.Add(Vector2.LerpUnclamped(leaf.Uv[from], leaf.Uv[to], t));
            }

            if (leaf.Uv2 != null)
            {
                _outUv2.Add(Vector2.LerpUnclamped(leaf.Uv2[from], leaf.Uv2[to], t));
            }

            if (leaf.Colors != null)
            {
                // t is already in [0, 1] from AppendEdge, so the clamping in Color32.Lerp changes
                // nothing here.
                _outColors.Add(Color32.Lerp(leaf.Colors[from], leaf.Colors[to], t));
            }

            return slot;
        }

        /// <summary>
        /// Drops an attribute array whose length does not match the vertex count, empty ones
        /// included, so that channel is neither copied nor written to the working mesh.
        /// </summary>
        private static T[] SizedOrNull<T>(T[] array, int expectedLength)
        {
            return array != null && array.Length == expectedLength ? array : null;
        }
    }
}
