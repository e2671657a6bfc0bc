/* Stand-in for the two user32.dll window calls that IxtaRio's VoiceForm makes, which Mono does
   not have. They change nothing: each prints one line naming the call and its arguments to
   stderr, and reports success. */
#include <stdint.h>
#include <stdio.h>

int SetWindowPos(void *window, void *after, int x, int y, int cx, int cy, uint32_t flags) {
    fprintf(stderr, "SetWindowPos(%p, %ld, %d, %d, %d, %d, 0x%x)\n", window, (long)(intptr_t)after, x, y, cx, cy, flags);
    return 1;
}

int SetForegroundWindow(void *window) {
    fprintf(stderr, "SetForegroundWindow(%p)\n", window);
    return 1;
}
