/*
 * Fixed Guid identifiers for each pipe message kind, compared against PipeMessage.MessageType;
 * every access builds a new Guid that is equal by value to the last.
 */
using System;

namespace Elrelio.Client.Services.Pipes
{
    public static class PipeMessageTypes
    {
        public static Guid Confidences => new Guid("00000007-0000-0000-0000-000000000001");
        public static Guid FileConfidence => new Guid("00000007-0000-0000-0000-000000000002");
        public static Guid Notification => new Guid("00000007-0000-0000-0000-000000000003");
        public static Guid UnregisteredDevice => new Guid("00000007-0000-0000-0000-000000000004");
        public static Guid OutlookStatus => new Guid("00000007-0000-0000-0000-000000000005");
    }
}
