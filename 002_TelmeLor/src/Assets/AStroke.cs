/*
 * Two data-only classes: a settings bag whose values come with defaults, and a result bag that
 * pairs a Rhino PolyCurve and Polyline with angle and junction counts.
 */
using Rhino.Geometry;

namespace TelmeLor
{
    /// <summary>
    /// Every option is an auto-property with an initializer, so a new instance already carries the
    /// defaults and callers set only what they change.
    /// </summary>
    public class AStrokeOptions
    {
        // [彩箭笔风格] 涂鸦拖拽笔强度（0 接近原始点，1 扫笔感最强）
        public double Strength { get; set; } = 0.5;
        public double ChordLength { get; set; } = 8.0;
        // 强力磁吸（若为坐标轴，且两端近似水平/竖直）
        public bool SnapAxis { get; set; } = true;
        // 强力磁吸（若平行到原始线，且两端近似水平/竖直）
        public bool SnapParallel { get; set; } = true;
        public double MinSegment { get; set; } = 0.25;
        public bool TangentContinuous { get; set; } = true;
    }

    public class AStrokeCurveResult
    {
        /// <summary>
        /// These are plain public fields, so they stay null or zero until the code building the
        /// result assigns them.
        /// </summary>
        public PolyCurve Curve;
        public Polyline Polyline;
        // [字母变形-调试] 拼好的顶点序列在折点处的最大切线角度（度）
        public double MaxTangentBreakDeg;
        // 折点分离：上半（已平滑的圆弧段）内部的最大折点角（度），对应 TangentContinuous 平滑的目标
        public double MaxSmoothTangentBreakDeg;
        // 这一笔划上的 G1 折点（smooth）数量
        public int SmoothJunctionCount;
        // 这一笔划上的角点（corner）数量 = 无锚点字母上的辨识特征数量
        public int CornerJunctionCount;
        public int SmoothedRunBoundaryCount;
        // TangentContinuous=1 时，纯直线句段上原 segA/segB 中间各取一点（仿「直线锚点附近的两点」，度）
        public double MaxStraightTangentDisagreeDeg;
    }
}
