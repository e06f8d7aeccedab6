/*
 * Panel data model for JSON, with two computed properties left out of serialization: an owner
 * check and a fallback title.
 */
using System.Text.Json.Serialization;

namespace Merchant.Core;

public sealed class Panel
{
    public string Id { get; set; } = "";
    public string Revision { get; set; } = "";
    public PanelData Data { get; set; } = new();
    public string? Role { get; set; }

    [JsonIgnore] public bool IsOwner => Role == "owner";

    [JsonIgnore]
    public string Title
    {
        get
        {
            // An empty or null Data.Title falls back to Id.
            if (!string.IsNullOrEmpty(Data.Title)) return Data.Title!;
            return Id;
        }
    }
}

public sealed class PanelsReply
{
    public List<Panel> Items { get; set; } = new();
}
