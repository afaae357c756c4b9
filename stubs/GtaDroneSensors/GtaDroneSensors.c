/* Stand-in for the drone's sensor plug-in GtaDroneSensors.asi, a renderer: it takes the scene and counts the frames it would capture, no images. */
#include <stdint.h>

#pragma pack(push, 1)
typedef struct {
    int32_t active, width, height, fps;
    uint32_t game_time;
    float px, py, pz, dx, dy, dz, fov, near_clip, far_clip;
    uint64_t pose_timestamp;
} Scene;
#pragma pack(pop)

static int capturing, frames;
static uint32_t next_frame;

int gd_set_scene(const Scene *scene)
{
    if (!scene->active) { capturing = 0; return 0; }
    if (!capturing || (int32_t)(scene->game_time - next_frame) >= 0) {
        frames++;
        next_frame = (capturing ? next_frame : scene->game_time) + 1000 / scene->fps;
        capturing = 1;
    }
    return 0;
}

int gd_status(void)
{
    return frames;
}
