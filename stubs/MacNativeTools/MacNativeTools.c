// Stand-in for macOS behind the native MacNativeTools library: status item, notifications, permissions, pasteboard, location, backing scale.
// The OS's side is kept in memory. The MNT_StandIn_* calls let the start act as the user and the OS;
// make them from the client's main thread, as callbacks run on the calling thread.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

enum
{
    MNT_OK = 0,
    MNT_OK_NOCHANGE = -1,
    MNT_OK_PB_NOSUPPORTEDITEMS = -10,
    MNT_OK_IMG_UNSUPPORTEDFORMAT = -20,
    MNT_ERR_INVALID_ARGUMENT = 2,
    MNT_ERR_NOT_INITIALIZED = 3,
    MNT_ERR_NOT_FOUND = 6
};

// Notification authorization as the code reads it: 0 not requested, 1 denied, 2 allowed.
// Location authorization as the code reads it: 0 not determined, 1 restricted, 2 denied, 3 authorized.

typedef void (*IntCb)(int);
typedef void (*DoubleCb)(double);
typedef void (*StringCb)(const char *);
typedef void (*GrantCb)(uint8_t granted, int64_t errorCode, const char *error);
typedef void (*GrantStatusCb)(int64_t status);
typedef void (*LocationCb)(double latitude, double longitude);
typedef void (*LocationFailedCb)(int64_t errorCode, const char *message);

typedef struct
{
    char *title;
    char *message;
    char *data;
    char *sound;
} Notification;

// Text built up by the listing calls.
typedef struct
{
    char *buf;
    size_t len;
    size_t cap;
} Text;

static char *dupOrNull(const char *s)
{
    return s ? strdup(s) : NULL;
}

static void textAdd(Text *t, const char *s)
{
    size_t n = strlen(s);
    if (t->len + n + 1 > t->cap)
    {
        t->cap = (t->len + n + 1) * 2;
        t->buf = realloc(t->buf, t->cap);
    }
    memcpy(t->buf + t->len, s, n + 1);
    t->len += n;
}

static void announce(const char *what, const char *text)
{
    if (text && *text)
        printf("[os] %s: %s\n", what, text);
    else
        printf("[os] %s\n", what);
    fflush(stdout);
}

// ---- Status item ----

static int statusItemExists;
static char *tooltip;
static uint8_t *iconRgba;
static int iconWidth, iconHeight;
static double iconPointWidth, iconPointHeight;
static char **menuLabels;
static int *menuFlags;
static int *menuParents;
static int menuCount;
static IntCb menuClickHandler;

static void clearMenu(void)
{
    for (int i = 0; i < menuCount; i++)
        free(menuLabels[i]);
    free(menuLabels);
    free(menuFlags);
    free(menuParents);
    menuLabels = NULL;
    menuFlags = menuParents = NULL;
    menuCount = 0;
}

EXPORT int MNT_MenuBarTools_InitializeStatusItem(const char *autosaveName)
{
    if (!autosaveName || !*autosaveName)
        return MNT_ERR_INVALID_ARGUMENT;
    statusItemExists = 1;
    announce("status item created", autosaveName);
    return MNT_OK;
}

EXPORT int MNT_MenuBarTools_RemoveStatusItem(void)
{
    if (!statusItemExists)
        return MNT_OK_NOCHANGE;
    statusItemExists = 0;
    free(tooltip);
    tooltip = NULL;
    free(iconRgba);
    iconRgba = NULL;
    iconWidth = iconHeight = 0;
    clearMenu();
    announce("status item removed", NULL);
    return MNT_OK;
}

EXPORT int MNT_MenuBarTools_ModifyTooltip(const char *text)
{
    if (!statusItemExists)
        return MNT_ERR_NOT_INITIALIZED;
    if (!text)
        return MNT_ERR_INVALID_ARGUMENT;
    if (tooltip && strcmp(tooltip, text) == 0)
        return MNT_OK_NOCHANGE;
    free(tooltip);
    tooltip = strdup(text);
    announce("status item tooltip", tooltip);
    return MNT_OK;
}

