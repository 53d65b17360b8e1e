/*
 * Base for components that periodically fetch one resource from the server and keep it in a static
 * ServerResource. Update starts a poll coroutine when the poll period has elapsed or the backoff
 * allows a retry. Each poll marks that a fetch was tried; only a non-null result is stored, resets
 * the backoff as a success and is announced through onResourceUpdate. Subclasses supply the fetch,
 * and returning null counts as a failure.
 */
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Data;
using Elrelio.Client.Utility;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Services.Controllers;

public abstract class ServerResourceDataController<T> : MonoBehaviour where T : class
{
    /// <summary>
    /// A static in a generic class exists once per closed type, so every controller with the same T
    /// shares this resource, and it outlives any single instance.
    /// </summary>
    public static ServerResource<T> Resource { get; private set; } = new();

    [Tooltip("Number of seconds between fetch requests")]
    [SerializeField]
    private float pollPeriod = 900;
    [Tooltip("Settings for fetching the user config")]
    [SerializeField]
    private ExponentialBackoff fetchBackoff;
    private double nextQueryTime = 0;

    [Tooltip("Called when the stored resource is updated")]
    [SerializeField]
    private UnityEvent<ServerResource<T>> onResourceUpdate;

    protected abstract Task<T> FetchResourceAsync(CancellationToken cancellationToken = default);

    protected virtual void Start()
    {
        // Announces whatever is stored at start, which may be a value fetched by an earlier
        // instance or nothing yet.
        onResourceUpdate.Invoke(Resource);
    }

    protected virtual void OnEnable()
    {
        // Zero makes the first Update after each enable poll at once.
        nextQueryTime = 0;
    }

    protected virtual void Update()
    {
        // For example, with pollPeriod 900, a poll started at 10 s schedules the next one for 910
        // s, unless the backoff asks for a retry sooner.
        if (Time.realtimeSinceStartupAsDouble > nextQueryTime ||
            fetchBackoff.ShouldAttempt)
        {
            StartCoroutine(PollCrt());
        }
    }

    private IEnumerator PollCrt()
    {
        // The next time is set before waiting, so the timer condition does not start another poll
        // on the following frames while this one is in flight.
        nextQueryTime = Time.realtimeSinceStartupAsDouble + pollPeriod;

        fetchBackoff.BeginAttempt();
        var task = FetchResourceAsync(destroyCancellationToken);
        yield return new WaitUntil(() => task.IsCompleted);

        T result;
        // A faulted or cancelled task is treated the same as a null result.
        if (!task.IsCompletedSuccessfully)
        {
            result = null;
        }
        else
        {
            result = task.Result;
        }

        //Mark that we attempted, but don't cache the result if it wasn't successful
        Resource.MarkTriedFetch();
        if (result != null)
        {
            fetchBackoff.EndAttempt(true);
            Resource.MarkSuccessfullyFetched(result);
            onResourceUpdate.Invoke(Resource);
        }
        else
        {
            fetchBackoff.EndAttempt(false);
        }
    }
}
