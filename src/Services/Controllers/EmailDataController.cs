/*
 * Keeps the participant confidences for the selected email, fed by named-pipe messages, and
 * reports each change through onConfidencesUpdated along with its reason. OnMessage treats a
 * confidence message with no response as a new selection and sets the list to null until the
 * matching response arrives and is parsed from JSON. Update follows pipe failure and recovery, and
 * resets a list that is still null once emailTimeout passes. OverrideParticipant sends a status
 * change to the sensor service and swaps the returned entry into the list.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using Elrelio.Client.Services.Pipes;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Sensor;
using System;
using Newtonsoft.Json;
using Elrelio.Client.UI.Components.Toasts;
using Elrelio.Client.Services.Logging;

namespace Elrelio.Client.Services.Controllers
{
	public class EmailDataController : MonoBehaviour
	{
		/// <summary>
		/// The reason passed to listeners with each confidence update.
		/// </summary>
		public enum UpdateSource
		{
			Init,
			EmailSelection,
			EmailEvaluation,
			UpdateStatus,
			Error
		}

		private static ICustomLogger logger = new PrefixedLogger("EmailDataController");

		//| Events | ------------
		[Header("Events")]
		[Tooltip("Called when new email confidences are updated in any way")]
		[SerializeField] private UnityEvent<IReadOnlyList<TinyUserConfidence>, UpdateSource> onConfidencesUpdated;

		[Tooltip("Called when the Outlook status changes")]
		[SerializeField] private UnityEvent<OutlookStatusPipeMessage> onOutlookStatus;
		
		//| References | ------------
		[Header("References")]
		[SerializeField] private NamedPipeService namedPipeService;
		
		//| Options | ------------
		[Header("Options")]
		[SerializeField] private ToastData emailFailToast;
		[SerializeField] private ToastData emailTimeoutToast;
		/// <summary>
		/// Seconds, measured on the realtime clock, that a pending email may wait for its
		/// evaluation.
		/// </summary>
		[SerializeField] private float emailTimeout = 30;

		//| Properties | ------------
		List<TinyUserConfidence> confidences;
		public IReadOnlyList<TinyUserConfidence> Confidences => confidences;

		public UpdateSource LastUpdateSource { get; private set; }
		
		//| State | ------------
		private string lastResultIdentifier;
		private double lastResultTime;

		//| Public Methods | ------------
		public System.Collections.IEnumerator OverrideParticipant(string confidenceID, int flag)
		{
			// Wraps the private coroutine so callers can yield until the status update has
			// finished.
			yield return StartCoroutine(OverrideParticipantCrt(confidenceID, flag));
		}

		public void OnMessage(PipeMessage message)
		{
			if (!isActiveAndEnabled)
				return;

			// A confidence message with no request identifier falls through to the Outlook status
			// check.
			if(message.TryRead(PipeMessageTypes.Confidences, out EvaluationResult result) && result.Request?.Identifier != null)
			{
				// With no response yet, the list becomes null to mark it pending, and the timeout
				// clock starts now.
				if(result.Response == null)
				{
					lastResultIdentifier = result.Request.Identifier;
					lastResultTime = Time.realtimeSinceStartupAsDouble;
					SetCurrentParticipants(null, UpdateSource.EmailSelection);
				}
				else if(lastResultIdentifier == null || lastResultIdentifier == result.Request.Identifier)
				{
					// A response whose identifier differs from the pending one is dropped, but any
					// identifier is accepted when none is pending.
					lastResultIdentifier = result.Request.Identifier;
					lastResultTime = Time.realtimeSinceStartupAsDouble;
					SetCurrentParticipants(ParseConfidences(result.Response), UpdateSource.EmailEvaluation);
				}
			}
			else if(message.TryRead(PipeMessageTypes.OutlookStatus, out OutlookStatusPipeMessage statusMessage))
			{
				logger.Log("New Outlook status received: " + statusMessage.Status);
				onOutlookStatus.Invoke(statusMessage);
			}
		}

		//| Unity Hooks | ------------
		private void Awake()
		{
			SetCurrentParticipants(Array.Empty<TinyUserConfidence>(), UpdateSource.Init);
		}
		
		private void OnEnable()
		{
			Update();
		}
		
		private void Update()
		{
			// Each branch checks LastUpdateSource, so the Error update fires once when the pipe
			// fails and the reset fires once when it recovers.
			if(LastUpdateSource != UpdateSource.Error && namedPipeService.DidPipeFail)
				SetCurrentParticipants(null, UpdateSource.Error);
			else if(LastUpdateSource == UpdateSource.Error && !namedPipeService.DidPipeFail)
				SetCurrentParticipants(Array.Empty<TinyUserConfidence>(), UpdateSource.Init);

			// For example, with emailTimeout at 30, a selection made at 100.0s times out on the
			// first frame at or after 130.0s.
			if(lastResultIdentifier != null && Time.realtimeSinceStartupAsDouble - lastResultTime >= emailTimeout)
			{
				// A list that is not null means a response already arrived, so only the identifier
				// is cleared.
				if(confidences == null)
				{
					emailTimeoutToast.Display();
					SetCurrentParticipants(Array.Empty<TinyUserConfidence>(), UpdateSource.Init);
					global::Sentry.Unity.SentrySdk.CaptureMessage($"Waited longer than {emailTimeout} seconds for an email to evaluate", s => s.SetExtra("email_identifier", lastResultIdentifier), global::Sentry.SentryLevel.Warning);
					Debug.LogWarning($"Waited longer than {emailTimeout} seconds for an email with identifier {lastResultIdentifier} to evaluate");
				}

				lastResultIdentifier = null;
			}
		}

		//| Utility Methods | ------------
		private void SetCurrentParticipants(IEnumerable<TinyUserConfidence> confidences, UpdateSource source)
		{
			// Copies the input into a new list, so later edits to the caller's collection do not
			// reach the stored list.
			this.confidences = confidences != null ? new List<TinyUserConfidence>(confidences) : null;
			LastUpdateSource = source;

			// On a null evaluation result, the recursive call fires an Init event with an empty
			// list first, and then this call fires EmailEvaluation with that empty list.
			if(confidences == null && source == UpdateSource.EmailEvaluation)
			{
				Debug.LogWarning("An email evaluation returned an invalid result");
				emailFailToast.Display();
				SetCurrentParticipants(Array.Empty<TinyUserConfidence>(), UpdateSource.Init);
			}
			
			onConfidencesUpdated.Invoke(Confidences, source);
		}

		private System.Collections.IEnumerator OverrideParticipantCrt(string confidenceID, int flag)
		{
			var req = SensorServiceProvider.Service.UpdateStatusAsync(confidenceID, flag);

			// Polls once per frame until the task ends, whether it succeeds or fails.
			yield return new WaitUntil(() => req.IsCompleted);

			// A failed or null update, or no list to update (an email pending or the pipe failed),
			// leaves the list alone and fires no event.
			if(!req.IsCompletedSuccessfully || req.Result == null || confidences == null)
				yield break;

			var data = req.Result;

			// If the returned ID is not in the list, no entry changes, but the UpdateStatus event
			// still fires.
			int i = confidences.FindIndex(t => t.UserConfidenceId == data.UserConfidenceId);
			if(i != -1)
				confidences[i] = data;

			SetCurrentParticipants(confidences, UpdateSource.UpdateStatus);
		}

		private TinyUserConfidence[] ParseConfidences(string data)
		{
			try
			{
				var parsedData = JsonConvert.DeserializeObject<TinyUserConfidence[]>(data);

				return parsedData;
			}
			catch(Exception e)
			{
				// A parse failure is reported and null is returned, which SetCurrentParticipants
				// treats as an invalid evaluation.
				global::Sentry.Unity.SentrySdk.CaptureMessage("Failed to parse email response", s => s.SetExtra("data", data), global::Sentry.SentryLevel.Error);
				Debug.LogException(e);
				return null;
			}
		}
	}
}