EXPORT int MNT_MenuBarTools_SetMenuItemClickHandler(IntCb handler)
{
    menuClickHandler = handler;
    return MNT_OK;
}

EXPORT int MNT_MenuBarTools_ModifyContextMenu(const char **labels, const int *flags, const int *parentIndices, int count)
{
    if (!statusItemExists)
        return MNT_ERR_NOT_INITIALIZED;
    if (count < 0 || (count > 0 && (!labels || !flags || !parentIndices)))
        return MNT_ERR_INVALID_ARGUMENT;
    clearMenu();
    menuLabels = calloc(count + 1, sizeof(char *));
    menuFlags = calloc(count + 1, sizeof(int));
    menuParents = calloc(count + 1, sizeof(int));
    for (int i = 0; i < count; i++)
    {
        menuLabels[i] = strdup(labels[i] ? labels[i] : "");
        menuFlags[i] = flags[i];
        menuParents[i] = parentIndices[i];
    }
    menuCount = count;
    char n[32];
    snprintf(n, sizeof n, "%d items", count);
    announce("status item menu", n);
    return MNT_OK;
}

EXPORT int MNT_MenuBarTools_ModifyIcon(const uint8_t *rgba, int width, int height, double pointWidth, double pointHeight)
{
    if (!statusItemExists)
        return MNT_ERR_NOT_INITIALIZED;
    if (!rgba || width <= 0 || height <= 0)
        return MNT_ERR_INVALID_ARGUMENT;
    int sizeChanged = width != iconWidth || height != iconHeight || pointWidth != iconPointWidth || pointHeight != iconPointHeight;
    free(iconRgba);
    iconRgba = malloc((size_t)width * height * 4);
    memcpy(iconRgba, rgba, (size_t)width * height * 4);
    iconWidth = width;
    iconHeight = height;
    iconPointWidth = pointWidth;
    iconPointHeight = pointHeight;
    if (sizeChanged)
    {
        char s[96];
        snprintf(s, sizeof s, "%dx%d px at %gx%g pt", width, height, pointWidth, pointHeight);
        announce("status item icon", s);
    }
    return MNT_OK;
}

// ---- Window backing scale ----

static int activeWindowFound;
static double backingScale = 1.0;
static DoubleCb backingScaleCallback;

EXPORT int MNT_WindowTools_FindActiveWindow(void)
{
    activeWindowFound = 1;
    return MNT_OK;
}

EXPORT void MNT_WindowTools_ClearActiveWindow(void)
{
    activeWindowFound = 0;
}

EXPORT int MNT_WindowTools_SetBackingScaleCallback(DoubleCb callback)
{
    if (!activeWindowFound)
        return MNT_ERR_NOT_INITIALIZED;
    backingScaleCallback = callback;
    if (callback)
        callback(backingScale);
    return MNT_OK;
}

EXPORT int MNT_WindowTools_ClearBackingScaleCallback(void)
{
    backingScaleCallback = NULL;
    return MNT_OK;
}

// ---- Notifications and sounds ----

static StringCb notificationClick;
static StringCb notificationCompleted;
static int notificationAuth;
static GrantCb pendingNotificationRequest;
static Notification *notifications;
static int notificationCount;

EXPORT int MNT_Notifications_Init(StringCb clickCb, StringCb completedCb)
{
    notificationClick = clickCb;
    notificationCompleted = completedCb;
    return MNT_OK;
}

EXPORT int MNT_Notifications_SendNotification(const char *title, const char *message, const char *customData, const char *soundName)
{
    if (notificationAuth != 2)
    {
        // The OS refuses the request and reports it through the completion handler.
        if (notificationCompleted)
            notificationCompleted("Notifications are not allowed for this application");
        return MNT_OK;
    }
    notifications = realloc(notifications, sizeof(Notification) * (notificationCount + 1));
    Notification *n = &notifications[notificationCount++];
    n->title = strdup(title ? title : "");
    n->message = strdup(message ? message : "");
    n->data = dupOrNull(customData);
    n->sound = dupOrNull(soundName);
    printf("[os] notification: %s — %s\n", n->title, n->message);
    fflush(stdout);
    if (notificationCompleted)
        notificationCompleted(NULL);
    return MNT_OK;
}

