using PelriLin.Tools.Building;
using PelriLin.Tools.Facade;
using PelriLin.Tools.Geometry;
using PelriLin.Tools.Layout;
using PelriLin.Tools.Site;
using PelriLin.Tools.Urbanism;
namespace PelriLin.Tools
{
    /// <summary>
    /// Registry of all available tools that the agent can invoke.
    /// Tools are organized by category for filtered delivery to the LLM.
    /// </summary>
    public class ToolRegistry
    {
        private readonly Dictionary<string, ToolDefinition> _tools = new();

        /// <summary>
        /// Registers a tool in the registry.
        /// </summary>
        /// <param name="tool">The tool to register.</param>
        public void Register(ToolDefinition tool)
        {
            _tools[tool.Name] = tool;
        }

        /// <summary>
        /// Registers a tool with an explicit category.
        /// </summary>
        private void RegisterWithCategory(ToolDefinition tool, string category)
        {
            tool.Category = category;
            Register(tool);
        }

        /// <summary>
        /// Unregisters a tool by name.
        /// </summary>
        /// <param name="name">Tool name to remove.</param>
        /// <returns>True if removed, false if not found.</returns>
        public bool Unregister(string name)
        {
            return _tools.Remove(name);
        }

        /// <summary>
        /// Registers building authoring tools using the provided context.
        /// These tools are stateless - they receive a context interface that bridges
        /// to TelmeLor behaviors.
        /// </summary>
        /// <param name="context">Context providing access to behaviors and documents.</param>
        public void RegisterBuildingTools(IBuildingToolContext context)
        {
            RegisterWithCategory(new CreateBuildingTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryBuildingTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new ModifyBuildingTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new ComputeUnitMixTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new ApplyUnitSizeMixTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryBuildingContextTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryUnitsDataTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryWallsDataTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryDoorsDataTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryLevelCurvesTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryFacadeCurvesTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryDevelopmentMetricsTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryParcelsDataTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryUrbanismElementsTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new QueryMasterplanMetricsTool(context).GetDefinition(), "building_query");
            RegisterWithCategory(new FilletCornersTool(context).GetDefinition(), "building_geometry");
            RegisterWithCategory(new CreateSetbackTool(context).GetDefinition(), "building_geometry");
            RegisterWithCategory(new AddLevelsTool(context).GetDefinition(), "building_geometry");
            RegisterWithCategory(new RemoveLevelsTool(context).GetDefinition(), "building_geometry");
            RegisterWithCategory(new ChamferCornersTool(context).GetDefinition(), "building_geometry");
            RegisterWithCategory(new SetLevelHeightsTool(context).GetDefinition(), "building_geometry");
        }

        /// <summary>
        /// Registers geometry authoring tools using the provided context.
        /// </summary>
        public void RegisterGeometryAuthoringTools(IGeometryAuthoringToolContext context)
        {
            RegisterWithCategory(new QuerySceneTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new CreatePolylineTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new CreateRectangleTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new CreateLevelOutlinesTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new CreateCurveTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new CreatePrimitiveShapeTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new OffsetCurveTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new FilletCurveCornersTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new BooleanCurvesTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new GenerateLevelStackTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new TransformCurvesTool(context).GetDefinition(), "geometry_authoring");
            RegisterWithCategory(new DeleteGeometryTool(context).GetDefinition(), "geometry_authoring");
        }

        /// <summary>
        /// Registers layout authoring tools using the provided context.
        /// </summary>
        /// <param name="context">Context providing access to layout services and state.</param>
        public void RegisterLayoutTools(ILayoutToolContext context)
        {
            RegisterWithCategory(new ExtractRoomFeaturesTool(context).GetDefinition(), "layout");
            RegisterWithCategory(new RetrieveFurnitureTool(context).GetDefinition(), "layout");
            RegisterWithCategory(new GeneratePosesTool(context).GetDefinition(), "layout");
            RegisterWithCategory(new ScorePlacementsTool(context).GetDefinition(), "layout");
            RegisterWithCategory(new ApplyPlacementTool(context).GetDefinition(), "layout");
            RegisterWithCategory(new ClearFurnitureTool(context).GetDefinition(), "layout");
        }

        /// <summary>
        /// Registers layout query tools using the provided context.
        /// </summary>
        /// <param name="context">Context providing access to layout storage and room boundaries.</param>
        public void RegisterLayoutQueryTools(ILayoutQueryToolContext context)
        {
            RegisterWithCategory(new GetLayoutSchemaTool(context).GetDefinition(), "layout_query");
            RegisterWithCategory(new ScanUnitLayoutsTool(context).GetDefinition(), "layout_query");
            RegisterWithCategory(new ComputeRoomAreasTool(context).GetDefinition(), "layout_query");
        }

