/*
 * Activates a signal context, with an optional soft activation flag.
 */
namespace Elrelio.Client.Services.Contexts
{
    public interface ISignalContextManager
    {
        public void ActivateContext(SignalContext context, bool softActivate = false);
    }
}