EXPORT int MNT_Notifications_QueryAuthorization(GrantStatusCb cb)
{
    if (!cb)
        return MNT_ERR_INVALID_ARGUMENT;
    cb(notificationAuth);
    return MNT_OK;
}

EXPORT int MNT_Notifications_RequestAuthorization(GrantCb cb)
{
    if (!cb)
        return MNT_ERR_INVALID_ARGUMENT;
    if (notificationAuth != 0)
    {
        // Already decided: the OS answers at once without asking the user.
        cb(notificationAuth == 2, 0, NULL);
        return MNT_OK;
    }
    pendingNotificationRequest = cb;
    announce("permission request", "notifications");
    return MNT_OK;
}

EXPORT int MNT_Sounds_PlaySound(const char *soundName, double volume)
{
    if (!soundName)
        return MNT_ERR_INVALID_ARGUMENT;
    announce("sound", soundName);
    return MNT_OK;
}

// ---- Screen capture permission ----

static int screenCaptureAllowed;

EXPORT int MNT_ScreenCapture_CheckPermission(uint8_t *hasPermission)
{
    if (!hasPermission)
        return MNT_ERR_INVALID_ARGUMENT;
    *hasPermission = (uint8_t)screenCaptureAllowed;
    return MNT_OK;
}

EXPORT int MNT_ScreenCapture_RequestPermission(uint8_t *hasPermission)
{
    if (!hasPermission)
        return MNT_ERR_INVALID_ARGUMENT;
    // The OS returns the current answer at once and asks the user in the background.
    *hasPermission = (uint8_t)screenCaptureAllowed;
    if (!screenCaptureAllowed)
        announce("permission request", "screen capture");
    return MNT_OK;
}

// ---- Pasteboard ----

static int changeCount = 1;
static char *pasteboardFiles;      // NUL-separated paths
static int pasteboardFilesLength;  // bytes, trailing NULs included
static int pasteboardFileCount;
static uint8_t *pasteboardImage;
static int pasteboardImageLength;
static uint8_t *retrievedImage;    // copy handed out until MNT_Pasteboard_ClearImageData

static void clearPasteboard(void)
{
    free(pasteboardFiles);
    free(pasteboardImage);
    pasteboardFiles = NULL;
    pasteboardImage = NULL;
    pasteboardFilesLength = pasteboardFileCount = pasteboardImageLength = 0;
    changeCount++;
}

EXPORT int MNT_Pasteboard_GetChangeCount(int *count)
{
    if (!count)
        return MNT_ERR_INVALID_ARGUMENT;
    *count = changeCount;
    return MNT_OK;
}

EXPORT int MNT_Pasteboard_GetPasteboardFilesCount(int *count)
{
    if (!count)
        return MNT_ERR_INVALID_ARGUMENT;
    *count = pasteboardFileCount;
    return MNT_OK;
}

EXPORT int MNT_Pasteboard_GetPasteboardImagesCount(int *count)
{
    if (!count)
        return MNT_ERR_INVALID_ARGUMENT;
    *count = pasteboardImage ? 1 : 0;
    return MNT_OK;
}

EXPORT int MNT_Pasteboard_RetrievePasteboardFiles(char **buffer, int *length)
{
    if (!buffer || !length)
        return MNT_ERR_INVALID_ARGUMENT;
    *buffer = NULL;
    *length = 0;
    if (!pasteboardFileCount)
        return MNT_OK_PB_NOSUPPORTEDITEMS;
    // The buffer stays owned by the library until the pasteboard changes.
    *buffer = pasteboardFiles;
    *length = pasteboardFilesLength;
    return MNT_OK;
}

EXPORT int MNT_Pasteboard_RetrievePasteboardImage(uint8_t **buffer, int *length)
{
    if (!buffer || !length)
        return MNT_ERR_INVALID_ARGUMENT;
    *buffer = NULL;
    *length = 0;
    if (!pasteboardImage)
        return MNT_OK_IMG_UNSUPPORTEDFORMAT;
    free(retrievedImage);
    retrievedImage = malloc(pasteboardImageLength);
    memcpy(retrievedImage, pasteboardImage, pasteboardImageLength);
    *buffer = retrievedImage;
    *length = pasteboardImageLength;
    return MNT_OK;
}

