namespace PelriLin.Tools.Facade;

// Authoring parameter records for the facade generators.
// Pure data: no Rhino/GH references, no UI state, no side effects.

/// <summary>
/// Shared per-surface "gap/inset" controls between the component and the cell edge;
/// negative = oversize/overlap.
/// </summary>
public abstract class GappedFacadeParams
{
    public double TopOffset { get; set; } = 0.0;
    public double BottomOffset { get; set; } = 0.0;
    public double LeftOffset { get; set; } = 0.0;
    public double RightOffset { get; set; } = 0.0;
    /// <summary>Optional color.</summary>
    public string? Color { get; set; }
}

/// <summary>Opaque panel parameters.</summary>
public class SolidPanelParams : GappedFacadeParams
{
    public double Depth { get; set; } = 0.2;
    /// <summary>Relief varies across the surface.</summary>
    public double? DepthMax { get; set; } = null;
    public string? Material { get; set; } = null;
}

/// <summary>Curtain wall panel/mullion lattice parameters.</summary>
public class CurtainWallParams : GappedFacadeParams
{
    public double PanelHeight { get; set; } = 2.4;
    public double PanelMaxWidth { get; set; } = 1.8;
    public double MullionWidth { get; set; } = 0.05;
    public double MullionDepth { get; set; } = 0.05;
    public double GlazingDepth { get; set; } = 0.01;
    public double? PanelHeightMax { get; set; } = null;
    public double? PanelMaxWidthMax { get; set; } = null;
    public string? Material { get; set; } = null;
}

/// <summary>Pilaster parameters.</summary>
public class PilasterParams : GappedFacadeParams
{
    public double Width { get; set; } = 0.2;
    public double Depth { get; set; } = 0.6;
    public double? WidthMax { get; set; } = null;
    public double? DepthMax { get; set; } = null;
    public string? Material { get; set; } = null;

    /// <summary>Which vertical edges get flanking pilasters: "left", "right", or "both".</summary>
    public string Side { get; set; } = "both";

    /// <summary>Normalized parameter along the strip; 0.5 = center.</summary>
    public double NoseParam { get; set; } = 0.5;

    /// <summary>Width of the nose region on the strip (world units).</summary>
    public double NoseWidth { get; set; } = 0.05;

    /// <summary>0 = no chamfer; >0 = chamfer depth on the nose shoulders.</summary>
    public double ChamferDepth { get; set; } = 0.0;
}

/// <summary>
/// String-course parameters — a horizontal band running along the top (cornice/eave side) or bottom
/// (plinth type) of each facade face.
/// </summary>
public class StringCourseParams : GappedFacadeParams
{
    /// <summary>Where the band runs: "top" (cornice/eave) or "bottom" (plinth).</summary>
    public string Position { get; set; } = "top";

    /// <summary>Band height (vertical size), world units.</summary>
    public double Height { get; set; } = 0.2;

    /// <summary>Band depth (projection out of the plane).</summary>
    public double Depth { get; set; } = 0.6;

    public double? HeightMax { get; set; } = null;
    public double? DepthMax { get; set; } = null;
    public string? Material { get; set; } = null;

    /// <summary>Normalized parameter along the profile; 0.5 = center, 0/1 = slanted to one end.</summary>
    public double NoseParam { get; set; } = 0.5;

    /// <summary>Width of the nose region on the profile (world units).</summary>
    public double NoseWidth { get; set; } = 0.05;

    /// <summary>0 = no chamfer; >0 = chamfer depth on the nose shoulders.</summary>
    public double ChamferDepth { get; set; } = 0.0;
}

/// <summary>Louver fin array parameters.</summary>
public class LouverParams : GappedFacadeParams
{
    public double Separation { get; set; } = 0.2;
    public double Depth { get; set; } = 0.2;
    public double Thickness { get; set; } = 0.05;
    public double AngleDeg { get; set; } = 0.0;
    public double FacadeOffset { get; set; } = 0.4;
    /// <summary>Fin density varies across the facade.</summary>
    public double? SeparationMax { get; set; } = null;
    public double? DepthMax { get; set; } = null;
    public double? AngleDegMax { get; set; } = null;
    public double? FacadeOffsetMax { get; set; } = null;
    public string? Material { get; set; } = null;
}

/// <summary>Railing parameters (mullion/bar type).</summary>
public class RailingMullionParams
{
    public double Height { get; set; } = 1.1;
    public double Width { get; set; } = 1.5;
    public string ProfileShape { get; set; } = "circular";
    public double MainProfileRadius { get; set; } = 0.025;
    public double SecondaryProfileRadius { get; set; } = 0.012;
    public int SecondaryHorizontalCount { get; set; } = 3;
}

/// <summary>Railing parameters (panel type).</summary>
public class RailingPanelParams
{
    public double Height { get; set; } = 1.1;
    public double Width { get; set; } = 1.5;
    public string Material { get; set; } = "solid";
    public double PanelThickness { get; set; } = 0.2;
    public bool IncludeTopRail { get; set; } = false;
    public string TopRailProfile { get; set; } = "circular";
    public double TopRailRadius { get; set; } = 0.02;
    public double TopRailHeightOffset { get; set; } = 0.05;
}
