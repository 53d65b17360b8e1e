/*
 * Lists the refresh lifecycle states and declares an interface for any component that reports its
 * current state.
 */
namespace Elrelio.Client.UI.Components
{
    public enum RefreshState
    {
        Inactive,
        Active,
        Refreshing,
        CooldownSuccess,
        CooldownFail,
    }

    public interface IRefreshStateSource
    {
        public RefreshState GetRefreshState();
    }
}
