/* Stand-in for the user32 and kernel32 calls of Taskbar.cs and AutoRotationOff.cs: a taskbar window
   that can be hidden and shown, and the screen's auto-rotation state. Built into libwin32.so; the
   plug-in's dll.config maps user32.dll and kernel32.dll to it. BOOL is int. The last error is errno,
   which Mono saves after each SetLastError call for Marshal.GetLastWin32Error. */
#include <errno.h>
#include <string.h>

#define TASKBAR_HANDLE 0x10010
#define AR_ENABLED 0
#define AR_DISABLED 1
#define ERROR_INVALID_WINDOW_HANDLE 1400

#define last_error errno
static int taskbar_visible = 1;
static unsigned int rotation_state = AR_ENABLED;

int FindWindow(const char *class_name, const char *window_text)
{
    last_error = 0;
    return class_name != NULL && strcmp(class_name, "Shell_TrayWnd") == 0 ? TASKBAR_HANDLE : 0;
}

/* Returns whether the window was visible, and shows it for any command but SW_HIDE (0). */
int ShowWindow(int hwnd, int command)
{
    int was_visible = taskbar_visible;
    if (hwnd != TASKBAR_HANDLE)
    {
        last_error = ERROR_INVALID_WINDOW_HANDLE;
        return 0;
    }
    last_error = 0;
    taskbar_visible = command != 0;
    return was_visible;
}

int GetAutoRotationState(unsigned int *state)
{
    last_error = 0;
    *state = rotation_state;
    return 1;
}

/* Exported as "#2507": the plug-in binds it by ordinal. */
int SetAutoRotation(int enable) __asm__("\"#2507\"");
int SetAutoRotation(int enable)
{
    last_error = 0;
    rotation_state = enable ? AR_ENABLED : AR_DISABLED;
    return 1;
}

int GetLastError(void)
{
    return last_error;
}