EXPORT int MNT_Pasteboard_GetPasteboardAccessBehavior(int *behavior)
{
    if (!behavior)
        return MNT_ERR_INVALID_ARGUMENT;
    *behavior = 2; // Allow
    return MNT_OK;
}

EXPORT int MNT_Pasteboard_ClearImageData(void)
{
    if (!retrievedImage)
        return MNT_OK_NOCHANGE;
    free(retrievedImage);
    retrievedImage = NULL;
    return MNT_OK;
}

// ---- Location ----

static IntCb locationAuthChanged;
static LocationCb locationChanged;
static LocationFailedCb locationFailed;
static int locationAuth;
static int locationEnabled = 1;
static int locationRunning;
static int hasFix;
static double fixLatitude, fixLongitude;

EXPORT int MNT_Location_Init(IntCb authorizationChanged, LocationCb changed, LocationFailedCb failed)
{
    locationAuthChanged = authorizationChanged;
    locationChanged = changed;
    locationFailed = failed;
    // A new location manager reports the current authorization to its delegate.
    if (locationAuthChanged)
        locationAuthChanged(locationAuth);
    return MNT_OK;
}

EXPORT int MNT_Location_RequestAuthorization(void)
{
    if (!locationAuthChanged)
        return MNT_ERR_NOT_INITIALIZED;
    if (locationAuth != 0)
    {
        locationAuthChanged(locationAuth);
        return MNT_OK;
    }
    announce("permission request", "location");
    return MNT_OK;
}

EXPORT int MNT_Location_StartLocation(void)
{
    if (!locationChanged || !locationFailed)
        return MNT_ERR_NOT_INITIALIZED;
    locationRunning = 1;
    if (locationAuth != 3 || !locationEnabled)
        locationFailed(1, "The operation couldn't be completed. (kCLErrorDomain error 1.)");
    else if (hasFix)
        locationChanged(fixLatitude, fixLongitude);
    return MNT_OK;
}

EXPORT int MNT_Location_StopLocation(void)
{
    if (!locationRunning)
        return MNT_OK_NOCHANGE;
    locationRunning = 0;
    return MNT_OK;
}

EXPORT int MNT_Location_TriggerWifiScan(void)
{
    return MNT_OK;
}

EXPORT int MNT_Location_AreLocationServicesEnabled(uint8_t *enabled)
{
    if (!enabled)
        return MNT_ERR_INVALID_ARGUMENT;
    *enabled = (uint8_t)locationEnabled;
    return MNT_OK;
}

// ---- Calls for the start: the user and the OS ----

EXPORT void MNT_StandIn_Free(void *p)
{
    free(p);
}

// The status item as text: its tooltip, icon size and one line per menu item,
// "<index> <indent><label>" with [x] for checked, "(disabled)", "---" for separators and ">" for submenus.
EXPORT char *MNT_StandIn_ListStatusItem(void)
{
    Text t = {0};
    char line[1024];
    if (!statusItemExists)
    {
        textAdd(&t, "(no status item)\n");
        return t.buf;
    }
    snprintf(line, sizeof line, "tooltip: %s\nicon: %dx%d px at %gx%g pt\nmenu:\n", tooltip ? tooltip : "",
             iconWidth, iconHeight, iconPointWidth, iconPointHeight);
    textAdd(&t, line);
    for (int i = 0; i < menuCount; i++)
    {
        int depth = 0;
        for (int p = menuParents[i]; p >= 0 && p < menuCount && depth < menuCount; p = menuParents[p])
            depth++;
        int isSubmenu = i + 1 < menuCount && menuParents[i + 1] == i;
        snprintf(line, sizeof line, "%d %*s%s%s%s%s\n", i, depth * 2, "",
                 (menuFlags[i] & 4) ? "[x] " : "",
                 (menuFlags[i] & 1) ? "---" : menuLabels[i],
                 isSubmenu ? " >" : "",
                 (menuFlags[i] & 2) ? " (disabled)" : "");
        textAdd(&t, line);
    }
    return t.buf;
}

