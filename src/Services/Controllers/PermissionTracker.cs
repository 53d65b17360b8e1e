/*
 * Tracks the grant status of one permission controller and raises OnPermissionsChange whenever the
 * status or the requesting flag changes. QueryPermissionCrt and RequestPermissionCrt are
 * coroutines that must be started by a MonoBehaviour. Each one waits for the controller's task,
 * then records its result, or Error if the task did not complete successfully. A running request
 * takes precedence over a query: a query is skipped while a request is running, and it discards
 * its result if a request began while it was waiting.
 */
using System;
using System.Collections;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using UnityEngine;

namespace Elrelio.Client.Services.Controllers;

public class PermissionTracker
{
    private ICustomLogger logger;

    public IPermissionController Controller { get; set; }
    public GrantStatus GrantStatus { get; private set; }
    public bool IsRequesting { get; private set; }

    public event EventHandler OnPermissionsChange;

    /// <summary>
    /// The label only prefixes log lines so that several trackers can be told apart.
    /// </summary>
    public PermissionTracker(string label)
    {
        logger = new PrefixedLogger($"PermissionTracker:{label}");
    }

    public IEnumerator QueryPermissionCrt()
    {
        if (!IsRequesting && Controller != null)
        {
            var task = Controller.QueryAuthorization(QuitCancellationToken.CancellationToken);
            // WaitUntil checks the task once per frame, so the result is handled on the main
            // thread.
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.IsCompletedSuccessfully)
            {
                //Make sure we didn't mess up our grant status while the query was in flight
                if (!IsRequesting && task.Result != GrantStatus)
                {
                    SetStatus(task.Result, false);
                }
            }
            else
            {
                logger.LogException(task.Exception);
                if (!IsRequesting)
                {
                    SetStatus(GrantStatus.Error, false);
                }
            }
        }
    }

    public IEnumerator RequestPermissionCrt()
    {
        if (IsRequesting)
        {
            yield break;
        }

        // Setting the requesting flag before the call makes in-flight queries drop their result
        // and makes a second request return at once. The status reads NotRequested while the
        // request runs.
        SetStatus(GrantStatus.NotRequested, true);
        var task = Controller.RequestAuthorization(QuitCancellationToken.CancellationToken);
        yield return new WaitUntil(() => task.IsCompleted);

        if (task.IsCompletedSuccessfully)
        {
            SetStatus(task.Result, false);
        }
        else
        {
            logger.LogException(task.Exception);
            SetStatus(GrantStatus.Error, false);
        }
    }

    private void SetStatus(GrantStatus status, bool isRequesting)
    {
        // Only a real change of either value is logged and announced, so repeated equal results
        // raise no event.
        if (status != GrantStatus || isRequesting != IsRequesting)
        {
            logger.Log($"Grant status changed to {status}{(isRequesting ? " (requesting)" : "")}");
            GrantStatus = status;
            IsRequesting = isRequesting;

            // Listeners receive this tracker as the sender and no event arguments.
            OnPermissionsChange.Invoke(this, null);
        }
    }
}
