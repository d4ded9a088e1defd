/*
 * Summarises a template layout's space mesh into per-room-type statistics: how many faces, their
 * total area, their share of all counted area, and whether any of them touches the facade
 * boundary. Extract walks the mesh faces, skips untyped faces, circulation faces and faces whose
 * polyline is not closed, and accumulates the rest into a ProgramProfile keyed by type without
 * regard to case. Area fractions are filled only after every face has been summed, so they are
 * relative to counted faces alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using SpatialSlur.Meshes;
using SpatialSlur.Rhino;

namespace TelmeLor.Architecture
{
    public class RoomTypeProfile
    {
        public string RoomType;
        public int Count;
        public double TotalArea;
        public double AreaFraction;
        public bool FacadeAccess;
        /// <summary>
        /// With no faces counted this returns TotalArea itself, which is 0 for a fresh profile.
        /// </summary>
        public double AvgArea { get { return Count > 0 ? TotalArea / Count : TotalArea; } }
    }

    public class ProgramProfile
    {
        /// <summary>
        /// Case-insensitive keys merge "Bedroom" and "bedroom" into one entry.
        /// </summary>
        public Dictionary<string, RoomTypeProfile> ByType =
            new Dictionary<string, RoomTypeProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Source layout name — useful for diagnostics in the panel log.</summary>
        public string SourceName;

        /// <summary>True if the source layout provided a usable facade boundary polyline, which is
        /// required for the FacadeAccess flag to be meaningful. When false, every type
        /// reports FacadeAccess=false.</summary>
        public bool HasFacadeData;

        public bool Has(string roomType)
        {
            // Null or empty names report false; Get maps a null name to an empty-key lookup and
            // returns null when absent.
            return !String.IsNullOrEmpty(roomType) && ByType.ContainsKey(roomType);
        }
        public RoomTypeProfile Get(string roomType)
        {
            RoomTypeProfile p; return ByType.TryGetValue(roomType ?? "", out p) ? p : null;
        }

        /// <summary>One-line summary for diagnostics (panel STATUS).</summary>
        public string Summary()
        {
            if (ByType.Count == 0) return "(empty)";
            // Entries are ordered by area share, largest first, with the share rounded to two
            // decimals and facade access printed as 1 or 0.
            return string.Join("; ", ByType.Values
                .OrderByDescending(delegate(RoomTypeProfile p) { return p.AreaFraction; })
                .Select(delegate(RoomTypeProfile p)
                {
                    return string.Format("{0} facade={1} frac={2} n={3}",
                        p.RoomType, p.FacadeAccess ? 1 : 0,
                        Math.Round(p.AreaFraction, 2), p.Count);
                }));
        }
    }

    public static class TemplateProfileExtractor
    {
        public static ProgramProfile Extract(ALayout layout)
        {
            ProgramProfile p = new ProgramProfile();
            // A null layout or a layout without a space mesh yields an empty profile with
            // HasFacadeData false.
            if (layout == null) return p;

            ALayoutConfig c = layout.LayoutConfigPublic;
            p.SourceName = c.layoutName;
            HeMesh3d mesh = c.spaceMesh;
            if (mesh == null)
                return p;

            Polyline facade = c.facadeBoundary;
            // A facade needs at least two points to give a distance to test against.
            bool hasFacade = facade != null && facade.IsValid && facade.Count > 1;
            p.HasFacadeData = hasFacade;

            double totalArea = 0.0;
            foreach (HeMesh3d.Face face in mesh.Faces)
            {
                object tObj = face.GetAttribute("type");
                string t = tObj as string;
                if (String.IsNullOrWhiteSpace(t))
                {
                    // Untyped fill cell — do not create a synthetic room type for it.
                    continue;
                }
                if (String.Equals(t, "circulation", StringComparison.OrdinalIgnoreCase)) continue;

                Polyline poly = face.ToPolyline();
                if (poly == null || !poly.IsClosed) continue;

                double ar = 0.0;
                // The absolute value makes area independent of winding; if the computation returns
                // null the face still counts with zero area.
                AreaMassProperties amp = AreaMassProperties.Compute(poly.ToNurbsCurve());
                if (amp != null) ar = Math.Abs(amp.Area);

                // The 0.2 tolerance is in model units.
                bool touches = hasFacade && FaceTouchesFacade(poly, facade, 0.2);

                RoomTypeProfile rt;
                if (!p.ByType.TryGetValue(t, out rt))
                {
                    rt = new RoomTypeProfile { RoomType = t };
                    p.ByType[t] = rt;
                }
                rt.Count++;
                rt.TotalArea += ar;
                if (touches) rt.FacadeAccess = true;
                totalArea += ar;
            }

            // For example, bedroom faces totalling 30 and kitchen faces totalling 10 give
            // fractions 0.75 and 0.25; if all areas are zero, every fraction stays 0.
            if (totalArea > 0.0)
            {
                foreach (RoomTypeProfile rt in p.ByType.Values)
                    rt.AreaFraction = rt.TotalArea / totalArea;
            }
            return p;
        }

        /// <summary>
        /// Only edge midpoints are tested, so a face meeting the facade at a corner alone, or at an
        /// edge whose midpoint lies farther than tol, is not counted as touching.
        /// </summary>
        private static bool FaceTouchesFacade(Polyline facePoly, Polyline facade, double tol)
        {
            for (int i = 0; i < facePoly.Count - 1; i++)
            {
                Point3d mid = facePoly[i] + (facePoly[i + 1] - facePoly[i]) * 0.5;
                if (AFnPolyline.DistanceTo(facade, mid) < tol) return true;
            }
            return false;
        }
    }
}
