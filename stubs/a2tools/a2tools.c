/* Stands in for the native capture engine Obronex.A2Tools: it captures nothing and hands back the last engine JSON frame fed to it. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct
{
    pthread_mutex_t lock;
    char *frame; /* the latest frame, NUL-terminated; NULL until one is fed or after a reset */
    int paused;
} engine;

static char *copy(const char *text, size_t length)
{
    char *result = malloc(length + 1);
    if (result != NULL)
    {
        memcpy(result, text, length);
        result[length] = '\0';
    }
    return result;
}

EXPORT void *a2_create(void)
{
    engine *e = calloc(1, sizeof(engine));
    if (e != NULL) pthread_mutex_init(&e->lock, NULL);
    return e;
}

EXPORT void a2_destroy(void *handle)
{
    engine *e = handle;
    pthread_mutex_destroy(&e->lock);
    free(e->frame);
    free(e);
}

/* Nothing to open: there is no network capture here. */
EXPORT int32_t a2_start(void *handle)
{
    (void)handle;
    return 0;
}

EXPORT void a2_pause(void *handle, int32_t paused)
{
    engine *e = handle;
    pthread_mutex_lock(&e->lock);
    e->paused = paused != 0;
    pthread_mutex_unlock(&e->lock);
}

EXPORT void a2_reset(void *handle)
{
    engine *e = handle;
    pthread_mutex_lock(&e->lock);
    free(e->frame);
    e->frame = NULL;
    pthread_mutex_unlock(&e->lock);
}

/* A malloc'd copy of the latest frame ("{}" before any), released with a2_free; NULL when out of memory. */
EXPORT char *a2_snapshot(void *handle)
{
    engine *e = handle;
    pthread_mutex_lock(&e->lock);
    const char *frame = e->frame != NULL ? e->frame : "{}";
    char *result = copy(frame, strlen(frame));
    pthread_mutex_unlock(&e->lock);
    return result;
}

EXPORT void a2_free(char *text)
{
    free(text);
}

/* The bytes are the UTF-8 JSON of one snapshot; it becomes the latest frame. Returns the bytes taken: 0 while paused. */
EXPORT size_t a2_feed(void *handle, const uint8_t *bytes, size_t length, int64_t timestamp)
{
    engine *e = handle;
    (void)timestamp;
    pthread_mutex_lock(&e->lock);
    size_t taken = 0;
    char *frame = e->paused ? NULL : copy((const char *)bytes, length);
    if (frame != NULL)
    {
        free(e->frame);
        e->frame = frame;
        taken = length;
    }
    pthread_mutex_unlock(&e->lock);
    return taken;
}