// Finds a menu item by its flat index ("3") or by its label path ("Visibility/Hidden").
static int findMenuItem(const char *item)
{
    char *end;
    long index = strtol(item, &end, 10);
    if (*item && !*end)
        return index >= 0 && index < menuCount ? (int)index : -1;
    int parent = -1;
    const char *segment = item;
    while (1)
    {
        const char *slash = strchr(segment, '/');
        size_t n = slash ? (size_t)(slash - segment) : strlen(segment);
        int found = -1;
        for (int i = 0; i < menuCount && found < 0; i++)
        {
            if (menuParents[i] == parent && !(menuFlags[i] & 1) && strlen(menuLabels[i]) == n &&
                strncmp(menuLabels[i], segment, n) == 0)
                found = i;
        }
        if (found < 0 || !slash)
            return found;
        parent = found;
        segment = slash + 1;
    }
}

// Clicks a menu item as the user would; submenus, separators and disabled items do nothing.
EXPORT int MNT_StandIn_ClickMenuItem(const char *item)
{
    if (!statusItemExists || !item)
        return MNT_ERR_NOT_INITIALIZED;
    int i = findMenuItem(item);
    if (i < 0)
        return MNT_ERR_NOT_FOUND;
    int isSubmenu = i + 1 < menuCount && menuParents[i + 1] == i;
    if ((menuFlags[i] & 3) || isSubmenu)
        return MNT_ERR_INVALID_ARGUMENT;
    announce("menu item clicked", menuLabels[i]);
    if (menuClickHandler)
        menuClickHandler(i);
    return MNT_OK;
}

// The sent notifications, one a line: "<index> <title> — <message> [data=...] [sound=...]".
EXPORT char *MNT_StandIn_ListNotifications(void)
{
    Text t = {0};
    textAdd(&t, "");
    for (int i = 0; i < notificationCount; i++)
    {
        Notification *n = &notifications[i];
        char head[32];
        snprintf(head, sizeof head, "%d ", i);
        textAdd(&t, head);
        textAdd(&t, n->title);
        textAdd(&t, " — ");
        textAdd(&t, n->message);
        if (n->data)
        {
            textAdd(&t, " [data=");
            textAdd(&t, n->data);
            textAdd(&t, "]");
        }
        if (n->sound)
        {
            textAdd(&t, " [sound=");
            textAdd(&t, n->sound);
            textAdd(&t, "]");
        }
        textAdd(&t, "\n");
    }
    return t.buf;
}

EXPORT int MNT_StandIn_ClickLastNotification(void)
{
    if (!notificationCount)
        return MNT_ERR_NOT_FOUND;
    Notification *n = &notifications[notificationCount - 1];
    announce("notification clicked", n->title);
    if (notificationClick)
        notificationClick(n->data);
    return MNT_OK;
}

// Back to not asked yet; the location delegate hears of it as macOS tells it.
static int resetPermission(const char *kind)
{
    announce("permission reset", kind);
    if (strcmp(kind, "notifications") == 0)
        notificationAuth = 0;
    else if (strcmp(kind, "location") == 0)
    {
        locationAuth = 0;
        if (locationAuthChanged)
            locationAuthChanged(0);
    }
    else if (strcmp(kind, "screencapture") == 0)
        screenCaptureAllowed = 0;
    else
        return MNT_ERR_INVALID_ARGUMENT;
    return MNT_OK;
}

