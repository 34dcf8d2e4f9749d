/*
 * Plain record of one saved connection entry: its id, display name, group, auth token, notes, MAC
 * list, last connect time and order.
 */
namespace TaltaVo.Services;

public sealed class SavedLocation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string AuthToken { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<string> Macs { get; set; } = new();
    public DateTime? LastConnected { get; set; }
    public int Order { get; set; }
}
