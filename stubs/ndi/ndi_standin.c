/*
 * Stand-in for the NDI runtime (Processing.NDI.Lib.x64.dll), which is proprietary and can't be had
 * here. Written from Seldenix's NdiNative.cs declarations and RoomEngine's calls only, exporting
 * just the entry points the program calls. It moves real frames between processes on this machine:
 * a sender listens on a TCP port on 127.0.0.1 and registers its name in a folder under the temp
 * directory; finders list the registered names; a receiver connects to the sender of its name.
 */
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <dirent.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))

/* Struct layouts as NdiNative.cs declares them. */
typedef struct { const char *p_ndi_name; const char *p_url_address; } source_t;
typedef struct { bool show_local_sources; const char *p_groups; const char *p_extra_ips; } find_create_t;
typedef struct {
    source_t source_to_connect_to; int color_format; int bandwidth;
    bool allow_video_fields; const char *p_ndi_recv_name;
} recv_create_v3_t;
typedef struct { const char *p_ndi_name; const char *p_groups; bool clock_video; bool clock_audio; } send_create_t;
typedef struct {
    int xres, yres; uint32_t FourCC; int frame_rate_N, frame_rate_D; float picture_aspect_ratio;
    int frame_format_type; int64_t timecode; uint8_t *p_data; int line_stride_in_bytes;
    const char *p_metadata; int64_t timestamp;
} video_frame_v2_t;
typedef struct {
    int sample_rate, no_channels, no_samples; int64_t timecode; float *p_data;
    int channel_stride_in_bytes; const char *p_metadata; int64_t timestamp;
} audio_frame_v2_t;

enum { FRAME_NONE = 0, FRAME_VIDEO = 1, FRAME_AUDIO = 2 };

/* ---- registry: one file "pid-port" per sender, holding its name ---- */

static void registry_dir(char *out, size_t n)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(out, n, "%s/ndi-senders", tmp && *tmp ? tmp : "/tmp");
}

/* Calls fn for each sender whose process is running; entries of ended processes are removed. */
static void registry_scan(void (*fn)(const char *name, int port, void *ctx), void *ctx)
{
    char dir[512], path[1024], name[1024];
    registry_dir(dir, sizeof dir);
    DIR *d = opendir(dir);
    if (!d) return;
    struct dirent *e;
    while ((e = readdir(d))) {
        int pid, port;
        if (sscanf(e->d_name, "%d-%d", &pid, &port) != 2) continue;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (kill(pid, 0) != 0 && errno == ESRCH) { unlink(path); continue; }
        FILE *f = fopen(path, "r");
        if (!f) continue;
        size_t len = fread(name, 1, sizeof name - 1, f);
        fclose(f);
        name[len] = 0;
        fn(name, port, ctx);
    }
    closedir(d);
}

static void sleep_ms(int ms)
{
    struct timespec ts = { ms / 1000, (ms % 1000) * 1000000L };
    nanosleep(&ts, NULL);
}

static bool write_all(int fd, const void *buf, size_t len)
{
    const char *p = buf;
    while (len > 0) {
        ssize_t n = send(fd, p, len, MSG_NOSIGNAL);
        if (n <= 0) return false;
        p += n; len -= (size_t)n;
    }
    return true;
}

static bool read_all(int fd, void *buf, size_t len)
{
    char *p = buf;
    while (len > 0) {
        ssize_t n = recv(fd, p, len, 0);
        if (n <= 0) return false;
        p += n; len -= (size_t)n;
    }
    return true;
}

/* On the socket a frame is: int32 kind, the frame struct, uint32 data length, the data. */

API bool NDIlib_initialize(void) { return true; }

/* ---- find ---- */

typedef struct { source_t *list; uint32_t count, cap; uint32_t seen; } finder_t;

static void finder_add(const char *name, int port, void *ctx)
{
    (void)port;
    finder_t *f = ctx;
    for (uint32_t i = 0; i < f->count; i++)
        if (strcmp(f->list[i].p_ndi_name, name) == 0) return;
    if (f->count == f->cap) {
        f->cap = f->cap ? f->cap * 2 : 8;
        f->list = realloc(f->list, f->cap * sizeof(source_t));
    }
    f->list[f->count].p_ndi_name = strdup(name);
    f->list[f->count].p_url_address = NULL;
    f->count++;
}

