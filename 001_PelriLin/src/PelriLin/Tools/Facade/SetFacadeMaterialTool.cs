/*
 * Changes the material of facade components that already exist, and optionally recolours them in
 * the same call. ExecuteAsync reads the component, material and colour, and builds a target region
 * from building IDs, levels, units and ids through FacadeToolArgs. It then calls the context's
 * material setter. Only after that succeeds, and only when a colour was given, it calls the colour
 * setter on the same component and target.
 */
using System.Text.Json;
using PelriLin.Tools;

namespace PelriLin.Tools.Facade;

/// <summary>
/// Changes a facade's component MATERIAL / finish POST-CREATION — "make the pillars
/// brick", "make the cornice stone" — without rebuilding the facade.
/// </summary>
public class SetFacadeMaterialTool
{
    private readonly IFacadeAuthoringToolContext _context;

    public SetFacadeMaterialTool(IFacadeAuthoringToolContext context) => _context = context;

    public ToolDefinition GetDefinition() => new ToolDefinition
    {
        Name = "set_facade_material",
        Description =
            "Changes the MATERIAL / finish of facade components that are ALREADY on the building " +
            "(e.g. 'change the pillars to brick', 'make the cornice stone'). Pick the component " +
            "type and a material from the palette. Limit the region with levels/units/ids (omit " +
            "for the whole building). To set a material while CREATING a component, use the " +
            "'material' parameter on the create_* tool instead.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_ids"] = FacadeToolArgs.BuildingIdsProp(),
                ["component"] = new JsonSchemaProperty
                {
                    Type = "string",
                    Description = "Which component type to re-material.",
                    Enum = new List<string>
                    {
                        "cladding", "pilasters", "string_course",
                        "horizontal_louvers", "vertical_louvers", "louvers", "railings", "all"
                    }
                },
                ["material"] = new JsonSchemaProperty
                {
                    Type = "string",
                    Description = "Material/finish to apply.",
                    Enum = new List<string>
                    {
                        "brick", "glass", "aluminium", "concrete", "stone", "wood", "steel", "paint"
                    }
                },
                ["color"] = FacadeToolArgs.ColorProp(),
                ["levels"] = FacadeToolArgs.LevelsProp(),
                ["units"] = FacadeToolArgs.UnitsProp(),
                ["ids"] = FacadeToolArgs.IdsProp()
            },
            Required = new List<string> { "component", "material" }
        },
        ExecuteAsync = ExecuteAsync
    };

    private async Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        // "all" is passed as the fallback for component. Material is required by the schema, hence
        // the null-forgiving read.
        var component = FacadeToolArgs.GetString(args, "component", "all");
        var material = FacadeToolArgs.GetString(args, "material")!;
        var color = FacadeToolArgs.GetString(args, "color");
        var target = FacadeToolArgs.BuildTarget(args);

        var result = await _context.SetFacadeMaterialAsync(component, material, target);
        // Colour is applied only after a successful material change, so a failed or null material
        // result is reported unchanged. When the colour call runs, its result replaces the
        // material result, so the reported outcome is the colour call's.
        if (!string.IsNullOrWhiteSpace(color) && (result?.Success ?? false))
        {
            result = await _context.SetFacadeColorAsync(component, color, target);
        }
        return FacadeToolArgs.ToToolResult(result);
    }
}
