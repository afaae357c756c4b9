/* Stand-in for the XInput pad of the drone script: pad 0 reports the state the host last set, the others are not connected. */
#include <stdint.h>

typedef struct { uint16_t buttons; uint8_t left_trigger, right_trigger; int16_t left_x, left_y, right_x, right_y; } Gamepad;
typedef struct { uint32_t packet; Gamepad gamepad; } State;

static int plugged;
static State pad;

uint32_t XInputGetState(uint32_t index, State *state)
{
    if (index != 0 || !plugged) return 1167;
    *state = pad;
    return 0;
}

void SetPadState(int connected, int buttons, int left_x, int left_y, int right_x, int right_y)
{
    pad.packet++;
    pad.gamepad.buttons = (uint16_t)buttons;
    pad.gamepad.left_x = (int16_t)left_x; pad.gamepad.left_y = (int16_t)left_y;
    pad.gamepad.right_x = (int16_t)right_x; pad.gamepad.right_y = (int16_t)right_y;
    plugged = connected;
}
