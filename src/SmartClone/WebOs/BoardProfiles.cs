using System.Text.Json.Nodes;

namespace SmartClone.WebOs;

/// <summary>A mainboard family: which panel file its firmware uses, its logo files and sizes,
/// and the full panel profile for each resolution it can drive.</summary>
public class BoardProfile
{
    public string Name, Kind, PanelFile;
    public Dictionary<string, Size> Logos = new();
    public JsonObject Resolutions = new();

    public JsonObject Resolution(string name) => name != null ? Resolutions[name] as JsonObject : null;
}

public static class BoardProfiles
{
    /// <summary>Reads the board table shipped with the program (embedded SmartClone.webos_boards.json).</summary>
    public static List<BoardProfile> Load(Action<string> log)
    {
        var list = new List<BoardProfile>();
        try
        {
            using var s = typeof(BoardProfiles).Assembly.GetManifestResourceStream("SmartClone.webos_boards.json");
            foreach (JsonObject b in JsonNode.Parse(s)!.AsArray())
            {
                var p = new BoardProfile { Name = (string)b["name"], Kind = (string)b["kind"], PanelFile = (string)b["panelFile"] };
                foreach (var kv in b["logos"].AsObject()) p.Logos[kv.Key] = new Size((int)kv.Value[0], (int)kv.Value[1]);
                if (b["resolutions"] is JsonObject r) p.Resolutions = (JsonObject)r.DeepClone();
                list.Add(p);
            }
            log("Board profiles: " + list.Count);
        }
        catch (Exception e) { log("Board profiles unreadable: " + e.Message); }
        return list;
    }
}
