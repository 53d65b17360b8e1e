/*
 * A spawned toast shows its formatted description and a draining timer fill, and destroys itself
 * once Duration seconds have passed since startTime. A startTime of -1 means the timer has not
 * started. Display starts it at once if the data allows expiring before display or the toast is
 * already active; otherwise OnEnable starts it when the toast is first enabled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Elrelio.Client.UI.Components.Toasts;

public class Toast : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private TMP_Text descriptionText;
    [SerializeField] private Image timerFill;

    [Header("Config")]
    public ToastType Type;
    public ToastData ToastData { get; private set; }

    private float startTime = -1;

    public void Display(ToastData toastData, params object[] args)
    {
        ToastData = toastData;
        // Description is a composite format string, so {0}, {1} and so on are filled from args in
        // order.
        descriptionText.text = string.Format(ToastData.Description, args);
        startTime = ToastData.CanExpireBeforeDisplaying || isActiveAndEnabled
            ? Time.time
            : -1;
    }

    public void ValidateToast()
    {
        // The -1 guard keeps a toast whose timer has not started from expiring.
        if (startTime != -1 && Time.time > startTime + ToastData.Duration)
        {
            Despawn();
        }
    }

    private void OnEnable()
    {
        if (startTime == -1)
        {
            startTime = Time.time;
        }
    }

    private void Update()
    {
        // Fraction of the lifetime used: with Duration 5 and 2 seconds elapsed, position is 0.4
        // and the fill shows 0.6.
        float position = (Time.time - startTime) / ToastData.Duration;
        if (position < 1)
        {
            timerFill.fillAmount = 1 - position;
        }

        ValidateToast();
    }

    public void Despawn()
    {
        Destroy(gameObject);
    }
}
