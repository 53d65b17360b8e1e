/*
 * Callback that receives the CollapseElement whose height changed.
 */
namespace Elrelio.Client.UI.Utility
{
    public interface IHeightChangeListener
    {
        void OnHeightChange(CollapseElement source);
    }
}
