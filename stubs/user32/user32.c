/* Stand-in for the user32.dll calls of the game scripts: this process has the focus, keys are held as the host says, and no raw-input device is attached. */
#include <stdint.h>
#include <unistd.h>

static volatile uint8_t held[256];

void *GetForegroundWindow(void) { return (void *)1; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id)
{
    if (process_id) *process_id = (uint32_t)getpid();
    return (uint32_t)getpid();
}

int16_t GetAsyncKeyState(int virtual_key)
{
    return (virtual_key >= 0 && virtual_key < 256 && held[virtual_key]) ? (int16_t)0x8000 : 0;
}

void SetKeyHeld(int virtual_key, int down)
{
    if (virtual_key >= 0 && virtual_key < 256) held[virtual_key] = down ? 1 : 0;
}

uint32_t GetRawInputDeviceList(void *devices, uint32_t *count, uint32_t size)
{
    *count = 0;
    return 0;
}
