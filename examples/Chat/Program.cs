// The host's part of Dorsaro in a console: hands the language-model stand-in to the plug-in's start,
// relays each typed line to the agent and prints its progress and reply.
//   /urban on|off                  switches the agent between building and urban (masterplan) mode
//   /building <type> <guid...>     builds a building (outline, level_outline or graph) with its units from curves in the document
using LanguageModel;
using PelriLin.Host;
using Rhino;
using Rhino.Geometry;
using TelmeLor.Architecture;

const int LevelCount = 5;
const double LevelHeight = 3.0;

var plugIn = new DorsaroPlugIn(new LanguageModelProvider());
int nextBuildingId = 0;
Console.WriteLine("Dorsaro chat. Type a request; /urban on|off; /building <outline|level_outline|graph> <guid...>.");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "/urban" && words.Length == 2)
    {
        plugIn.IsUrbanMode = words[1] == "on";
        Console.WriteLine(plugIn.IsUrbanMode ? "Urban mode." : "Building mode.");
    }
    else if (words[0] == "/building" && words.Length > 2)
        Console.WriteLine(HandOverBuilding(words[1], words.Skip(2)));
    else
    {
        var reply = await plugIn.Agent.ProcessAsync(line, progress =>
            Console.WriteLine($"  ... {progress.Summary} {progress.ToolArguments}{progress.AssistantText}"));
        Console.WriteLine(reply.Error ? reply.ErrorMessage : reply.Content);
    }
}

string HandOverBuilding(string type, IEnumerable<string> guids)
{
    var curves = new List<Curve>();
    foreach (var guid in guids)
    {
        var curve = Guid.TryParse(guid, out var id) ? RhinoDoc.ActiveDoc.Objects.FindId(id)?.Geometry as Curve : null;
        if (curve == null) return $"No curve {guid} in the document.";
        curves.Add(curve);
    }
    if (plugIn.Building == null) return "No building context to hand the building to.";

    ABuildingBase building = type switch
    {
        "outline" => new ABuildingOutline(curves, new List<Curve>(), LevelCount, LevelHeight, nextBuildingId, new List<Curve>()),
        "level_outline" => new ABuildingLevelOutline(curves, new List<Curve>(), new List<Curve>(), nextBuildingId),
        "graph" => new ABuildingGraph(curves.Select(c => c.TryGetPolyline(out var polyline) ? polyline : null).ToList(),
            2.0, 8.0, LevelCount, LevelHeight, 4.0, 18.0, EBuildingType.double_loaded, nextBuildingId),
        _ => null
    };
    if (building == null) return $"Unknown building type '{type}' (outline, level_outline or graph).";
    building.CreateUnits<AUnit>();
    plugIn.Building.SetCurrentBuilding(building);
    return $"Building {nextBuildingId++} ({type}) handed to the agent.";
}
