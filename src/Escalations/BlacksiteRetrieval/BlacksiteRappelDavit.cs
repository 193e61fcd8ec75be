/*
 * Builds a rappel davit for the ship out of generated meshes, once per ship, and renders it with
 * materials taken from the ship. Create returns any davit already among the ship's children;
 * otherwise it adds one and runs Build. Build gathers boxes, beams and cylinders into three Parts
 * buckets: frame, pulley and fasteners, and painted tip. AddMesh turns each bucket into a mesh on
 * its own child renderer. The component keeps every mesh it made so that OnDestroy can free them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteRappelDavit : MonoBehaviour
    {
        /// <summary>
        /// Build uses only the x and z of this ship-local point; each part sets its own height.
        /// </summary>
        internal static readonly Vector3 Mount = new Vector3(1.8f, -0.125f, 11.15f);
        /// <summary>
        /// Target for the tip of the arm, 2.5 m straight above the top of the rappel cable.
        /// </summary>
        internal static readonly Vector3 CableAnchor =
            BlacksiteRappelGeometry.CableTopLocal + Vector3.up * 2.5f;
        /// <summary>
        /// Parts measure UVs in metres, and Mesh multiplies them by this value so the texture tiles
        /// the same way on every part.
        /// </summary>
        internal const float TextureUvPerMetre = 0.69f;
        private readonly List<Mesh> _meshes = new List<Mesh>();

        /// <summary>
        /// Collects geometry without sharing vertices: each quad and triangle gets its own, so
        /// RecalculateNormals gives flat normals per face.
        /// </summary>
        private sealed class Parts
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();
            /// <summary>
            /// Corners are given in order around the face. u runs along a→b and v along b→c, in
            /// metres, and the quad is split into triangles (a,b,c) and (a,c,d).
            /// </summary>
            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int i = _vertices.Count;
                _vertices.AddRange(new[] { a, b, c, d });
                float w = Vector3.Distance(a, b), h = Vector3.Distance(b, c);
                _uv.AddRange(new[] { Vector2.zero, new Vector2(w, 0), new Vector2(w, h), new Vector2(0, h) });
                _triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            private void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                int i = _vertices.Count;
                _vertices.AddRange(new[] { a, b, c });
                _uv.AddRange(new[] { Vector2.zero, new Vector2(Vector3.Distance(a, b), 0), new Vector2(0, Vector3.Distance(a, c)) });
                _triangles.AddRange(new[] { i, i + 1, i + 2 });
            }
            internal void Box(Vector3 center, Vector3 size) { Box(center, size, Quaternion.identity); }
            internal void Box(Vector3 center, Vector3 size, Quaternion rotation)
            {
                // Half-extent axes after rotation; the six quads below are the faces at +forward,
                // -forward, +right, -right, +up and -up.
                Vector3 right = rotation * Vector3.right * size.x * 0.5f, up = rotation * Vector3.up * size.y * 0.5f, forward = rotation * Vector3.forward * size.z * 0.5f;
                Quad(center - right - up + forward, center + right - up + forward, center + right + up + forward, center - right + up + forward);
                Quad(center + right - up - forward, center - right - up - forward, center - right + up - forward, center + right + up - forward);
                Quad(center + right - up + forward, center + right - up - forward, center + right + up - forward, center + right + up + forward);
                Quad(center - right - up - forward, center - right - up + forward, center - right + up + forward, center - right + up - forward);
                Quad(center - right + up + forward, center + right + up + forward, center + right + up - forward, center - right + up - forward);
                Quad(center - right - up - forward, center + right - up - forward, center + right - up + forward, center - right - up + forward);
            }
            internal void Beam(Vector3 from, Vector3 to, float width, float depth)
            {
                // The box's local z runs from one end point to the other, and its length is their
                // distance; width lies along the box's x and depth along its y.
                Box((from + to) * 0.5f, new Vector3(width, depth, Vector3.Distance(from, to)), Quaternion.LookRotation(to - from));
            }
            internal void Cylinder(Vector3 center, Vector3 axis, float radius, float length, int sides)
            {
                // Each side adds a wall quad and one triangle on each end cap, 10 vertices per
                // side. The axis is normalised for the length, but its direction sets the
                // rotation.
                Quaternion rotation = Quaternion.FromToRotation(Vector3.forward, axis);
                Vector3 end = axis.normalized * length * 0.5f;
                for (int i = 0; i < sides; i++)
                {
                    float a = i * Mathf.PI * 2f / sides, b = (i + 1) * Mathf.PI * 2f / sides;
                    Vector3 p0 = rotation * new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * radius;
                    Vector3 p1 = rotation * new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0) * radius;
                    Quad(center + p0 - end, center + p1 - end, center + p1 + end, center + p0 + end);
                    Triangle(center - end, center + p1 - end, center + p0 - end);
                    Triangle(center + end, center + p0 + end, center + p1 + end);
                }
            }
            internal Mesh Mesh(string name)
            {
                var mesh = new Mesh { name = "BlacksiteDavit_" + name };
                // Scales the stored UVs in place before they are uploaded.
                for (int i = 0; i < _uv.Count; i++) _uv[i] *= TextureUvPerMetre;
                mesh.SetVertices(_vertices); mesh.SetUVs(0, _uv); mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
                return mesh;
            }
        }

        internal static BlacksiteRappelDavit Create(Transform ship)
        {
            // Inactive children are included, so a davit that was hidden earlier is reused rather
            // than duplicated.
            BlacksiteRappelDavit existing = ship.GetComponentInChildren<BlacksiteRappelDavit>(true);
            if (existing != null) return existing;
            var go = new GameObject("BlacksiteRappelDavit");
            go.transform.SetParent(ship, false);
            var davit = go.AddComponent<BlacksiteRappelDavit>();
            davit.Build(ship);
            return davit;
        }

        private void Build(Transform ship)
        {
            // Each missing material falls back to the one before it, and metal falls back to the
            // rail material.
            Material metal = FindMaterial(ship, "HangarShipRoomMetal");
            Material rail = FindMaterial(ship, "CatwalkRailBase") ?? metal;
            Material railCap = FindMaterial(ship, "CatwalkRail") ?? rail;
            if (metal == null) metal = rail;
            var frame = new Parts(); var plastic = new Parts(); var paint = new Parts();
            Vector3 back = new Vector3(Mount.x, -.09f, Mount.z), top = new Vector3(Mount.x, 2.7f, Mount.z);
            // Horizontal direction from the post top toward the cable anchor. archSide is
            // horizontal and at right angles to it, and serves as the pulley's axle.
            Vector3 archDelta = Vector3.ProjectOnPlane(CableAnchor - top, Vector3.up);
            Vector3 archDirection = archDelta.normalized, archSide = Vector3.Cross(Vector3.up, archDirection);
            Quaternion saddleRotation = Quaternion.LookRotation(archDirection, Vector3.up);
            // The pulley centre sits 0.17 m short of the anchor, the same as the pulley radius,
            // and the arm ends at nose, 0.2 m above that centre.
            Vector3 saddle = CableAnchor - archDirection * .17f, nose = saddle + Vector3.up * .2f;
            // Base clamp: plates at two heights, joined by side cheeks 0.22 m either side of the
            // post.
            frame.Box(new Vector3(Mount.x, -.065f, Mount.z), new Vector3(.52f, .14f, .68f));
            frame.Box(new Vector3(Mount.x, -.5f, Mount.z), new Vector3(.52f, .12f, .68f));
            foreach (float side in new[] { -1f, 1f })
                frame.Box(new Vector3(Mount.x + side * .22f, -.27f, Mount.z), new Vector3(.08f, .5f, .6f));
            // The post, the arm up to the nose, and a diagonal brace from 0.8 m below the top to
            // 65% of the way along the arm.
            frame.Beam(back, top, .24f, .24f); frame.Beam(top, nose, .24f, .22f);
            frame.Beam(top - Vector3.up * .8f, Vector3.Lerp(top, nose, .65f), .12f, .12f);
            plastic.Box(top - Vector3.up * .08f, new Vector3(.34f, .35f, .36f), saddleRotation);
            frame.Box(top + archDirection * .07f + Vector3.up * .2f, new Vector3(.4f, .32f, .4f), saddleRotation);
            plastic.Cylinder(saddle, archSide, .17f, .12f, 12);
            foreach (float side in new[] { -1f, 1f })
            {
                frame.Box(saddle + archSide * (side * .11f) + Vector3.up * .035f, new Vector3(.055f, .39f, .41f), saddleRotation);
                plastic.Cylinder(saddle + archSide * (side * .16f), archSide, .055f, .05f, 6);
            }
            paint.Box(nose - archDirection * .22f + Vector3.up * .001f, new Vector3(.245f, .225f, .18f), saddleRotation);
            // Four deck bolts at ±0.17 by ±0.24 around the post, then horizontal bolts through the
            // side cheeks.
            foreach (float x in new[] { -.17f, .17f }) foreach (float z in new[] { -.24f, .24f })
                plastic.Cylinder(new Vector3(Mount.x + x, .02f, Mount.z + z), Vector3.up, .043f, .05f, 6);
            foreach (float side in new[] { -1f, 1f }) foreach (float lateral in new[] { -.19f, .19f })
                plastic.Cylinder(new Vector3(Mount.x + side * .27f, -.36f, Mount.z + lateral), Vector3.right, .04f, .035f, 6);
            AddMesh("GalvanizedFrame", frame, metal); AddMesh("PulleyAndFasteners", plastic, rail); AddMesh("PaintedTip", paint, railCap);
        }

        private static Material FindMaterial(Transform ship, string name)
        {
            // Returns the first match across all renderers, inactive ones included. Reading
            // sharedMaterials creates no material instances, and the " (Instance)" form also
            // matches materials Unity has already copied.
            foreach (MeshRenderer renderer in ship.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null && (material.name == name || material.name == name + " (Instance)")) return material;
            return null;
        }
        private void AddMesh(string name, Parts parts, Material material)
        {
            var child = new GameObject(name); child.transform.SetParent(transform, false);
            Mesh mesh = parts.Mesh(name); _meshes.Add(mesh); child.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; renderer.receiveShadows = true;
        }
        /// <summary>
        /// Meshes created at runtime are not freed along with their GameObject, so each one this
        /// davit made is destroyed here.
        /// </summary>
        private void OnDestroy() { foreach (Mesh mesh in _meshes) if (mesh != null) Destroy(mesh); }
    }
}
