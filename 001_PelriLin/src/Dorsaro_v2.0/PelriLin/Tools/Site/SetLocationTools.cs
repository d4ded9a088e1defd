/*
 * Two plain result containers with no behaviour. SiteLocationResult holds a resolved address with
 * its latitude and longitude. SiteContextLoadResult holds counts of imported buildings, roads,
 * parks and water features, plus elevation, extent and whether terrain was found.
 */
using System.Net.Http;
using System.Text.Json;

namespace PelriLin.Tools.Site
{
    /// <summary>
    /// Internal data model for geocode results.
    /// </summary>
    public class SiteLocationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// Unlike Message, FormattedAddress has no initializer, so it stays null until something
        /// assigns it.
        /// </summary>
        public string FormattedAddress { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    /// <summary>
    /// Internal data model for geodata import results.
    /// </summary>
    public class SiteContextLoadResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public int BuildingCount { get; set; }
        public int RoadCount { get; set; }
        public int ParkCount { get; set; }
        public int WaterCount { get; set; }
        public double ElevationMeters { get; set; }
        public double ExtentWidthMeters { get; set; }
        public double ExtentDepthMeters { get; set; }
        public bool HasTerrain { get; set; }
    }
}
