/* Stand-in for Windows' user32.dll (keyboard and window), for running K-YOU under Mono.
   The calls Input.cs makes, plus PressKey and SetGameFocus for the host stand-in to set that state. */
#include <stdint.h>
#include <unistd.h>

#define GAME_WINDOW ((void *)1)
#define OTHER_WINDOW ((void *)2)

static volatile int pressed[256];
static void *volatile foreground = GAME_WINDOW;

/* Only the "pressed since the last call" bit: a pressed key is reported once. */
short GetAsyncKeyState(int key)
{
    if (key < 0 || key > 255 || !pressed[key]) return 0;
    pressed[key] = 0;
    return 1;
}

void *GetForegroundWindow(void) { return foreground; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid)
{
    *pid = window == GAME_WINDOW ? (uint32_t)getpid() : 1;
    return 1;
}

void PressKey(int key) { if (key >= 0 && key <= 255) pressed[key] = 1; }
void SetGameFocus(int focused) { foreground = focused ? GAME_WINDOW : OTHER_WINDOW; }
