using System.Threading.Tasks;

namespace PelriLin.Tools.Site;

/// <summary>
/// Interface the host app implements so site tools can geocode an address, resolve coordinates and
/// show the real-world surroundings map. Addition point the same way other *ToolContext interfaces
/// extend the registry: an agent that has no IHost skips these tools, so the urbanism/building flows
/// keep working without site data.
/// </summary>
public interface ISiteContextToolContext
{
    /// <summary>Geocode an address/place and install its coordinates as the site.</summary>
    Task<SiteLocationResult> SetLocationFromAddressAsync(string address);

    /// <summary>Apply real coordinates directly (for a host that geocodes its own way).</summary>
    Task<SiteLocationResult> SetLocationFromCoordinatesAsync(double latitude, double longitude);

    /// <summary>
    /// Fetch the whole site surroundings ONCE (buildings + streets + height map, ~0.5 km) and
    /// generate parcels / roads / a district-appropriate typology, deriving building volumes
    /// strictly within each lot. defaultBuildingLevels is the per-building level count — pass the
    /// user's explicit basamento and residential floor count (basamento + residential). The data
    /// outlives the scene: wider zooms reframe, street-visibility checks read real street polylines.
    /// </summary>
    Task<SiteContextLoadResult> LoadContextAsync(int defaultBuildingLevels);
}
