using PelriLin.Abstractions;
using PelriLin.Agents;
using PelriLin.Tools;
using PelriLin.Tools.Building;
using PelriLin.Tools.Facade;
using PelriLin.Tools.Layout;
using PelriLin.Tools.Site;
using PelriLin.Tools.Urbanism;

namespace PelriLin.Host
{
    /// <summary>
    /// The plug-in's start: creates the tool contexts on the active Rhino document, registers every tool
    /// family on one <see cref="ToolRegistry"/> and builds the <see cref="BuildingDesignAgent"/> on the
    /// language model the host hands in. A context the host hands in takes the place of the one made here.
    /// </summary>
    public class DorsaroPlugIn
    {
        public BuildingDesignAgent Agent { get; }
        public ToolRegistry Tools { get; } = new();
        public IBuildingToolContext? Building { get; }
        public GeometryAuthoringToolContext Geometry { get; } = new();

        public DorsaroPlugIn(ILLMProvider provider,
            IBuildingToolContext? building = null,
            ILayoutToolContext? layout = null,
            ILayoutQueryToolContext? layoutQuery = null,
            IFacadeQueryToolContext? facadeQuery = null,
            IFacadeAuthoringToolContext? facadeAuthoring = null,
            ISiteContextToolContext? site = null,
            IUrbanismToolContext? urbanism = null)
        {
            urbanism ??= new UrbanismToolContext();
            Building = building ?? new BuildingToolContext(urbanism as UrbanismToolContext);
            Tools.RegisterBuildingTools(Building);
            Tools.RegisterGeometryAuthoringTools(Geometry);
            Tools.RegisterLayoutTools(layout ?? new LayoutToolContext(Building));
            Tools.RegisterLayoutQueryTools(layoutQuery ?? new LayoutQueryToolContext(Building));
            Tools.RegisterFacadeQueryTools(facadeQuery ?? new FacadeQueryToolContext(Building));
            Tools.RegisterFacadeAuthoringTools(facadeAuthoring ?? new FacadeAuthoringToolContext(Building));
            Tools.RegisterSiteContextTools(site ?? new SiteContextToolContext());
            Tools.RegisterUrbanismTools(urbanism);
            Agent = new BuildingDesignAgent(provider, Tools);
        }

        /// <summary>Urban (masterplan) mode of the agent and of the building context.</summary>
        public bool IsUrbanMode
        {
            get => Agent.IsUrbanMode;
            set
            {
                Agent.IsUrbanMode = value;
                if (Building != null) Building.IsUrbanMode = value;
            }
        }
    }
}
