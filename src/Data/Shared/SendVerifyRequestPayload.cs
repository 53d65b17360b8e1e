/*
 * Carries a verifier user id, an interaction type, a free-text note and a UserConfidenceId.
 */
using System;

namespace Elrelio.Client.Data.Shared
{
    public class SendVerifyRequestPayload
    {
        public Guid VerifierUserId { get; set; }
        public string InteractionType { get; set; }
        public string Note { get; set; }
        public Guid UserConfidenceId { get; set; }
    }
}
