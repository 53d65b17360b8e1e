/*
 * Builds the notification panel's list on top of the pooled OptimizedListController. Incoming
 * notifications are sorted with unread ones first and newest first within each group. The sort
 * also updates the unread header, the dismiss button and the loading and empty states. A divider
 * is placed before the first read notification and laid out during the element pass. Notifications
 * marked viewed while the panel is open are held in the unread group until the panel is re-enabled
 * or all are marked viewed, so they don't jump position the moment they are tapped.
 */
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Controllers
{
  /// <summary>
  /// Manages the notification list in the notifications panel.
  /// </summary>
  public class NotificationsListController : OptimizedListController<NotificationData, NotificationDisplay>
  {
    [Header("References")]
    [SerializeField] private NotificationDataController dataController;
    [SerializeField] private NotificationDisplay notificationPrefab;
    [SerializeField] private RectTransform notificationContainer;
    [SerializeField] private RectTransform contentDivider;
    [SerializeField] private GameObject notificationsLoadingObject;
    [SerializeField] private GameObject noNotificationsObject;

    [Header("Header References")]
    [SerializeField] private TMP_Text unreadText;
    [SerializeField] private Button dismissButton;
    [SerializeField] private Image dismissImage;
    [SerializeField] private Sprite dismissClickableIcon;
    [SerializeField] private Sprite dismissClickedIcon;

    [Header("Config")]
    [Tooltip("Default height for unrendered notification displays")]
    [SerializeField] private float notificationHeight;
    [Tooltip("If true, the content divider is shown even if there are no unread notifications. If false, it is shown as long as there are any notifications.")]
    [SerializeField] private bool alwaysShowDivider;
    [Tooltip("If true, the \"no notifications\" object is shown if there are no unread notifications. If false, it is shown only if there are no notifications at all.")]
    [SerializeField] private bool showNoNotificationsOnAllRead;

    /// <summary>
    /// IDs of notifications marked viewed in this session; they are still sorted as unread.
    /// </summary>
    private readonly HashSet<Guid> holdInViewed = new();

    private bool init;
    private string unreadTemplate;

    private Guid dividerBefore;

    public void UpdateNotifications(IEnumerable<NotificationData> values)
    {
      if (!isActiveAndEnabled)
      {
        return;
      }

      init = true;
      if (unreadTemplate == null)
      {
        unreadTemplate = unreadText.text;
      }

      // OrderBy on a bool puts false first, so unread and held items come before viewed ones, and
      // newest first within each group; a null input gives an empty list.
      List<NotificationData> notifications = values?.OrderBy(n => IsInViewed(n)).ThenByDescending(n => n.CreateDate).ToList() ?? new();
      int unreadCount = notifications.Count(n => !n.Viewed);
      // The unread count uses the real Viewed flag, not the hold. With MaxNotifications at 50 and
      // 50 unread, the label shows "50+".
      unreadText.text = string.Format(unreadTemplate, unreadCount >= dataController.MaxNotifications ? $"{unreadCount}+" : unreadCount);
      dismissButton.interactable = unreadCount > 0;
      dismissImage.sprite = unreadCount > 0 ? dismissClickableIcon : dismissClickedIcon;

      notificationsLoadingObject.SetActive(!dataController.HasLoadedNotifications);
      // The empty state waits until loading has finished; it then depends on the list being empty
      // or, when configured, on everything being read.
      noNotificationsObject.SetActive(dataController.HasLoadedNotifications && (notifications.Count == 0 || (showNoNotificationsOnAllRead && unreadCount == 0)));

      // Build list
      contentDivider.gameObject.SetActive(false);
      // The divider is hidden first and its target is chosen before the items are laid out,
      // because BeforeElementPass reads dividerBefore and reactivates the divider only at a
      // matching item.
      UpdateDividerPosition(notifications);
      UpdateListItems(notifications);
    }

    public void MarkAllViewed()
    {
      // Clearing the hold lets every notification move into the viewed group on the next update.
      holdInViewed.Clear();
      dataController.MarkAllViewed();
    }

    public void MarkViewed(NotificationData notification)
    {
      if (notification.Viewed)
      {
        return;
      }
      // The hold keeps this notification in the unread group after the data controller marks it
      // viewed.
      holdInViewed.Add(notification.NotificationId);
      dataController.MarkViewed(notification);
    }

    private void UpdateDividerPosition(IEnumerable<NotificationData> values)
    {
      // Finds the ID of the first notification treated as viewed, or Guid.Empty if there is none.
      this.dividerBefore = values?.FirstOrDefault(IsInViewed)?.NotificationId ?? default;
      // If that notification is first in the list, so all are read, there is no divider unless
      // alwaysShowDivider is set. For example, with [A read, B read] the target A is also first,
      // so it is cleared.
      if (!alwaysShowDivider && dividerBefore == values?.FirstOrDefault()?.NotificationId)
      {
        dividerBefore = default;
      }
    }

    private bool IsInViewed(NotificationData n)
    {
      return n.Viewed && !holdInViewed.Contains(n.NotificationId);
    }

    private void Awake()
    {
      // Sets the initial empty state only if no update has run yet.
      if (!init)
      {
        UpdateNotifications(null);
      }
    }

    private void OnEnable()
    {
      // Re-enabling drops the holds, so notifications tapped earlier now sort into the viewed
      // group.
      holdInViewed.Clear();
      UpdateNotifications(dataController.Notifications);
    }

    protected override NotificationDisplay CreateListObject()
    {
      return Instantiate(notificationPrefab, notificationContainer, false);
    }

    protected override void ReleaseListObject(NotificationDisplay obj)
    {
      // Released objects are hidden and cleared so the pool can reuse them.
      obj.gameObject.SetActive(false);
      obj.Clear();
    }

    protected override void ReacquireListObject(NotificationDisplay obj)
    {
      obj.gameObject.SetActive(true);
    }

    protected override void DestroyListObject(NotificationDisplay obj)
    {
      Destroy(obj.gameObject);
    }

    protected override void UpdateListObject(NotificationDisplay obj, NotificationData value, int index)
    {
      obj.Setup(value, () => MarkViewed(value));
    }

    protected override string GetListKey(NotificationData value)
    {
      return value.NotificationId.ToString();
    }

    protected override NotificationData GetListValue(NotificationDisplay obj)
    {
      return obj.NotificationData;
    }

    /// <summary>
    /// An estimated fixed height for items not rendered yet; the object overload reports the real
    /// collapse height.
    /// </summary>
    protected override float GetHeight(NotificationData value)
    {
      return notificationHeight;
    }

    protected override float GetHeight(NotificationDisplay obj)
    {
      return obj.CollapseElement.Height;
    }

    protected override bool IsListObjectPersistent(NotificationDisplay obj)
    {
      // Any partial expansion state means the pool will keep this object in place after pooling, because of the naturally ""shifting"" state that happens.
      return obj.CollapseElement.IsPartiallyExpanded;
    }

    protected override float BeforeElementPass(NotificationData value, int index, float currentHeight)
    {
      // The default check stops an empty Guid from ever matching an item.
      if (dividerBefore != default && dividerBefore == value.NotificationId)
      {
        contentDivider.gameObject.SetActive(true);

        // Apply height of divider
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentDivider);
        float height = LayoutUtility.GetPreferredHeight(contentDivider);
        // The divider is placed at the running height, and the next item starts after the
        // divider's height plus spacing.
        SetRawOffset(contentDivider, currentHeight, height);
        currentHeight += height + spacing;
      }
      return currentHeight;
    }
  }
}
