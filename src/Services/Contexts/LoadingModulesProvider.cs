/*
 * Reports Loading until the shared UserConfig resource holds a Modules value, then reports
 * Undefined. Its tooltip is fixed.
 */
namespace Elrelio.Client.Services.Contexts
{
    public class LoadingModulesProvider : SignalStateProvider
    {
        public override Data.SignalState SignalState =>
            Controllers.ServerResourceDataController<Data.Shared.UserConfig>.Resource.Value?.Modules != null ? Data.SignalState.Undefined : Data.SignalState.Loading;

        public override string GetTrayIconTooltip()
        {
            return "NIK - Loading Modules";
        }
    }
}
