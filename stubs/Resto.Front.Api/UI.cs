// Stand-in for iikoFront's plugin API (Resto.Front.Api): the view manager, which the plugin only hands on.
namespace Resto.Front.Api.UI;

/// <summary>
/// iikoFront's dialogs and views.
/// </summary>
public interface IViewManager
{
}
