/*
 * STAND-IN for the two Windows calls VideoConnect.exe makes that Mono on Linux lacks. App.config
 * (copied to VideoConnect.exe.config) maps kernel32.dll and user32.dll to this library
 * (libwin32_stub.so), which the build of VideoConnect.XmSdk compiles with gcc.
 */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

#define ES_CONTINUOUS 0x80000000u

/* The execution state belongs to the calling thread, as on Windows. */
static __thread uint32_t execution_state = ES_CONTINUOUS;

/* kernel32 SetThreadExecutionState: nothing here sleeps the machine, so a lasting state (with
 * ES_CONTINUOUS) is only kept.
 * Returns the previous state, never zero, which the caller reads as success. */
EXPORT uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    if (flags & ES_CONTINUOUS) execution_state = flags;
    return previous;
}

/* user32 SendMessage, sent by the store search box only to set its grey hint text
 * (EM_SETCUEBANNER), which Mono's text box does not draw. Returns 0, as Windows does for a
 * message the control does not handle. */
EXPORT intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const void *lparam)
{
    (void)hwnd;
    (void)msg;
    (void)wparam;
    (void)lparam;
    return 0;
}

EXPORT intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, const void *lparam)
{
    return SendMessageW(hwnd, msg, wparam, lparam);
}
