/*
 * Pairs a fetched value of type T with the outcome, HTTP status code and error text copied from
 * the UnityWebRequest that produced it.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace Elrelio.Client.Services.Sensor
{
    public class FetchResult<T>
    {
        public T Result;
        public UnityWebRequest.Result RequestResult;
        public long ResponseCode;
        public string Error;

        public FetchResult()
        { }

        public FetchResult(T res, UnityWebRequest req)
        {
            Result = res;
            RequestResult = req.result;
            ResponseCode = req.responseCode;
            Error = req.error;
        }
    }
}
