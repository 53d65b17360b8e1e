/*
 * Wraps pipe traffic in an envelope that holds a Guid naming the kind and the payload as its own
 * JSON string. FromData builds one for sending, and TryRead returns false on a type mismatch,
 * unparsable Data or a null result.
 */
using Newtonsoft.Json;
using System;

namespace Elrelio.Client.Services.Pipes
{
    public class PipeMessage
    {
        public Guid MessageType;
        public string Data;

        public static PipeMessage FromData<T>(Guid messageType, T data)
        {
            return new PipeMessage { MessageType = messageType, Data = JsonConvert.SerializeObject(data) };
        }

        public bool TryRead<T>(Guid expectedType, out T data)
        {
            data = default;
            if (MessageType != expectedType)
                return false;

            try
            {
                data = JsonConvert.DeserializeObject<T>(Data);
                return data != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
