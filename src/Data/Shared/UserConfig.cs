/*
 * Looks up modules on a user configuration by exact, case-sensitive name. A null config or a null
 * module array gives false instead of throwing.
 */
using Newtonsoft.Json;
using System.Linq;

namespace Elrelio.Client.Data.Shared
{
    public class UserConfig
    {
        public UserModule[] Modules { get; set; }
    }

    public static class UserConfigUtility
    {
        public static bool IsModulePresent(this UserConfig config, string module)
        {
            return config?.Modules?.Any(m => m.Name == module) ?? false;
        }

        /// <summary>
        /// Unlike IsModulePresent, the same module must also be Enabled; a present but disabled
        /// module gives false.
        /// </summary>
        public static bool IsModuleEnabled(this UserConfig config, string module)
        {
            return config?.Modules?.Any(m => m.Name == module && m.Enabled) ?? false;
        }
    }
}
