/*
 * Shows participants without a signal state under a header that displays their count and expands
 * or collapses the group. A toggle starts an animation from the current progress. Each animation
 * frame rotates the chevron and interpolates the list height, and one frame later a smooth scroll
 * to a target runs for the same duration.
 */
using Elrelio.Client.Data.Shared;
using Elrelio.Client.UI.Animations;
using Elrelio.Client.UI.Utility;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
  /// <summary>
  /// Displays a special group of participants, given to it by a top-level MeetingParticipantsController.
  /// This list has an additional header that expands/collapses the participants within.
  /// </summary>
  public class ParticipantsNotEvaluatedList : CollapsibleParticipantsList
  {
    [Header("References")]
    [SerializeField] private RectTransform notEvaluatedDivider;
    [SerializeField] private TMP_Text notEvaluatedText;
    [SerializeField] private RectTransform chevron;
    [SerializeField] private SmoothScrollRect smoothScrollRect;
    [SerializeField] private RectTransform scrollTo;

    [Header("Animation")]
    [Tooltip("Easing curve for all animations")]
    [SerializeField] private AnimationCurve animationCurve;
    [Tooltip("Animation duration (seconds)")]
    [SerializeField] private float animationDuration;

    private string notEvaluatedTemplate;

    private bool isExpanded;
    private float animationT;

    /// <summary>
    /// Overrides and adds a header for the visibility control.
    /// </summary>
    public override void UpdateParticipants(IEnumerable<TinyUserConfidence> participants)
    {
      base.UpdateParticipants(participants);
      // The participants are counted separately after the base update; a null input counts as 0
      // and hides the header.
      int count = participants?.Count() ?? 0;
      notEvaluatedDivider.gameObject.SetActive(count > 0);
      if (notEvaluatedTemplate == null)
      {
        // The header's original text becomes the template, with {0} replaced by the count.
        notEvaluatedTemplate = notEvaluatedText.text;
      }
      notEvaluatedText.text = string.Format(notEvaluatedTemplate, count);
    }

    public void AnimateToggle()
    {
      Animate(!isExpanded);
    }

    public void Animate(bool expanded)
    {
      // Asking for the current state does nothing.
      if (expanded == isExpanded)
      {
        return;
      }
      isExpanded = expanded;
      StopAllCoroutines();
      // Animations start from the stored progress, so reversing mid-way continues smoothly; for
      // example, collapsing at 0.4 runs from 0.4 to 0.
      StartCoroutine(AnimateCrt(animationT, expanded ? 1 : 0));
      StartCoroutine(DeferScrollCrt());
    }

    private IEnumerator AnimateCrt(float startT, float endT)
    {
      return AnimationUtility.AnimateCrt(animationDuration, t => UpdateAnimation(Mathf.Lerp(startT, endT, animationCurve.Evaluate(t))));
    }

    private IEnumerator DeferScrollCrt()
    {
      // Waits one frame before starting the scroll.
      yield return null;
      smoothScrollRect.SmoothScrollTo(scrollTo, animationDuration, isExpanded);
    }

    private void UpdateAnimation(float t)
    {
      animationT = t;
      // The chevron turns from 0 to -90 degrees as progress goes from 0 to 1.
      chevron.localEulerAngles = new Vector3(0, 0, -90 * t);
      SetHeightLerp(t);
    }

    private void OnEnable()
    {
      // Enabling always resets the group to fully collapsed, with no animation.
      isExpanded = false;
      UpdateAnimation(0);
    }
  }
}
