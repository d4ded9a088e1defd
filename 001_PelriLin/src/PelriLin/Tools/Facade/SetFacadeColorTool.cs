using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelriLin.Tools.Facade;

/// <summary>
/// Tool that tints already-placed facade components with a custom colour while
/// keeping their material name. The motivating use is MATCHING A TONE FROM A
/// REFERENCE IMAGE: the agent reads the dominant colour of (say) TWO different
/// string_course bands in the image and applies it to each, without changing
/// the material (so the PBR material still resolves). Also lets the agent
/// apply a colour the user named directly.
/// </summary>
public class SetFacadeColorTool
{
    private readonly IFacadeAuthoringToolContext _context;

    public SetFacadeColorTool(IFacadeAuthoringToolContext context) => _context = context;

    public ToolDefinition GetDefinition() => new()
    {
        Name = "set_facade_color",
        Description = "Tints facade components that are ALREADY on the building with a CUSTOM colour, KEEPING their material name (the name still drives the downstream PBR material; the colour rides along as a tint). "
            + "Use this to MATCH A TONE from a reference image (read the dominant colour of that component in the image and pass it as hex) or a colour the user named "
            + "(e.g. 'sage green panels'). Pick the component type and a hex colour. Limit the region with levels/units/ids (omit for the whole building). "
            + "To set a tone while CREATING a component, use the 'color' parameter on the create_* tool instead. "
            + "NOTE: glazing/glass is never colour-tinted (a tint is opaque and would turn windows into solid panels) — glass stays clear, so tint only the opaque "
            + "elements (panels, spandrel, mullions, base, ornaments). To change how the glass reads, set its material to 'glass' with set_facade_material instead.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_ids"] = FacadeToolArgs.BuildingIdsProp(),
                ["component"] = new()
                {
                    Type = "string",
                    Description = "Which component type to tint.",
                    Enum = new System.Collections.Generic.List<string> { "cladding", "pilasters", "string_course", "horizontal_louvers", "vertical_louvers", "louvers", "railings", "all" }
                },
                ["color"] = new()
                {
                    Type = "string",
                    Description = "Tint as a hex colour like \"#8a9a5b\". Match it to the reference image's tone for that component, or to the colour the user named."
                },
                ["levels"] = FacadeToolArgs.LevelsProp(),
                ["units"] = FacadeToolArgs.UnitsProp(),
                ["ids"] = FacadeToolArgs.IdsProp()
            },
            Required = new List<string> { "component", "color" }
        },
        ExecuteAsync = ExecuteAsync
    };

    private async Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        string component = FacadeToolArgs.GetString(args, "component", "all") ?? "all";
        string color = FacadeToolArgs.GetString(args, "color", null)!;
        var result = await _context.SetFacadeColorAsync(component, color, FacadeToolArgs.BuildTarget(args));
        return FacadeToolArgs.ToToolResult(result);
    }
}
