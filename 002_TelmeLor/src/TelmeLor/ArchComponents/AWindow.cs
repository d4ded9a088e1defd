/*
 * Builds plan linework for a window set in a wall: two jamb rectangles through the full wall depth
 * at the ends of the opening, four short frame pieces on the wall centre line, and two thin glass
 * strips, all laid out along the X axis of transform about its origin. The constructor only stores
 * sizes, and GetGeometry returns frame and glass outlines in separate lists.
 */
using System.Collections.Generic;

using Rhino.Geometry;

namespace TelmeLor.ArchComponents
{
    public class AWindow
    {
        /// <summary>
        /// These are set only by the five-argument constructor. The parameterless one leaves every
        /// size at zero and the plane at its default, so the rectangles built from it have no
        /// extent.
        /// </summary>
        Plane transform;
        double wallWidth;
        double width;
        double height;
        double frameWidth;

        public AWindow()
        {

        }

        public AWindow(Plane transform, double wallWidth, double width, double height, double frameWidth)
        {
            this.transform = transform;
            this.wallWidth = wallWidth;
            this.width = width;
            this.height = height;
            this.frameWidth = frameWidth;
        }

        /// <summary>
        /// Each rectangle is built on a plane through a point on the X axis of transform. Its X
        /// interval runs along the opening and its Y interval runs across the wall. Example with
        /// width 2 and frameWidth 0.1: the jambs cover X -1 to -0.9 and 0.9 to 1.
        /// </summary>
        public void GetGeometry(out List<Polyline> framePolys, out List<Polyline> glassPolys)
        {
            glassPolys = new List<Polyline>();
            framePolys = new List<Polyline>();

            Vector3d xAxis = transform.XAxis;
            Vector3d yAxis = transform.YAxis;
            double halfWall = wallWidth * 0.5;

            // left frame
            Plane leftPlane = new Plane(transform.Origin + xAxis * width * -0.5, xAxis, yAxis);
            Interval leftX = new Interval(0, frameWidth);
            Interval leftY = new Interval(-halfWall, halfWall);
            Rectangle3d leftRect = new Rectangle3d(leftPlane, leftX, leftY);
            Polyline leftPoly = leftRect.ToPolyline();
            framePolys.Add(leftPoly);

            // right frame
            Plane rightPlane = new Plane(transform.Origin + xAxis * width * 0.5, xAxis, yAxis);
            Interval rightX = new Interval(-frameWidth, 0);
            Interval rightY = new Interval(-halfWall, halfWall);
            Rectangle3d rightRect = new Rectangle3d(rightPlane, rightX, rightY);
            Polyline rightPoly = rightRect.ToPolyline();
            framePolys.Add(rightPoly);

            // outer top frame
            Plane originTopFrame = new Plane(transform.Origin + xAxis * (width * -0.5 + frameWidth), xAxis, yAxis);
            // Each frame piece is frameWidth long and reaches half a frameWidth to either side of
            // the centre line. With width 2 and frameWidth 0.1 they sit at X -0.9 to -0.8, 0.8 to
            // 0.9, 0 to 0.1 and -0.1 to 0, and the last two meet at the origin.
            Interval xTopFrame = new Interval(0, frameWidth);
            Interval yTopFrame = new Interval(-frameWidth * 0.5, frameWidth * 0.5);
            Rectangle3d topRect = new Rectangle3d(originTopFrame, xTopFrame, yTopFrame);
            Polyline topPoly = topRect.ToPolyline();
            framePolys.Add(topPoly);

            // inner top frame
            Plane originTopFrameInner = new Plane(transform.Origin + xAxis * (width * 0.5 - frameWidth), xAxis, yAxis);
            Interval xTopFrameInner = new Interval(-frameWidth, 0);
            Interval yTopFrameInner = new Interval(-frameWidth * 0.5, frameWidth * 0.5);
            Rectangle3d topRectInner = new Rectangle3d(originTopFrameInner, xTopFrameInner, yTopFrameInner);
            Polyline topPolyInner = topRectInner.ToPolyline();
            framePolys.Add(topPolyInner);

            // outer bottom frame
            Plane originBottomFrame = new Plane(transform.Origin + xAxis * frameWidth, xAxis, yAxis);
            Interval xBottomFrame = new Interval(-frameWidth, 0);
            Interval yBottomFrame = new Interval(-frameWidth * 0.5, frameWidth * 0.5);
            Rectangle3d bottomRect = new Rectangle3d(originBottomFrame, xBottomFrame, yBottomFrame);
            Polyline bottomPoly = bottomRect.ToPolyline();
            framePolys.Add(bottomPoly);

            // inner bottom frame
            Plane originBottomFrameInner = new Plane(transform.Origin + xAxis * -frameWidth, xAxis, yAxis);
            Interval xBottomFrameInner = new Interval(0, frameWidth);
            Interval yBottomFrameInner = new Interval(-frameWidth * 0.5, frameWidth * 0.5);
            Rectangle3d bottomRectInner = new Rectangle3d(originBottomFrameInner, xBottomFrameInner, yBottomFrameInner);
            Polyline bottomPolyInner = bottomRectInner.ToPolyline();
            framePolys.Add(bottomPolyInner);

            // left glass
            double newWidth = width * 0.25 - frameWidth;
            // newWidth is a half-width: each pane reaches width/4 minus frameWidth to either side
            // of its centre at ±width/4. With width 2 and frameWidth 0.1, newWidth is 0.4, so the
            // panes run from -0.9 to -0.1 and from 0.1 to 0.9.
            Plane originLeftGlass = new Plane(transform.Origin + xAxis * width * -0.25, xAxis, yAxis);
            Interval xLeftGlass = new Interval(-newWidth, newWidth);
            // The glass depth is a fixed ±0.01, independent of wallWidth and frameWidth.
            Interval yLeftGlass = new Interval(-0.01, 0.01);
            Rectangle3d leftGlass = new Rectangle3d(originLeftGlass, xLeftGlass, yLeftGlass);
            Polyline leftGlassPoly = leftGlass.ToPolyline();
            glassPolys.Add(leftGlassPoly);

            // right glass
            Plane originRightGlass = new Plane(transform.Origin + xAxis * width * 0.25, xAxis, yAxis);
            Interval xRightGlass = new Interval(-newWidth, newWidth);
            Interval yRightGlass = new Interval(-0.01, 0.01);
            Rectangle3d rightGlass = new Rectangle3d(originRightGlass, xRightGlass, yRightGlass);
            Polyline rightGlassPoly = rightGlass.ToPolyline();
            glassPolys.Add(rightGlassPoly);
        }
    }
}
