// Stand-in for Syncfusion Blazor Maps (see SfMaps): what tooltip settings need of their marker.
namespace Syncfusion.Blazor.Maps;

public interface IMapsMarker
{
    void SetTooltip(string? valuePath);
}