static void finder_refresh(finder_t *f)
{
    for (uint32_t i = 0; i < f->count; i++) free((void *)f->list[i].p_ndi_name);
    f->count = 0;
    registry_scan(finder_add, f);
}

API void *NDIlib_find_create_v2(const find_create_t *p) { (void)p; return calloc(1, sizeof(finder_t)); }

/* True once the number of sources differs from what the last call saw, else false at the timeout. */
API bool NDIlib_find_wait_for_sources(void *p, uint32_t timeout_ms)
{
    finder_t *f = p;
    for (uint32_t waited = 0;; waited += 50) {
        finder_refresh(f);
        if (f->count != f->seen) { f->seen = f->count; return true; }
        if (waited >= timeout_ms) return false;
        sleep_ms(50);
    }
}

API const source_t *NDIlib_find_get_current_sources(void *p, uint32_t *no_sources)
{
    finder_t *f = p;
    finder_refresh(f);
    f->seen = f->count;
    *no_sources = f->count;
    return f->list;
}

API void NDIlib_find_destroy(void *p)
{
    finder_t *f = p;
    if (!f) return;
    for (uint32_t i = 0; i < f->count; i++) free((void *)f->list[i].p_ndi_name);
    free(f->list);
    free(f);
}

/* ---- send ---- */

#define MAX_CLIENTS 32

typedef struct {
    int listen_fd;
    int clients[MAX_CLIENTS];
    int nclients;
    pthread_mutex_t lock;
    pthread_t accept_thread;
    char entry[1024];
} sender_t;

static void *accept_loop(void *p)
{
    sender_t *s = p;
    for (;;) {
        int fd = accept(s->listen_fd, NULL, NULL);
        if (fd < 0) { if (errno == EINTR) continue; return NULL; }
        int one = 1;
        setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
        /* A receiver that stops reading is dropped rather than stalling the sender. */
        struct timeval tv = { 2, 0 };
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
        pthread_mutex_lock(&s->lock);
        if (s->nclients < MAX_CLIENTS) s->clients[s->nclients++] = fd; else close(fd);
        pthread_mutex_unlock(&s->lock);
    }
}

API void *NDIlib_send_create(const send_create_t *p)
{
    if (!p || !p->p_ndi_name) return NULL;
    sender_t *s = calloc(1, sizeof *s);
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    socklen_t len = sizeof addr;
    s->listen_fd = socket(AF_INET, SOCK_STREAM, 0);
    if (s->listen_fd < 0 || bind(s->listen_fd, (struct sockaddr *)&addr, sizeof addr) != 0 ||
        listen(s->listen_fd, 8) != 0 || getsockname(s->listen_fd, (struct sockaddr *)&addr, &len) != 0) {
        if (s->listen_fd >= 0) close(s->listen_fd);
        free(s);
        return NULL;
    }
    char dir[512];
    registry_dir(dir, sizeof dir);
    mkdir(dir, 0777);
    snprintf(s->entry, sizeof s->entry, "%s/%d-%d", dir, (int)getpid(), ntohs(addr.sin_port));
    FILE *f = fopen(s->entry, "w");
    if (f) { fputs(p->p_ndi_name, f); fclose(f); }
    pthread_mutex_init(&s->lock, NULL);
    pthread_create(&s->accept_thread, NULL, accept_loop, s);
    return s;
}

static void send_frame(sender_t *s, int kind, const void *frame, size_t frame_size, const void *data, uint32_t len)
{
    pthread_mutex_lock(&s->lock);
    for (int i = 0; i < s->nclients;) {
        int fd = s->clients[i];
        if (write_all(fd, &kind, sizeof kind) && write_all(fd, frame, frame_size) &&
            write_all(fd, &len, sizeof len) && (len == 0 || write_all(fd, data, len))) {
            i++;
            continue;
        }
        close(fd);
        s->clients[i] = s->clients[--s->nclients];
    }
    pthread_mutex_unlock(&s->lock);
}

