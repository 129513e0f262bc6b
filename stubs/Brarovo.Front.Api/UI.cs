// Stands in for the host's plug-in API: the view manager handed to a plug-in's menu button.
namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
    }
}
