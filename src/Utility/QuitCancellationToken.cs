using System.Threading;
using UnityEngine;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// A token cancelled when the application quits.
    /// </summary>
    public static class QuitCancellationToken
    {
        /// <summary>
        /// Built on the class's first use, so the quitting handler exists before any token is
        /// handed out.
        /// </summary>
        private static readonly CancellationTokenSource source = CreateSource();

        public static CancellationToken CancellationToken => source.Token;

        private static CancellationTokenSource CreateSource()
        {
            var cts = new CancellationTokenSource();
            // Cancel runs inside the quitting event, and the token's registered callbacks run
            // synchronously within it.
            Application.quitting += cts.Cancel;
            return cts;
        }
    }
}