API void NDIlib_send_send_video_v2(void *p, const video_frame_v2_t *v)
{
    if (!p || !v || !v->p_data) return;
    send_frame(p, FRAME_VIDEO, v, sizeof *v, v->p_data, (uint32_t)v->line_stride_in_bytes * (uint32_t)v->yres);
}

API void NDIlib_send_send_audio_v2(void *p, const audio_frame_v2_t *a)
{
    if (!p || !a || !a->p_data) return;
    send_frame(p, FRAME_AUDIO, a, sizeof *a, a->p_data, (uint32_t)a->no_channels * (uint32_t)a->channel_stride_in_bytes);
}

/* Receivers never write, so a readable socket is one whose receiver has gone. */
API int NDIlib_send_get_no_connections(void *p, uint32_t timeout_ms)
{
    (void)timeout_ms;
    sender_t *s = p;
    pthread_mutex_lock(&s->lock);
    for (int i = 0; i < s->nclients;) {
        struct pollfd pfd = { s->clients[i], POLLIN, 0 };
        char c;
        if (poll(&pfd, 1, 0) > 0 && recv(pfd.fd, &c, 1, MSG_PEEK | MSG_DONTWAIT) <= 0) {
            close(pfd.fd);
            s->clients[i] = s->clients[--s->nclients];
        } else {
            i++;
        }
    }
    int n = s->nclients;
    pthread_mutex_unlock(&s->lock);
    return n;
}

API void NDIlib_send_destroy(void *p)
{
    sender_t *s = p;
    if (!s) return;
    unlink(s->entry);
    shutdown(s->listen_fd, SHUT_RDWR);
    close(s->listen_fd);
    pthread_join(s->accept_thread, NULL);
    for (int i = 0; i < s->nclients; i++) close(s->clients[i]);
    pthread_mutex_destroy(&s->lock);
    free(s);
}

/* ---- receive ---- */

#define QUEUE_CAP 8

typedef struct {
    union { video_frame_v2_t video; audio_frame_v2_t audio; } frames[QUEUE_CAP];
    int head, count;
} queue_t;

typedef struct {
    char *name;
    volatile bool closed;
    int fd;
    queue_t video, audio;
    pthread_mutex_t lock;
    pthread_cond_t ready;
    pthread_t thread;
} receiver_t;

typedef struct { const char *name; int port; } lookup_t;

static void lookup_port(const char *name, int port, void *ctx)
{
    lookup_t *l = ctx;
    if (strcmp(name, l->name) == 0) l->port = port;
}

/* Queues a frame, dropping the oldest of its kind when the queue is full. */
static void enqueue(receiver_t *r, int kind, const void *frame, size_t frame_size)
{
    queue_t *q = kind == FRAME_VIDEO ? &r->video : &r->audio;
    pthread_mutex_lock(&r->lock);
    if (q->count == QUEUE_CAP) {
        void *old = kind == FRAME_VIDEO ? (void *)q->frames[q->head].video.p_data : (void *)q->frames[q->head].audio.p_data;
        free(old);
        q->head = (q->head + 1) % QUEUE_CAP;
        q->count--;
    }
    memcpy(&q->frames[(q->head + q->count) % QUEUE_CAP], frame, frame_size);
    q->count++;
    pthread_cond_broadcast(&r->ready);
    pthread_mutex_unlock(&r->lock);
}

static bool read_frame(receiver_t *r, int fd)
{
    int kind;
    uint32_t len;
    union { video_frame_v2_t video; audio_frame_v2_t audio; } f;
    if (!read_all(fd, &kind, sizeof kind)) return false;
    size_t size = kind == FRAME_VIDEO ? sizeof f.video : kind == FRAME_AUDIO ? sizeof f.audio : 0;
    if (size == 0 || !read_all(fd, &f, size) || !read_all(fd, &len, sizeof len)) return false;
    void *data = malloc(len ? len : 1);
    if (!read_all(fd, data, len)) { free(data); return false; }
    if (kind == FRAME_VIDEO) { f.video.p_data = data; f.video.p_metadata = NULL; }
    else { f.audio.p_data = data; f.audio.p_metadata = NULL; }
    enqueue(r, kind, &f, size);
    return true;
}

