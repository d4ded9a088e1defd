/*
 * Wraps a Rhino mesh and gathers mesh-building and mesh-editing helpers around it, moving between
 * Rhino's Mesh and SpatialSlur's half-edge HeMesh3d where connectivity is needed. The static
 * factories build meshes from square point grids, half-edge graphs, planar curves, polylines,
 * lofts and extrusions, and they do not touch the wrapped mesh. The instance methods read the
 * wrapped mesh set by the constructor: subdivision converts it to a half-edge mesh, refines it
 * there and converts the result back. The projection overloads share one rule: cast a ray both
 * along the direction and against it, and keep the nearer hit.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SpatialSlur;
using SpatialSlur.Meshes;
using SpatialSlur.Rhino;
using System.Collections;
using Vector3d = Rhino.Geometry.Vector3d;

namespace TelmeLor
{
    /// <summary>
    /// Instance methods work only on the mesh passed to the constructor; static methods are
    /// independent of it.
    /// </summary>
    public class AFnMesh
    {
        /// <summary>
        /// Holds the caller's Mesh reference, not a copy, so SetVertexColors changes the caller's
        /// mesh. It stays null with the parameterless constructor: GetFaceBoundaries, Smooth,
        /// ProjectOnMesh and PointOverMesh then return null or false, while the other instance
        /// methods need it set.
        /// </summary>
        private Mesh mesh;

        public AFnMesh() { }

        public AFnMesh(Mesh mesh_)
        {
            mesh = mesh_;
        }
        /// <summary>
        /// Treats the points as a row-major square grid whose row length is gridSize. It splits
        /// each grid cell into two triangles and returns an empty mesh for null or empty input.
        /// </summary>
        public static void CreateFromArray(out Mesh out_mesh, Point3d[] points)
        {
            out_mesh = new Mesh();
            if (points == null || points.Length == 0) return;

            // Truncates toward zero. For example, 10 points give gridSize 3, which makes 2×2 cells
            // and 8 triangles. Point index 9 is still added as a vertex but no face references it.
            int gridSize = (int)Math.Sqrt(points.Length);

            List<int> faces = new List<int>();

            for (int i = 0; i < gridSize - 1; i++)
            {
                for (int j = 0; j < gridSize - 1; j++)
                {
                    // Bottom-left corner of cell (i, j). The cell's other corners are index+1 on
                    // the same row, index+gridSize on the next row, and index+gridSize+1.
                    int index = i * gridSize + j;

                    // 两个三角形
                    faces.Add(index);
                    // Both triangles use the same winding. Together they cover the cell along the
                    // diagonal from index+gridSize to index+1.
                    faces.Add(index + gridSize);
                    faces.Add(index + 1);

                    faces.Add(index + gridSize);
                    faces.Add(index + gridSize + 1);
                    faces.Add(index + 1);
                }
            }
            // 添加顶点
            foreach (Point3d pts in points)
            {
                out_mesh.Vertices.Add(pts);
            }
            // 添加面 (每3个索引一个三角形)
            for (int i = 0; i < faces.Count; i += 3)
            {
                out_mesh.Faces.AddFace(faces[i], faces[i + 1], faces[i + 2]);
            }

            // 重新计算法线
            out_mesh.FaceNormals.ComputeFaceNormals();
            out_mesh.Normals.ComputeNormals();
            // Removes vertices that no face uses, such as the leftover points beyond gridSize² in
            // the 10-point example.
            out_mesh.Compact();
        }
        public Mesh GetMesh()
        {
            return mesh;
        }
        /// <summary>
        /// Recovers the faces of a planar half-edge graph by following Next links around each loop.
        /// It drops open loops, and it drops the outer boundary loop when that loop's area equals
        /// the sum of all the other faces. The surviving loops become a HeMesh3d that shares the
        /// graph's vertex order.
        /// </summary>
        public static HeMesh3d CreateFromGraph(HeGraph3d graph)
        {
            var positions = new List<Point3d>();
            var faces = new List<List<int>>();

            foreach (var v in graph.Vertices)
            {
                positions.Add(v.Position);
            }

            // Each half-edge belongs to at most one loop, so every half-edge is marked once it is
            // visited. This stops the same face from being collected again when the walk reaches
            // another of its half-edges.
            var vstFaces = new HashSet<HeGraph3d.Halfedge>();
            var Faces = new List<Tuple<List<int>, double>>();
            
            foreach (var he in graph.Halfedges)
            {
                if (vstFaces.Contains(he)) continue;
                var newFace = new List<int>();
                var currentHe = he;
                bool hasRepeats = false;

                do
                {
                    newFace.Add(currentHe.Start.Index);
                    vstFaces.Add(currentHe);
                    // 检查边界情况
                    if (currentHe.Next == null || currentHe.Next == currentHe.Twin)
                    {
                        // A missing Next, or a Next that simply turns back along the twin (a
                        // dangling spur), means the walk is not a closed face, so the partial loop
                        // is discarded. Its half-edges remain marked.
                        hasRepeats = true;
                        break;
                    }
                    currentHe = currentHe.Next;
                } while (currentHe != he);
                if (!hasRepeats)
                {
                    var area = ComputeFaceArea(newFace, positions);
                    Faces.Add(new Tuple<List<int>, double>(newFace, area));
                }
            }

            //删除最外围圈
            if (Faces.Count > 0)
            {
                // The boundary loop of a planar graph encloses every inner face, so its area is
                // the largest. Example: a 2×1 rectangle split into two unit squares gives loop
                // areas 1, 1 and 2. Since 2 equals 1+1 within tolerance, the 2-area loop is
                // removed.
                var maxAreaFace = Faces.OrderByDescending(f => Math.Abs(f.Item2)).First();
                double maxArea = Math.Abs(maxAreaFace.Item2);
                double otherFacesArea = Faces.Where(f => f != maxAreaFace).Sum(f => Math.Abs(f.Item2));
                double tolerance = Math.Max(1e-6, maxArea * 1e-6); // 容差

                // The tolerance is relative for large shapes and has a floor of 1e-6 for tiny
                // ones. If the areas do not balance, for instance because faces are missing, every
                // loop is kept.
                if (Math.Abs(maxArea - otherFacesArea) < tolerance)
                {
                    Faces.Remove(maxAreaFace);
                }
            }


            foreach (var face in Faces)
            {
                faces.Add(face.Item1);
            }

            // The faces index into positions, which follow graph.Vertices order, so vertex indices
            // carry over unchanged.
            var Hemesh = CreateMeshFromFaceVertexData(positions, faces);
            return Hemesh; 
        }
        /// <summary>
        /// Turns closed planar curves into trimmed planar Breps, meshes each one with default
        /// parameters, and joins them. It returns null when there are no curves, no Breps or no
        /// vertices.
        /// </summary>
        public static Mesh CreatefromCurves(IEnumerable<Curve> curves, double tolerance)
        {
            if (curves == null || !curves.Any()) return null;

            // Curves that do not form closed planar regions within the tolerance produce no Brep.
            Brep[] breps = Brep.CreatePlanarBreps(curves, tolerance);
            if (breps == null || breps.Length == 0) return null;

            Mesh combinedMesh = new Mesh();
            MeshingParameters mp = MeshingParameters.Default;

            foreach (var brep in breps)
            {
                if (brep == null) continue;

                Mesh[] meshes = Mesh.CreateFromBrep(brep, mp);
                if (meshes != null)
                {
                    combinedMesh.Append(meshes);
                }
            }

            if (combinedMesh.Vertices.Count == 0) return null;

            // 优化网格
            combinedMesh.Compact();
            // Merges vertices that coincide where separate Breps meet, so the appended parts share
            // vertices.
            combinedMesh.Vertices.CombineIdentical(true, true);
            combinedMesh.RebuildNormals();
            combinedMesh.UnifyNormals();

            return combinedMesh;
        }
        /// <summary>
        /// Shoelace formula using only X and Y. Z is ignored, so a face is measured by its
        /// projection onto the XY plane. The result is always non-negative, whatever the winding.
        /// </summary>
        private static double ComputeFaceArea(List<int> face, List<Point3d> vertices)
        {
            double area = 0.0;
            int n = face.Count;

            for (int i = 0; i < n; i++)
            {
                Point3d v1 = vertices[face[i]];
                Point3d v2 = vertices[face[(i + 1) % n]];

                // Unit square (0,0),(1,0),(1,1),(0,1): the terms are 0, 1, 1 and 0, giving 2, and
                // halving that gives area 1.
                area += v1.X * v2.Y - v2.X * v1.Y;
            }

            area *= 0.5;
            return Math.Abs(area);
        }
        /// <summary>
        /// Copies Rhino points into SpatialSlur vectors, keeping their order. Each inner face list
        /// holds indices into that vertex list.
        /// </summary>
        public static HeMesh3d CreateMeshFromFaceVertexData(List<Point3d> vertices, List<List<int>> faces)
        {
            var factory = new HeMesh3dFactory();
            var vecVerts = vertices.Select(v => new SpatialSlur.Vector3d(v.X, v.Y, v.Z)).ToList();

            return factory.CreateFromFaceVertexData(vecVerts, faces);
        }
        /// <summary>
        /// Builds one closed polyline per face: 4 points for a triangle or 5 for a quad, with the
        /// first point repeated at the end.
        /// </summary>
        public List<Polyline> GetFaceBoundaries()
        {
            if (mesh == null) return null;

            List<Polyline> boundaries = new List<Polyline>();

            foreach (var face in mesh.Faces)
            {
                List<Point3d> points = new List<Point3d>();
                points.Add(mesh.Vertices.Point3dAt(face.A));
                points.Add(mesh.Vertices.Point3dAt(face.B));
                points.Add(mesh.Vertices.Point3dAt(face.C));
                if (face.IsQuad)
                {
                    points.Add(mesh.Vertices.Point3dAt(face.D));
                }
                // Repeats the first point so the polyline is closed.
                points.Add(points[0]);
                boundaries.Add(new Polyline(points));
            }
            return boundaries;
        }

        /// <summary>
        /// Applies subd rounds of Catmull-Clark in half-edge form and returns a new Rhino mesh; the
        /// wrapped mesh is not modified. With subd of zero or less, the mesh is only converted and
        /// returned.
        /// </summary>
        public Mesh Smooth(int subd)
        {
            // Catmull-Clark needs a manifold mesh, so invalid or non-manifold input returns null
            // instead of being converted.
            if (mesh == null || !mesh.IsValid || !mesh.IsManifold(true, out var twice, out var badFace)) return null;
            var heMesh = mesh.ToHeMesh();
            
            // 获取初始位置属性
            var positions = new Property<HeMesh3d.Vertex, SpatialSlur.Vector3d>(v => v.Position, (v, p) => v.Position = p);

            // 执行catmull clark细分
            for (int i = 0; i < subd; i++)
            {
                // A round that throws is skipped, and the remaining rounds still run on the
                // half-edge mesh as it stands.
                try
                {
                    Subdivision.CatmullClark(heMesh, positions, SmoothBoundaryType.AllBoundaries); // 三角形/四边形都支持
                }
                catch (Exception)
                {
                    continue;
                }
            }
            
            // 转换回rhino网格
            var smoothMesh = heMesh.ToMesh();
            // Compact runs first so the normals are computed only for the vertices that remain.
            smoothMesh.Compact();
            smoothMesh.UnifyNormals();
            smoothMesh.RebuildNormals();

            return smoothMesh;
        }
        public Mesh TriSplit(int subD)
        {
            Mesh copymesh = mesh.DuplicateMesh();
            mesh.Faces.ConvertQuadsToTriangles();
            var target = copymesh.ToHeMesh();
            Mesh mesh_new = target.ToMesh();
            mesh_new.Compact();
            mesh_new.RebuildNormals();
            mesh_new.UnifyNormals();
            return target.ToMesh();
        }
        /*对四边面进行4分细分*/
        public Mesh QuadSplit(int subd)
        {
            // Performs subd rounds of midpoint quad splitting. There is no validity check here,
            // and a round that throws is skipped just as in Smooth.
            var mesh_heMesh = mesh.ToHeMesh();

            // 获取初始位置属性
            var positions = new Property<HeMesh3d.Vertex, SpatialSlur.Vector3d>(v => v.Position, (v, p) => v.Position = p);

            // 执行四分细分
            for (int i = 0; i < subd; i++)
            {
                try
                {
                    Subdivision.QuadSplit(mesh_heMesh, positions);
                }
                catch (Exception)
                {
                    continue;
                }
            }

            // 同样转换回Rhino网格
            return mesh_heMesh.ToMesh();
        }
        /*对网格进行两次catmull clark细分，并沿角点间的边界生成条带面*/
        public Mesh Smooth2Reduced()
        {
            // Runs two fixed Catmull-Clark rounds, then builds strips of quads along the boundary,
            // starting from corner vertices.
            var mesh_heMesh = mesh.ToHeMesh();

            // 获取初始位置属性
            var positions = new Property<HeMesh3d.Vertex, SpatialSlur.Vector3d>(v => v.Position, (v, p) => v.Position = p);

            // 执行catmull clark细分
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Subdivision.CatmullClark(mesh_heMesh, positions, SmoothBoundaryType.AllBoundaries); // 三角形/四边形都支持
                }
                catch (Exception)
                {
                    continue;
                }
            }
            // facePositions grows in groups of six points, one group per step along the boundary.
            var corners = new List<int>();
            var facePositions = new List<Point3d>();
            var newMeshes = new List<Mesh>();

            // Corner indices are collected before any walk begins, so each walk can stop when the
            // boundary it follows reaches another corner.
            for (int i = 0; i < mesh_heMesh.Vertices.Count; i++)
            {
                if (mesh_heMesh.Vertices[i].IsCorner) corners.Add(i);
            }
            // A corner starts a walk only when its First half-edge is strictly longer than its
            // Previous half-edge, so two equal lengths start no walk. The walk also needs First to
            // lie on the boundary.
            foreach (int i in corners)
            {
                var first_vector = (Point3d)mesh_heMesh.Vertices[i].First.End.Position - (Point3d)mesh_heMesh.Vertices[i].First.Start.Position;
                var second_vector = (Point3d)mesh_heMesh.Vertices[i].First.Previous.End.Position - (Point3d)mesh_heMesh.Vertices[i].First.Previous.Start.Position;
                var firta = first_vector.Length;
                var secla = second_vector.Length;

                if (firta > secla)
                {
                    var isContinue = true;
                    var first = mesh_heMesh.Vertices[i].First;
                    if (first.IsBoundary)
                    {
                        while (isContinue)
                        {
                            // The flag is cleared before the points are added, so the step that
                            // reaches the next corner is still recorded and the loop ends after
                            // it.
                            if (first.Next.End.IsCorner) //结束条件之一
                            {
                                isContinue = false;
                            }
                            facePositions.Add(first.Start.Position);
                            facePositions.Add(first.End.Position);
                            facePositions.Add(first.Next.End.Position);
                            // Points 0–2 follow two consecutive boundary edges. Points 3–5 are
                            // reached by a fixed chain of Twin and Previous hops from the second
                            // edge, so they depend on the connectivity the two subdivision rounds
                            // leave near the boundary.
                            facePositions.Add(first.Next.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Start.Position);
                            facePositions.Add(first.Next.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Start.Position);
                            facePositions.Add(first.Next.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Previous.Twin.Previous.Start.Position);
                            // Moves two boundary edges ahead, to match the two edges each group of
                            // points covers.
                            first = first.Next.Next;
                        }
                    }
                }
            }
            // Each group of six points becomes its own small mesh.
            for (int i = 0; i < facePositions.Count; i += 6)
            {
                var newMesh = new Mesh();
                var testidc = new List<Point3d>()
                {
                    facePositions[i],
                    facePositions[i + 1],
                    facePositions[i + 2],
                    facePositions[i + 3],
                    facePositions[i + 4],
                    facePositions[i + 5]
                };
                newMesh.Vertices.AddVertices(testidc);
                // The two quads (0,1,4,5) and (1,2,3,4) share the edge from point 1 to point 4,
                // forming a strip two faces long.
                newMesh.Faces.AddFace(0, 1, 4, 5);
                newMesh.Faces.AddFace(1, 2, 3, 4);
                newMeshes.Add(newMesh);
            }
            var resultMesh = new Mesh();
            foreach (var face in newMeshes)
            {
                resultMesh.Append(face);
            }
            resultMesh.UnifyNormals();

            return resultMesh;
        }
        /// <summary>
        /// Follows the same boundary-strip construction as Smooth2Reduced, but first applies two
        /// quad-split rounds instead of Catmull-Clark, and rebuilds normals before unifying them.
        /// </summary>
        public Mesh QuadSplit2Reduced()
        {
            var mesh_heMesh = mesh.ToHeMesh();

            // 获取初始位置属性
            var positions = new Property<HeMesh3d.Vertex, SpatialSlur.Vector3d>(v => v.Position, (v, p) => v.Position = p);

            // 执行四分细分
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Subdivision.QuadSplit(mesh_heMesh, positions);
                }
                catch (Exception)
                {
                    continue;
                }
            }
            var corners = new List<int>();
            var facePositions = new List<Point3d>();
            var newMeshes = new List<Mesh>();

            for (int i = 0; i < mesh_heMesh.Vertices.Count; i++)
            {
                if (mesh_heMesh.Vertices[i].IsCorner) corners.Add(i);
            }
            foreach (int i in corners)
            {
                var first_vector = (Point3d)mesh_heMesh.Vertices[i].First.End.Position - (Point3d)mesh_heMesh.Vertices[i].First.Start.Position;
                var second_vector = (Point3d)mesh_heMesh.Vertices[i].First.Previous.End.Position - (Point3d)mesh_heMesh.Vertices[i].First.Previous.Start.Position;
                var firta = first_vector.Length;
                var secla = second_vector.Length;

                if (firta > secla)
                {
                    var isContinue = true;
                    var first = mesh_heMesh.Vertices[i].First;
                    if (first.IsBoundary)
                    {
                        while (isContinue)
                        {
                            if (first.Next.End.IsCorner) //结束条件之一
                            {
                                isContinue = false;
                            }
                            facePositions.Add(first.Start.Position);
                            facePositions.Add(first.End.Position);
                            facePositions.Add(first.Next.End.Position);
                            facePositions.Add(first.Next.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Start.Position);
                            facePositions.Add(first.Next.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Start.Position);
                            facePositions.Add(first.Next.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Twin.Previous.Previous.Previous.Twin.Previous.Start.Position);
                            //下一条边
                            first = first.Next.Next;

                        }
                    }
                }
            }

            for (int i = 0; i < facePositions.Count; i += 6)
            {
                var newMesh = new Mesh();
                var testidc = new List<Point3d>()
                {
                    facePositions[i],
                    facePositions[i + 1],
                    facePositions[i + 2],
                    facePositions[i + 3],
                    facePositions[i + 4],
                    facePositions[i + 5]
                };
                newMesh.Vertices.AddVertices(testidc);
                newMesh.Faces.AddFace(0, 1, 4, 5);
                newMesh.Faces.AddFace(1, 2, 3, 4);
                newMeshes.Add(newMesh);
            }
            var resultMesh = new Mesh();
            foreach (var face in newMeshes)
            {
                resultMesh.Append(face);
            }
            resultMesh.RebuildNormals();
            resultMesh.UnifyNormals();

            return resultMesh;
        }
        /// <summary>
        /// Closed polylines become a bottom face, a side wall from RhinoFactory and a top face
        /// moved by dir. Open polylines get only the side wall.
        /// </summary>
        public static Mesh PolyExtrude(Polyline poly, Vector3d dir)
        {
            var nurb = poly.ToNurbsCurve();
            if (nurb == null) return null;

            if (nurb.IsClosed)
            {
                // Only the plane's normal matters for the orientation test. A clockwise loop, as
                // seen with dir as the normal, is reversed on a copy, so the caller's polyline
                // keeps its order.
                var tmpPlane = new Plane(new Point3d(), dir);
                var dupPoly = poly.Duplicate();
                var crv_orientation = dupPoly.ToNurbsCurve().ClosedCurveOrientation(tmpPlane);
                if (crv_orientation == CurveOrientation.Clockwise)
                {
                    dupPoly.Reverse();
                }

                Mesh faceMesh = new Mesh();
                // A closed quad has 5 points because the first is repeated. Only the first four
                // are used, giving a single quad face. Any other closed loop is filled by
                // CreateFromClosedPolyline.
                if (dupPoly.Count == 5)
                {
                    for (int i = 0; i < 4; i++) faceMesh.Vertices.Add(dupPoly[i]);
                    faceMesh.Faces.AddFace(0, 1, 2, 3);
                }
                else
                {
                    faceMesh = Mesh.CreateFromClosedPolyline(dupPoly);
                }

                if (faceMesh == null) return null;

                faceMesh.RebuildNormals();

                // The wall comes from the oriented copy, so it matches the bottom face's loop
                // direction.
                var sideMesh = RhinoFactory.Mesh.CreateExtrusion(dupPoly, dir);
                if (sideMesh == null) return null;
                sideMesh.RebuildNormals();

                // The top cap is a copy of the bottom face moved by dir, with its faces and
                // normals flipped. UnifyNormals then makes the orientation consistent across all
                // the appended parts.
                var upper = (Mesh)faceMesh.Duplicate();
                var translation_up = Transform.Translation(dir);
                upper.Transform(translation_up);
                upper.Flip(true, true, true);
                faceMesh.Append(sideMesh);
                faceMesh.Append(upper);
                faceMesh.RebuildNormals();
                faceMesh.UnifyNormals();

                return faceMesh;
            }
            else
            {
                var dupPoly = poly.Duplicate();

                // An open polyline has no enclosed area to cap, so only the extruded strip is
                // returned.
                Mesh faceMesh = RhinoFactory.Mesh.CreateExtrusion(dupPoly, dir);
                faceMesh.RebuildNormals();
                faceMesh.UnifyNormals();
                return faceMesh;
            }
        }

        /// <summary>
        /// A line becomes a two-point polyline, so the extrusion is a single strip.
        /// </summary>
        public static Mesh PolyExtrude(Line ln, Vector3d dir)
        {
            Polyline poly = new Polyline(new Point3d[] { ln.From, ln.To });
            var mesh = RhinoFactory.Mesh.CreateExtrusion(poly, dir);
            mesh.RebuildNormals();
            mesh.UnifyNormals();
            return mesh;
        }

        /// <summary>
        /// Accepts only a 5-point polyline, which is a closed quadrilateral with its first point
        /// repeated. The fifth point is not added.
        /// </summary>
        public static Mesh CreateQuadMeshFromPolyline(Polyline poly)
        {
            if (poly == null) return null;
            if (poly.Count != 5) return null;

            Mesh mesh = new Mesh();
            mesh.Vertices.Add(poly[0]);
            mesh.Vertices.Add(poly[1]);
            mesh.Vertices.Add(poly[2]);
            mesh.Vertices.Add(poly[3]);

            mesh.Faces.AddFace(0, 1, 2, 3);
            mesh.UnifyNormals();
            return mesh;
        }

        /// <summary>
        /// Returns whatever RhinoFactory's loft produces from the polylines, in the given order.
        /// </summary>
        public static Mesh CreateLoft(Polyline[] polys)
        {
            return RhinoFactory.Mesh.CreateLoft(polys);
        }
        /// <summary>
        /// 将当前网格的顶点沿 dir 与 -dir 两个方向投影到目标网格上，取较近的命中点。
        /// dir 为零时返回当前网格的副本。
        /// </summary>
        /// <param name="targetMesh">目标网格，投影目标</param>
        /// <param name="dir">投影方向（将被单位化），例如 Vector3d.ZAxis</param>
        /// <returns>投影后的新网格（输入网格为空时返回 null）</returns>
        public Mesh ProjectOnMesh(Mesh targetMesh, Vector3d dir)
        {
            // The result is always a new mesh, even when no vertex moves.
            if (mesh == null || targetMesh == null) return null;
            if (dir.IsZero)
            {
                return mesh.DuplicateMesh();
            }

            // 单位化方向
            dir.Unitize();
            // dir is a struct copy, so unitizing it leaves the caller's vector alone. A unit
            // direction makes each ray parameter equal the distance to the hit.
            Vector3d backDir = -dir;

            // 复制一份mesh以便修改（原网格保持不变）
            Mesh projectedMesh = mesh.DuplicateMesh();

            // 对每个顶点单独投影
            for (int i = 0; i < projectedMesh.Vertices.Count; i++)
            {
                // Each vertex is cast on its own, so hit and missed vertices can end up side by
                // side.
                Point3d origin = (Point3d)projectedMesh.Vertices[i];

                // 投影方向正/反方向射线
                Ray3d rayPos = new Ray3d(origin, dir);
                Ray3d rayNeg = new Ray3d(origin, backDir);

                // MeshRay 返回 双精度，若返回 -1 或负数则认为投影未命中
                double tPos = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, rayPos);
                double tNeg = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, rayNeg);

                // Example: a vertex at z=5 above a target at z=0, with dir = Z. The +Z ray misses
                // and the −Z ray hits at 5, so the vertex moves to z=0.
                bool hitPos = tPos >= 0.0;
                bool hitNeg = tNeg >= 0.0;

                if (!hitPos && !hitNeg)
                {
                    // 两个方向都没有投中，保持原顶点
                    continue;
                }

                // 优先选择较短的有效投影距离（更保守）
                double chosenT;
                Vector3d chosenDir;
                if (hitPos && hitNeg)
                {
                    // On a tie the +dir hit wins.
                    if (tPos <= tNeg) { chosenT = tPos; chosenDir = dir; }
                    else { chosenT = tNeg; chosenDir = backDir; }
                }
                else if (hitPos)
                {
                    chosenT = tPos; chosenDir = dir;
                }
                else // hitNeg
                {
                    chosenT = tNeg; chosenDir = backDir;
                }

                // 计算投影点并写回
                Point3d projPt = origin + chosenDir * chosenT;
                projectedMesh.Vertices.SetVertex(i, projPt);
            }
            return projectedMesh;
        }
        /// <summary>
        /// Projects each polyline point the same way the mesh overload projects vertices. Points
        /// that miss in both directions stay where they are.
        /// </summary>
        public static Polyline ProjectOnMesh(Polyline poly,Mesh targetMesh,Vector3d dir)
        {
            if (poly == null || targetMesh == null) return null;
            if (dir.IsZero)
            {
                // 若方向为零，直接返回原 Polyline 的副本
                return new Polyline(poly);
            }

            // 单位化方向
            dir.Unitize();
            // Unitizing makes the ray parameter a distance.
            Vector3d backDir = -dir;

            // 复制一份poly以便修改（原多段线保持不变）
            Polyline projectedPoly = new Polyline(poly);

            // 对每个顶点单独投影
            for (int i = 0; i < projectedPoly.Count; i++)
            {
                // In a closed polyline the first and last points are equal, so they are projected
                // separately to the same place and the loop stays closed.
                Point3d origin = projectedPoly[i];

                // 投影方向正/反方向射线
                Ray3d rayPos = new Ray3d(origin, dir);
                Ray3d rayNeg = new Ray3d(origin, backDir);

                // MeshRay 返回 双精度，若返回 -1 或负数则认为投影未命中
                double tPos = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, rayPos);
                double tNeg = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, rayNeg);

                bool hitPos = tPos >= 0.0;
                bool hitNeg = tNeg >= 0.0;

                if (!hitPos && !hitNeg)
                {
                    // 两个方向都没有投中，保持原顶点
                    continue;
                }

                // 优先选择较短的有效投影距离（更保守）
                double chosenT;
                Vector3d chosenDir;
                if (hitPos && hitNeg)
                {
                    if (tPos <= tNeg) { chosenT = tPos; chosenDir = dir; }
                    else { chosenT = tNeg; chosenDir = backDir; }
                }
                else if (hitPos)
                {
                    chosenT = tPos; chosenDir = dir;
                }
                else // hitNeg
                {
                    chosenT = tNeg; chosenDir = backDir;
                }

                // 计算投影点并写回
                Point3d projPt = origin + chosenDir * chosenT;
                // Writes into the copy, so the input polyline is unchanged.
                projectedPoly[i] = projPt;
            }
            return projectedPoly;
        }
        /// <summary>
        /// 单个点投射
        /// </summary>
        public static Point3d ProjectOnMesh(Point3d pt, Mesh targetMesh, Vector3d dir)
        {
            // An unset point, a null mesh or a zero direction returns the point unchanged instead
            // of failing.
            if (pt == Point3d.Unset || targetMesh == null) return pt;
            if (dir.IsZero) return pt;

            // 确保方向是单位向量
            dir.Unitize();

            // 尝试沿 +dir 和 -dir 投射
            double t;
            Vector3d chosenDir;

            // A hit in either direction ends the search right away.
            if (TryCastBothWays(pt, targetMesh, dir, out t, out chosenDir))
            {
                return pt + chosenDir * t;
            }

            // 如果仍然没命中，尝试在小范围内微调并重试（保守做法）
            // 选择两组微小扰动方向（垂直于 dir）
            Vector3d helper = Math.Abs(dir.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            // Builds two unit vectors perpendicular to dir. The helper axis avoids a near-parallel
            // cross product. For dir = Z, |Z| is at least 0.9, so X is used: normal1 = Z×X = Y and
            // normal2 = Z×Y = −X.
            Vector3d normal1 = Vector3d.CrossProduct(dir, helper);
            normal1.Unitize();
            Vector3d normal2 = Vector3d.CrossProduct(dir, normal1);
            normal2.Unitize();

            // 微小偏移（相对网格尺度应该保守）
            const double smallEps = 1e-6;
            // Four nudges of 1e-6 in ±normal1 and ±normal2 are tried in order. These retry casts
            // that can miss when the ray passes exactly along an edge or through a vertex of the
            // target.
            Vector3d[] offsets = new Vector3d[] { normal1 * smallEps, normal2 * smallEps, normal1 * -smallEps, normal2 * -smallEps };

            foreach (var off in offsets)
            {
                Point3d tmpPt = pt + off;
                // The hit distance from the nudged point is applied to the original point, so the
                // result does not take the sideways nudge with it.
                if (TryCastBothWays(tmpPt, targetMesh, dir, out t, out chosenDir))
                {
                    // 命中后从原始点沿命中方向移动命中距离
                    return pt + chosenDir * t;
                }
            }

            // 都未命中，则返回原始点
            return pt;
        }
        /// <summary>
        /// Shared two-way cast: true with the nearer non-negative, finite hit, or false when
        /// neither direction hits.
        /// </summary>
        private static bool TryCastBothWays(
            Point3d origin,
            Mesh targetMesh,
            Vector3d dir,
            out double t,
            out Vector3d chosenDir)
        {
            // When it returns false, the outputs keep these defaults: t = 0 and chosenDir = dir.
            t = 0.0;
            chosenDir = dir;

            Vector3d backDir = -dir;
            Ray3d rayPos = new Ray3d(origin, dir);
            Ray3d rayNeg = new Ray3d(origin, backDir);

            double tPos = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, rayPos);
            double tNeg = Rhino.Geometry.Intersect.Intersection.MeshRay(targetMesh, rayNeg);

            // Negative parameters count as misses, and so do infinite ones.
            bool hitPos = tPos >= 0.0 && !double.IsInfinity(tPos);
            bool hitNeg = tNeg >= 0.0 && !double.IsInfinity(tNeg);

            if (!hitPos && !hitNeg) return false;

            // 选距离较短的那个（保守）
            if (hitPos && hitNeg)
            {
                // On equal distances +dir is chosen, matching the other overloads.
                if (tPos <= tNeg)
                {
                    t = tPos;
                    chosenDir = dir;
                }
                else
                {
                    t = tNeg;
                    chosenDir = backDir;
                }
            }
            else if (hitPos)
            {
                t = tPos;
                chosenDir = dir;
            }
            else // hitNeg
            {
                t = tNeg;
                chosenDir = backDir;
            }

            return true;
        }
        /// <summary>
        /// 把一条曲线（polyline、nurbs 等）沿 direction 投影到 targetMesh 上。
        /// </summary>
        public static Curve ProjectCurveOnMesh(Curve curve, Mesh targetMesh, Vector3d direction)
        {
            // Returns a new NURBS curve; the input curve is not modified.
            if (curve == null || targetMesh == null) return null;

            // 复制一份避免修改原数据
            Curve dupCrv = curve.DuplicateCurve();

            // 先转换为 NurbsCurve 便于统一处理
            var nurbs = dupCrv.ToNurbsCurve();
            // Other curve types are converted here so their control points can be edited.
            if (nurbs == null) return null;

            // 对每个控制点做投影
            for (int i = 0; i < nurbs.Points.Count; i++)
            {
                Point3d origPt = nurbs.Points[i].Location;
                // Moves control points, not points on the curve. A polyline's vertices land on the
                // mesh, but the spans between them, and the shape of smooth curves, only follow
                // the mesh approximately.
                Point3d projPt = ProjectOnMesh(origPt, targetMesh, direction);
                nurbs.Points.SetPoint(i, projPt);
            }

            return nurbs;
        }
        /// <summary>
        /// Tests whether a vertical line through pt, reaching 1000 units above and below it, meets
        /// the mesh. In effect this checks whether pt lies over the mesh's XY footprint within that
        /// height band.
        /// </summary>
        public bool PointOverMesh(Point3d pt)
        {
            bool isOver = false;

            if (mesh == null)
                return isOver;

            Vector3d lineVec = Vector3d.ZAxis;
            lineVec *= 1000;

            Line line = new Line(pt - lineVec, pt + lineVec);

            int[] id;
            // Any intersection counts; the points and face ids themselves are not used.
            var pts = Rhino.Geometry.Intersect.Intersection.MeshLine(mesh, line, out id);
            if (pts != null && pts.Length > 0)
                isOver = true;

            return isOver;
        }

        /// <summary>
        /// Flips the whole mesh when its average vertex normal points away from dir, and returns
        /// whether it flipped.
        /// </summary>
        public static bool MatchNormalOrientation(ref Mesh in_mesh, Vector3d dir)
        {
            //计算平均法线
            Vector3d avgVec = new Vector3d();
            // Sums the stored vertex normals. Dividing by the vertex count only changes the
            // length, which Unitize then removes.
            foreach (Vector3f nml in in_mesh.Normals)
            {
                avgVec += (Vector3d)nml;
            }
            avgVec /= in_mesh.Vertices.Count;
            avgVec.Unitize();
            //判断是否相同
            dir.Unitize();
            // This Multiply overload returns the dot product of the two unit vectors.
            var value = Vector3d.Multiply(dir, avgVec);
            // A positive dot means the normals already face dir, so nothing changes. A zero dot,
            // for a perpendicular average, still leads to a flip.
            if (value > 0) return false;

            // Flips the mesh in place, so the caller's object changes even though the ref is never
            // reassigned.
            in_mesh.Flip(true, true, true);

            return true;
        }
        /// <summary>
        /// Builds a wall from each naked-edge loop of the wrapped mesh swept by dir, and can add
        /// copies of the mesh at both ends. It returns null when the mesh has no naked edges.
        /// </summary>
        public Mesh Extrude(Vector3d dir, bool cap = false)
        {
            var contours = mesh.GetNakedEdges();
            if(contours == null || contours.Length == 0) return null;
            var allMesh = new Mesh();
            foreach (var i in contours)
            {
                // Each boundary loop is lofted against a copy of itself moved by dir, making one
                // wall per loop.
                var translation = Transform.Translation(dir);
                var newPolyline = i.Duplicate();
                newPolyline.Transform(translation);
                // A loop whose loft fails is skipped, and the other walls are kept.
                var newMesh = RhinoFactory.Mesh.CreateLoft(new List<Polyline>{i, newPolyline});
                if (newMesh == null)
                {
                    continue;
                }
                allMesh.Append(newMesh);
            }
            // The end caps are copies of the wrapped mesh: one stays at its original place and one
            // is moved by dir.
            if (cap)
            {
                var lower = (Mesh)mesh.Duplicate();
                lower.Flip(true, true, true);
                var translation_up = Transform.Translation(dir);
                var upper = (Mesh)lower.Duplicate();
                upper.Flip(true, true, true);
                upper.Transform(translation_up);
                allMesh.Append(lower);
                allMesh.Append(upper);
            }
            allMesh.RebuildNormals();
            allMesh.UnifyNormals();
            return allMesh;
        }
        /// <summary>
        /// Returns a closed solid made from the input and a copy offset along its vertex normals.
        /// It returns null for a null or invalid input or a failed offset.
        /// </summary>
        public static Mesh ThickenMesh(Mesh inputMesh, double thickness, bool bothSides = false)
        {
            if (inputMesh == null || !inputMesh.IsValid)
            {
                return null;
            }

            // 复制输入网格作为基础
            Mesh baseMesh = inputMesh.DuplicateMesh();

            // 计算所有顶点的法向量
            baseMesh.Normals.ComputeNormals();
            // The offset follows the vertex normals, so they are computed and made consistent
            // before offsetting.
            baseMesh.UnifyNormals();
            

            Mesh newMesh;
            if(bothSides)
            {
                Mesh innerMesh = baseMesh.Offset(thickness/2,true);
                if (innerMesh == null) return null;
                Mesh outterMesh = baseMesh.Offset(-thickness/2,true);
                if (outterMesh == null) return null;
            }
            // 执行Offset操作，沿法线方向偏移指定厚度
            newMesh = baseMesh.Offset(thickness, true);

            // The second Offset argument asks Rhino to join the original and the offset into one
            // solid. A failed or invalid result returns null.
            if (newMesh == null || !newMesh.IsValid)
            {
                return null;
            }
            // The weld angle is close to π radians, so almost every crease is welded, which shades
            // the solid smoothly.
            newMesh.Weld(3.1415926535);
            // 重新计算法向量以确保正确的法线方向
            newMesh.Normals.ComputeNormals();
            newMesh.UnifyNormals();

            return newMesh;
        }
        /// <summary>
        /// Gives every vertex of the wrapped mesh the same color, replacing any existing vertex
        /// colors.
        /// </summary>
        public void SetVertexColors(Color color)
        {
            List<Color> colors = new List<Color> { };
            // Builds one color per vertex so the array length matches the vertex count that
            // SetColors expects.
            foreach (var pt in mesh.Vertices)
            {
                colors.Add(color);
            }
            mesh.VertexColors.SetColors(colors.ToArray());
        }
    }
}
