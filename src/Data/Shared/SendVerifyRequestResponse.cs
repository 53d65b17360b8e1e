/*
 * Holds a single VerificationRequestId Guid.
 */
using System;

namespace Elrelio.Client.Data.Shared
{
    public class SendVerifyRequestResponse
    {
        public Guid VerificationRequestId { get; set; }
    }
}