/* Connects to the sender of that name, and again whenever it is gone, until destroyed. */
static void *receive_loop(void *p)
{
    receiver_t *r = p;
    while (!r->closed) {
        lookup_t l = { r->name, 0 };
        registry_scan(lookup_port, &l);
        if (l.port == 0) { sleep_ms(200); continue; }
        int fd = socket(AF_INET, SOCK_STREAM, 0);
        struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons((uint16_t)l.port),
                                    .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
        if (fd >= 0 && connect(fd, (struct sockaddr *)&addr, sizeof addr) == 0) {
            pthread_mutex_lock(&r->lock);
            r->fd = r->closed ? -1 : fd;
            pthread_mutex_unlock(&r->lock);
            while (!r->closed && read_frame(r, fd)) { }
            pthread_mutex_lock(&r->lock);
            r->fd = -1;
            pthread_mutex_unlock(&r->lock);
        }
        if (fd >= 0) close(fd);
        if (!r->closed) sleep_ms(200);
    }
    return NULL;
}

API void *NDIlib_recv_create_v3(const recv_create_v3_t *p)
{
    if (!p || !p->source_to_connect_to.p_ndi_name) return NULL;
    receiver_t *r = calloc(1, sizeof *r);
    r->name = strdup(p->source_to_connect_to.p_ndi_name);
    r->fd = -1;
    pthread_mutex_init(&r->lock, NULL);
    pthread_cond_init(&r->ready, NULL);
    pthread_create(&r->thread, NULL, receive_loop, r);
    return r;
}

/* Returns the next frame of a kind whose slot is given, within the timeout, else none. */
API int NDIlib_recv_capture_v2(void *p, video_frame_v2_t *video, audio_frame_v2_t *audio, void *metadata, uint32_t timeout_ms)
{
    (void)metadata;
    receiver_t *r = p;
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeout_ms / 1000;
    deadline.tv_nsec += (long)(timeout_ms % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000L; }

    int kind = FRAME_NONE;
    pthread_mutex_lock(&r->lock);
    for (;;) {
        if (video && r->video.count > 0) {
            *video = r->video.frames[r->video.head].video;
            r->video.head = (r->video.head + 1) % QUEUE_CAP;
            r->video.count--;
            kind = FRAME_VIDEO;
            break;
        }
        if (audio && r->audio.count > 0) {
            *audio = r->audio.frames[r->audio.head].audio;
            r->audio.head = (r->audio.head + 1) % QUEUE_CAP;
            r->audio.count--;
            kind = FRAME_AUDIO;
            break;
        }
        if (r->closed || pthread_cond_timedwait(&r->ready, &r->lock, &deadline) == ETIMEDOUT) break;
    }
    pthread_mutex_unlock(&r->lock);
    return kind;
}

API void NDIlib_recv_free_video_v2(void *p, const video_frame_v2_t *v) { (void)p; if (v) free(v->p_data); }

API void NDIlib_recv_free_audio_v2(void *p, const audio_frame_v2_t *a) { (void)p; if (a) free(a->p_data); }

API void NDIlib_recv_destroy(void *p)
{
    receiver_t *r = p;
    if (!r) return;
    pthread_mutex_lock(&r->lock);
    r->closed = true;
    if (r->fd >= 0) shutdown(r->fd, SHUT_RDWR);
    pthread_cond_broadcast(&r->ready);
    pthread_mutex_unlock(&r->lock);
    pthread_join(r->thread, NULL);
    for (int i = 0; i < r->video.count; i++) free(r->video.frames[(r->video.head + i) % QUEUE_CAP].video.p_data);
    for (int i = 0; i < r->audio.count; i++) free(r->audio.frames[(r->audio.head + i) % QUEUE_CAP].audio.p_data);
    pthread_cond_destroy(&r->ready);
    pthread_mutex_destroy(&r->lock);
    free(r->name);
    free(r);
}