        /// <summary>
        /// Registers facade query tools using the provided context.
        /// </summary>
        /// <param name="context">Context providing read-only access to facade elements.</param>
        public void RegisterFacadeQueryTools(IFacadeQueryToolContext context)
        {
            RegisterWithCategory(new GetFacadeSchemaTool(context).GetDefinition(), "facade");
            RegisterWithCategory(new ScanFacadeElementsTool(context).GetDefinition(), "facade");
            RegisterWithCategory(new ComputeFacadeAreasTool(context).GetDefinition(), "facade");
            RegisterWithCategory(new QueryFacadeGeometryTool(context).GetDefinition(), "facade");
        }

        /// <summary>
        /// Registers facade authoring tools using the provided context.
        /// </summary>
        /// <param name="context">Context providing write access to facade elements.</param>
        public void RegisterFacadeAuthoringTools(IFacadeAuthoringToolContext context)
        {
            RegisterWithCategory(new CreateWindowPanelTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreateSolidPanelTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreateCurtainWallTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreatePilastersTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreateStringCourseTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreateHorizontalLouversTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreateVerticalLouversTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreateRailingMullionsTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreateRailingPanelTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new CreateFacadeFieldTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new ListFacadeSurfacesTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new RemoveFacadeComponentsTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new SetFacadeMaterialTool(context).GetDefinition(), "facade_authoring");
            RegisterWithCategory(new SetFacadeColorTool(context).GetDefinition(), "facade_authoring");
        }

        /// <summary>
        /// Registers site context tools using the provided context.
        /// These tools allow the agent to query the current site location and parcel geometry.
        /// </summary>
        /// <param name="context">Context providing access to city data and urbanism persistence services.</param>
        public void RegisterSiteContextTools(ISiteContextToolContext context)
        {
            RegisterWithCategory(new SetSiteLocationTool(context).GetDefinition(), "general");
            RegisterWithCategory(new LoadSiteContextTool(context).GetDefinition(), "general");
        }

        /// <summary>
        /// Registers urbanism masterplan tools. These tools give the agent explicit, iterative
        /// control over urban masterplan buildings: query metrics, add/remove levels, create
        /// setbacks and overhangs, and adjust graph building length.
        /// </summary>
        public void RegisterUrbanismTools(IUrbanismToolContext context)
        {
            RegisterWithCategory(new UrbanGetBuildingContextTool(context).GetDefinition(), "urbanism");
            RegisterWithCategory(new UrbanAddRemoveLevelsTool(context).GetDefinition(), "urbanism");
            RegisterWithCategory(new UrbanCreateSetbacksTool(context).GetDefinition(), "urbanism");
            RegisterWithCategory(new UrbanCreateOverhangsTool(context).GetDefinition(), "urbanism");
            RegisterWithCategory(new UrbanExtendShortenGraphTool(context).GetDefinition(), "urbanism");
            // Closed-loop optimization tools
            RegisterWithCategory(new UrbanGetMetricsTool(context).GetDefinition(), "urbanism");
            RegisterWithCategory(new UrbanSetTargetsTool(context).GetDefinition(), "urbanism");
            RegisterWithCategory(new UrbanEvaluateGapTool(context).GetDefinition(), "urbanism");
            // Per-parcel constraint tools
            RegisterWithCategory(new UrbanGetParcelConstraintsTool(context).GetDefinition(), "urbanism");
            RegisterWithCategory(new UrbanModifyParcelConstraintTool(context).GetDefinition(), "urbanism");
            // Masterplan regeneration tool
            RegisterWithCategory(new UrbanRegenerateTool(context).GetDefinition(), "urbanism");
        }

        /// <summary>
        /// Gets a tool definition by name.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <returns>Tool definition or null if not found.</returns>
        public ToolDefinition? Get(string name)
        {
            return _tools.TryGetValue(name, out var tool) ? tool : null;
        }

        /// <summary>
        /// Gets all registered tool definitions.
        /// </summary>
        public IEnumerable<ToolDefinition> GetAll() => _tools.Values;

        /// <summary>
        /// Gets tool definitions filtered to specific categories.
        /// </summary>
        /// <param name="categories">Categories to include.</param>
        /// <returns>Filtered tool definitions.</returns>
        public IEnumerable<ToolDefinition> GetByCategories(params string[] categories)
        {
            var categorySet = new HashSet<string>(categories);
            return _tools.Values.Where(t => categorySet.Contains(t.Category));
        }

        /// <summary>
        /// Executes a tool call and returns the result.
        /// </summary>
        /// <param name="call">Tool call to execute.</param>
        /// <returns>Result of the tool execution.</returns>
        public async Task<ToolResult> ExecuteAsync(ToolCall call)
        {
            var tool = Get(call.Name);
            if (tool == null)
            {
                return new ToolResult
                {
                    Success = false,
                    Content = $"Unknown tool: {call.Name}"
                };
            }

            return await tool.ExecuteAsync(call.Arguments);
        }
    }
}
