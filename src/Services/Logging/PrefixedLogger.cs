using UnityEngine;
using Object = UnityEngine.Object;

namespace Elrelio.Client.Services.Logging
{
    /// <summary>
    /// Logger that prefixes every message with its name
    /// </summary>
    public class PrefixedLogger : ICustomLogger
    {
        public string Name { get; private set; }

        public PrefixedLogger(string name)
        {
            this.Name = name;
        }
        
        /// <summary>
        /// For example, name "LocationServiceManager" and message "Started" give
        /// "[LocationServiceManager] Started".
        /// </summary>
        public string FormatLog(object msg)
        {
            return $"[{Name}] {msg}";
        }
    }
}