// The user answers the OS's prompt, or changes the setting: kind is "notifications", "location"
// or "screencapture". A pending request is answered through its callback. A negative answer
// resets the setting to not asked yet, as the OS's privacy reset does.
EXPORT int MNT_StandIn_AnswerPermission(const char *kind, int granted)
{
    if (!kind)
        return MNT_ERR_INVALID_ARGUMENT;
    if (granted < 0)
        return resetPermission(kind);
    granted = granted != 0;
    int known = strcmp(kind, "notifications") == 0 || strcmp(kind, "location") == 0 || strcmp(kind, "screencapture") == 0;
    if (!known)
        return MNT_ERR_INVALID_ARGUMENT;
    char s[64];
    snprintf(s, sizeof s, "%s %s", kind, granted ? "allowed" : "denied");
    announce("permission", s);
    if (strcmp(kind, "notifications") == 0)
    {
        notificationAuth = granted ? 2 : 1;
        GrantCb cb = pendingNotificationRequest;
        pendingNotificationRequest = NULL;
        if (cb)
            cb((uint8_t)granted, 0, NULL);
    }
    else if (strcmp(kind, "location") == 0)
    {
        locationAuth = granted ? 3 : 2;
        if (locationAuthChanged)
            locationAuthChanged(locationAuth);
    }
    else
    {
        screenCaptureAllowed = granted;
    }
    return MNT_OK;
}

// Puts files on the pasteboard (newline-separated paths), replacing what was there.
EXPORT int MNT_StandIn_SetPasteboardFiles(const char *paths)
{
    clearPasteboard();
    if (paths && *paths)
    {
        size_t n = strlen(paths);
        pasteboardFiles = malloc(n + 2);
        memcpy(pasteboardFiles, paths, n + 1);
        pasteboardFiles[n + 1] = '\0';
        for (size_t i = 0; i < n; i++)
        {
            if (pasteboardFiles[i] == '\n')
                pasteboardFiles[i] = '\0';
        }
        for (size_t i = 0; i < n; i++)
        {
            if (pasteboardFiles[i] != '\0' && (i == 0 || pasteboardFiles[i - 1] == '\0'))
                pasteboardFileCount++;
        }
        pasteboardFilesLength = (int)n + 1;
    }
    char s[32];
    snprintf(s, sizeof s, "%d files", pasteboardFileCount);
    announce("pasteboard", s);
    return MNT_OK;
}

// Puts an image (PNG bytes) on the pasteboard, replacing what was there.
EXPORT int MNT_StandIn_SetPasteboardImage(const uint8_t *png, int length)
{
    if (length < 0 || (length > 0 && !png))
        return MNT_ERR_INVALID_ARGUMENT;
    clearPasteboard();
    if (length > 0)
    {
        pasteboardImage = malloc(length);
        memcpy(pasteboardImage, png, length);
        pasteboardImageLength = length;
    }
    char s[48];
    snprintf(s, sizeof s, "image of %d bytes", length);
    announce("pasteboard", s);
    return MNT_OK;
}

// The OS gets a location fix: kept, and delivered now if the client is locating.
EXPORT int MNT_StandIn_DeliverLocation(double latitude, double longitude)
{
    hasFix = 1;
    fixLatitude = latitude;
    fixLongitude = longitude;
    char s[64];
    snprintf(s, sizeof s, "%.6f, %.6f", latitude, longitude);
    announce("location fix", s);
    if (locationRunning && locationAuth == 3 && locationEnabled && locationChanged)
        locationChanged(latitude, longitude);
    return MNT_OK;
}

// The OS fails to locate (code 0 = location unknown); delivered if the client is locating.
EXPORT int MNT_StandIn_FailLocation(int64_t errorCode, const char *message)
{
    if (!locationRunning || !locationFailed)
        return MNT_OK_NOCHANGE;
    locationFailed(errorCode, message ? message : "");
    return MNT_OK;
}

// The user switches location services on or off system-wide.
EXPORT int MNT_StandIn_SetLocationServicesEnabled(int enabled)
{
    locationEnabled = enabled != 0;
    announce("location services", locationEnabled ? "on" : "off");
    return MNT_OK;
}

// The window moves to a display with another backing scale.
EXPORT int MNT_StandIn_SetBackingScale(double scale)
{
    if (scale <= 0)
        return MNT_ERR_INVALID_ARGUMENT;
    backingScale = scale;
    char s[32];
    snprintf(s, sizeof s, "%g", scale);
    announce("backing scale", s);
    if (backingScaleCallback)
        backingScaleCallback(scale);
    return MNT_OK;
}
