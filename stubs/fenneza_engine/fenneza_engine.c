/* A plain stand-in for the product's native engine (fenneza_engine, the Rust library), used so the
 * core runs and is tested on this machine; it is not the engine. It exports each function that
 * 002_FennezaCore/src/engine/host/Native.cs imports, with the same C signature, and answers plainly:
 * a fresh handle from each _new/_open, 0 (Native.Ok) from commands, the plainest JSON of the shape
 * its C# caller reads, blank frames. A store keeps what it was saved with, in its own file; the
 * song library keeps each song in its file and computes slides, their scenes, look-ups and matches from
 * what it is given, and the Bible reads the file it opens (see their sections); playlists, remote access,
 * captions and music keep what their commands set and answer from it. The
 * licence check answers unlicensed with the watermark on; licence reading, machine coverage and
 * update signatures refuse; the remote server is a plain HTTP/1.1 server, one request a connection,
 * that hands each request to the host's callback. Strings returned are malloc'd UTF-8,
 * freed by fenneza_string_free. Build: cc -shared -fPIC -o libfenneza_engine.so fenneza_engine.c */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <time.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/random.h>
#include <sys/socket.h>
#include <sys/mman.h>
#include <sys/stat.h>

int close(int fd);                              /* from unistd.h, whose dup(2) the dup below would clash with */

typedef const char *text;                       /* NUL-terminated UTF-8 from the host */
enum { DEPTH = 50 };                            /* the changes a song can undo */
typedef struct Song { char *path, *json, *undo[DEPTH], *redo[DEPTH]; int undos, redos; struct Song *next; } Song;
typedef struct { char *folder, *unreadable; Song *songs; char *templates, *chosen, *fonts, *downloaded; } Library;
/* unreadable: quoted paths, comma-joined; templates: the looks' file, chosen: the default look's id; fonts: the font
 * folders told of, a JSON array, downloaded: the folder of downloaded faces */
typedef struct { char *path; } Store;
typedef struct { struct Playlist *lists; int count; char *selected; } Playlists;
typedef struct { int unused; } Handle;

enum { OK = 0, BAD_ARGUMENT = 1, FAILED = 3 };  /* Native.Ok, Native.BadArgument, Native.Failed */

static _Thread_local char *last_error;

static char *fmt(text f, ...)
{
    va_list a, b;
    va_start(a, f); va_copy(b, a);
    int n = vsnprintf(NULL, 0, f, a);
    char *s = malloc((size_t)n + 1);
    if (s) vsnprintf(s, (size_t)n + 1, f, b);
    va_end(a); va_end(b);
    return s;
}
static char *dup(text s) { return fmt("%s", s ? s : ""); }
static char *cat(char *a, char *b) { char *s = fmt("%s%s", a, b); free(a); free(b); return s; }
static void *fail(text message) { free(last_error); last_error = dup(message); return NULL; }
static int failed(int code, text message) { fail(message); return code; }
static void *fresh(size_t size) { return calloc(1, size); }
static int blank(uint32_t height, uint8_t *bgra, size_t stride) { if (bgra) memset(bgra, 0, height * stride); return OK; }

/* ------------------------------------------------------------------ just enough JSON */

static text ws(text p) { while (p && (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r')) p++; return p; }

/* The end of the JSON value at p, or NULL when there is none. */
static text span(text p)
{
    p = ws(p);
    if (!p || !*p) return NULL;
    if (*p == '"') {
        for (p++; *p && *p != '"'; p++) if (*p == '\\' && !*++p) return NULL;
        return *p ? p + 1 : NULL;
    }
    if (*p == '{' || *p == '[') {
        for (int depth = 0; *p; p++)
            if (*p == '"') { if (!(p = span(p))) return NULL; p--; }
            else if (*p == '{' || *p == '[') depth++;
            else if ((*p == '}' || *p == ']') && --depth == 0) return p + 1;
        return NULL;
    }
    text s = p;
    while (*p && !strchr(",:}] \t\r\n", *p)) p++;
    return p > s ? p : NULL;
}

/* The value of key in the JSON object json, its length in *n; NULL when absent. */
static text field(text json, text key, int *n)
{
    text p = ws(json), k, v, e;
    if (!p || *p != '{') return NULL;
    for (p = ws(p + 1); *p == '"'; p = ws(p + 1)) {
        if (!(k = span(p)) || *(v = ws(k)) != ':' || !(e = span(v + 1))) return NULL;
        v = ws(v + 1);
        if ((size_t)(k - p - 2) == strlen(key) && !strncmp(p + 1, key, strlen(key))) { *n = (int)(e - v); return v; }
        if (*(p = ws(e)) != ',') return NULL;
    }
    return NULL;
}

/* The string at key as a JSON token, "" when it is absent or not a string. */
static text str(text json, text key, int *n)
{
    text v = field(json, key, n);
    if (!v || *v != '"') { v = "\"\""; *n = 2; }
    return v;
}

/* The text of a JSON string token, unescaped; NULL when it is not a string. */
static char *unquote(text p, int n)
{
    if (!p || n < 2 || *p != '"') return NULL;
    char *s = malloc((size_t)n), *o = s;
    for (text q = p + 1, e = p + n - 1; q < e; q++) {
        if (*q != '\\') { *o++ = *q; continue; }
        switch (*++q) {
        case 'b': *o++ = '\b'; break;
        case 'f': *o++ = '\f'; break;
        case 'n': *o++ = '\n'; break;
        case 'r': *o++ = '\r'; break;
        case 't': *o++ = '\t'; break;
        case 'u': {
            char h[5] = {0};
            unsigned long c = strtoul(memcpy(h, q + 1, 4), NULL, 16);
            q += 4;
            if (c >= 0xD800 && c < 0xDC00 && q[1] == '\\' && q[2] == 'u') {
                c = 0x10000 + ((c - 0xD800) << 10) + (strtoul(memcpy(h, q + 3, 4), NULL, 16) - 0xDC00);
                q += 6;
            }
            if (c < 0x80) *o++ = (char)c;
            else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 63)); }
            else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
            else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 63)); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
            break;
        }
        default: *o++ = *q;
        }
    }
    *o = 0;
    return s;
}

/* s as a JSON string token. */
static char *quote(text s)
{
    char *t = malloc(strlen(s) * 6 + 3), *o = t;
    *o++ = '"';
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') { *o++ = '\\'; *o++ = (char)c; }
        else if (c < 0x20) o += sprintf(o, "\\u%04x", c);
        else *o++ = (char)c;
    }
    *o++ = '"'; *o = 0;
    return t;
}

/* The text of the string at key, NULL when absent or not a string. */
static char *text_at(text json, text key) { int n = 0; text v = field(json, key, &n); return v && *v == '"' ? unquote(v, n) : NULL; }
static double number_at(text json, text key, double otherwise)
{
    int n = 0; text v = field(json, key, &n);
    return v && (*v == '-' || (*v >= '0' && *v <= '9')) ? strtod(v, NULL) : otherwise;
}
static int true_at(text json, text key) { int n = 0; text v = field(json, key, &n); return v && !strncmp(v, "true", 4); }

/* The items of a JSON array: for (text i = first(array); i; i = after(i)). */
static text first(text array) { if (!array || *(array = ws(array)) != '[') return NULL; array = ws(array + 1); return *array == ']' ? NULL : array; }
static text after(text item) { text e = span(item); if (!e || *(e = ws(e)) != ',') return NULL; return ws(e + 1); }

/* Whether the JSON array at key holds the string s. */
static int holds(text json, text key, text s)
{
    int n = 0;
    for (text p = first(field(json, key, &n)), e; p && *p == '"' && (e = span(p)); p = after(p)) {
        char *t = unquote(p, (int)(e - p)); int same = !strcmp(t, s); free(t);
        if (same) return 1;
    }
    return 0;
}

/* A copy of the JSON value at key, NULL when absent. */
static char *value_at(text json, text key) { int n = 0; text v = field(json, key, &n); return v ? fmt("%.*s", n, v) : NULL; }

/* Whether the string at key is s. */
static int named(text json, text key, text s) { char *t = text_at(json, key); int same = t && s && !strcmp(t, s); free(t); return same; }

/* The JSON object json with key set to value (a JSON token), or without key when value is NULL. */
static char *with(text json, text key, text value)
{
    text p = ws(json), k, v, e;
    char *out = dup("{"), *q = quote(key);
    int done = 0;
    if (p && *p == '{')
        for (p = ws(p + 1); *p == '"' && (k = span(p)) && *(v = ws(k)) == ':' && (e = span(v + 1)); p = ws(e), p = *p == ',' ? ws(p + 1) : p) {
            int same = (size_t)(k - p - 2) == strlen(key) && !strncmp(p + 1, key, strlen(key));
            if (same && !value) continue;
            out = cat(out, same ? fmt("%s%s:%s", out[1] ? "," : "", q, value) : fmt("%s%.*s", out[1] ? "," : "", (int)(e - p), p));
            done |= same;
        }
    if (value && !done) out = cat(out, fmt("%s%s:%s", out[1] ? "," : "", q, value));
    free(q);
    return cat(out, dup("}"));
}

/* Sets key of the JSON object *json to value, which it takes (NULL removes key). */
static void put(char **json, text key, char *value) { char *s = with(*json, key, value); free(*json); free(value); *json = s; }

/* The items of a JSON array, each a copy, their count in *n; free_all frees them. */
static char **items(text array, int *n)
{
    char **list = NULL;
    *n = 0;
    for (text i = first(array), e; i && (e = span(i)); i = after(i)) {
        list = realloc(list, (size_t)(*n + 1) * sizeof *list);
        list[(*n)++] = fmt("%.*s", (int)(e - i), i);
    }
    return list;
}
static void free_all(char **list, int n) { for (int i = 0; i < n; i++) free(list[i]); free(list); }
static int count(text array) { int n = 0; for (text i = first(array); i; i = after(i)) n++; return n; }

/* Adds the JSON value item (freed) to the array being written in *list, "[" to begin with. */
static void add(char **list, char *item) { *list = cat(*list, cat(dup((*list)[1] ? "," : ""), item)); }
static char *joined(char **list, int n) { char *s = dup("["); for (int i = 0; i < n; i++) add(&s, dup(list[i])); return cat(s, dup("]")); }

/* The JSON value at key, null when absent; pick: an object of the values at the keys listed, up to NULL. */
static char *raw(text json, text key) { char *v = value_at(json, key); return v ? v : dup("null"); }
static char *pick(text json, ...)
{
    va_list a;
    char *o = dup("{");
    va_start(a, json);
    for (text k; (k = va_arg(a, text)); ) o = cat(o, cat(fmt("%s\"%s\":", o[1] ? "," : "", k), raw(json, k)));
    va_end(a);
    return cat(o, dup("}"));
}

/* Whether s holds every word of query, case aside (ASCII letters). */
static int matches(text s, text query)
{
    for (text w = ws(query), e; *w; w = ws(e)) {
        e = w + strcspn(w, " \t\r\n");
        char *word = fmt("%.*s", (int)(e - w), w);
        int found = strcasestr(s, word) != NULL;
        free(word);
        if (!found) return 0;
    }
    return 1;
}

/* ------------------------------------------------------------------ files */

static char *slurp(FILE *f)
{
    char *s = NULL;
    size_t n = 0, got;
    do { s = realloc(s, n + 4097); n += got = fread(s + n, 1, 4096, f); } while (got == 4096);
    s[n] = 0;
    fclose(f);
    return s;
}

static int spill(text path, text data)
{
    char *saving = fmt("%s.saving", path);
    FILE *f = fopen(saving, "wb");
    int ok = f && fputs(data, f) >= 0;
    if (f && fclose(f)) ok = 0;
    ok = ok && !rename(saving, path);
    if (!ok) { int e = errno; remove(saving); errno = e; }
    free(saving);
    return ok;
}

/* ------------------------------------------------------------------ basics */

uint32_t fenneza_abi_version(void) { return 1; }
void fenneza_string_free(char *text) { free(text); }
char *fenneza_last_error(void) { return last_error ? dup(last_error) : NULL; }

/* ------------------------------------------------------------------ engine: blank frames */

Handle *fenneza_engine_new(text config) { return fresh(sizeof(Handle)); }
void fenneza_engine_free(Handle *engine) { free(engine); }
int fenneza_engine_set_scene(Handle *engine, text scene) { return OK; }
int fenneza_engine_set_stage(Handle *engine, text scene) { return OK; }
int fenneza_engine_render(Handle *engine, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_engine_render_ahead(Handle *engine, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride, uint64_t ahead_micros) { return blank(height, bgra, stride); }
int fenneza_engine_render_broadcast(Handle *engine, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_engine_render_stage(Handle *engine, uint32_t width, uint32_t height, float points, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_engine_render_still(Handle *engine, text scene, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_video_still(text path, double at, uint32_t width, uint32_t height, int fill, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_engine_animating(Handle *engine) { return 0; }
int fenneza_engine_needs_render(Handle *engine) { return 0; }
int fenneza_engine_broadcast_animating(Handle *engine) { return 0; }
uint64_t fenneza_engine_picture_key(Handle *engine) { return 0; }
int fenneza_engine_screen_size(Handle *engine, uint32_t width, uint32_t height) { return OK; }
int fenneza_engine_stream_start(Handle *engine, Handle *music, text settings) { return OK; }
int fenneza_engine_stream_stop(Handle *engine) { return OK; }
int fenneza_engine_stream_sound(Handle *engine, Handle *music) { return OK; }
int fenneza_engine_stream_level(Handle *engine, text request) { return OK; }
int fenneza_engine_ndi_start(Handle *engine, text settings) { return OK; }
int fenneza_engine_ndi_stop(Handle *engine) { return OK; }
int fenneza_engine_sound(Handle *engine, text sound) { return OK; }
int fenneza_engine_clip(Handle *engine, text command) { return OK; }
char *fenneza_engine_status(Handle *engine) { return dup("{}"); }
char *fenneza_engine_stage_feed(Handle *engine) { return NULL; }
char *fenneza_layout(text request) { return dup("{\"hiddenLines\":0}"); }
int fenneza_picture_prepare(text path, int width, int height) { return OK; }
int fenneza_clip_preroll(text path) { return OK; }
/* A .wav's length from its header: the data chunk's bytes over the fmt chunk's bytes a second; 0 for other files. */
double fenneza_media_duration(text path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    unsigned char h[16];
    double rate = 0, seconds = 0;
    if (f && fread(h, 1, 12, f) == 12 && !memcmp(h, "RIFF", 4) && !memcmp(h + 8, "WAVE", 4))
        while (fread(h, 1, 8, f) == 8) {
            uint32_t size = h[4] | h[5] << 8 | h[6] << 16 | (uint32_t)h[7] << 24;
            if (!memcmp(h, "data", 4)) { seconds = rate > 0 ? size / rate : 0; break; }
            if (!memcmp(h, "fmt ", 4) && size >= 16 && fread(h, 1, 16, f) == 16) { rate = h[8] | h[9] << 8 | h[10] << 16 | (uint32_t)h[11] << 24; size -= 16; }
            if (fseek(f, size + (size & 1), SEEK_CUR)) break;
        }
    if (f) fclose(f);
    return seconds;
}
int fenneza_media_upright(text path) { return 1; }

/* ------------------------------------------------------------------ frames, sound, devices */

int fenneza_frames_push(text id, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride) { return OK; }
int fenneza_frames_close(text id) { return OK; }
int fenneza_frames_hold(text id, int held) { return OK; }
int fenneza_capture_start(text id, int kind, int64_t handle) { return OK; }
int fenneza_capture_stop(text id) { return OK; }
char *fenneza_capture_status(text id) { return NULL; }
/* Room for four sources of five numbers each; all silent. */
int fenneza_sound_meters(float *levels, size_t count) { if (levels) memset(levels, 0, count * sizeof *levels); return 20; }
char *fenneza_displays(void) { return dup("[]"); }
char *fenneza_sound_outputs(void) { return dup("[]"); }
char *fenneza_sound_inputs(void) { return dup("[]"); }

/* Music: the queue (paths), the current track, playing or paused, ducked, volume and repeat, as the commands set them. */
typedef struct { char **queue, *repeat; int count, current, playing, ducked; double volume; } Music;

Music *fenneza_music_new(text config) { Music *m = fresh(sizeof *m); *m = (Music){ NULL, dup("off"), 0, -1, 0, 0, 0.8 }; return m; }
static void music_clear(Music *m) { while (m->count) free(m->queue[--m->count]); m->current = -1; m->playing = 0; }
void fenneza_music_free(Music *m) { if (m) { music_clear(m); free(m->queue); free(m->repeat); } free(m); }

static void enqueue(Music *m, text track)
{
    m->queue = realloc(m->queue, (size_t)(m->count + 1) * sizeof *m->queue);
    m->queue[m->count++] = text_at(track, "path");
    if (!m->queue[m->count - 1]) m->queue[m->count - 1] = dup("");
}

static void music_play(Music *m) { if (m->current < 0 && m->count) m->current = 0; m->playing = m->count > 0; }

/* The track by steps on: past either end it wraps under "all", else the last one ends playing. */
static void music_step(Music *m, int by)
{
    int to = m->current + by;
    if (to >= 0 && to < m->count) m->current = to;
    else if (m->count && !strcmp(m->repeat, "all")) m->current = (to + m->count) % m->count;
    else if (by > 0) m->playing = 0;
}

int fenneza_music_send(Music *m, text command)
{
    int n = 0;
    char *word = unquote(command, command ? (int)strlen(command) : 0);
    text v;
    if (word) {
        if (!strcmp(word, "toggle")) { if (m->playing) m->playing = 0; else music_play(m); }
        if (!strcmp(word, "stop") || !strcmp(word, "fadeOutAll")) m->playing = 0;
        if (!strcmp(word, "next") || !strcmp(word, "previous")) music_step(m, word[0] == 'n' ? 1 : -1);
        if (!strcmp(word, "clearQueue")) music_clear(m);
    }
    else if ((v = field(command, "setQueue", &n))) {
        int playing = m->playing, index = (int)number_at(v, "index", 0);
        music_clear(m);
        for (text t = first(field(v, "tracks", &n)); t; t = after(t)) enqueue(m, t);
        m->current = m->count ? (index < m->count ? index : m->count - 1) : -1;
        m->playing = playing && m->count;
    }
    else if (field(command, "play", &n)) music_play(m);
    else if (field(command, "pause", &n)) m->playing = 0;
    else if ((v = field(command, "enqueue", &n))) enqueue(m, v);
    else if ((v = field(command, "remove", &n))) {
        int at = atoi(v);
        if (at >= 0 && at < m->count) {
            free(m->queue[at]);
            memmove(m->queue + at, m->queue + at + 1, (size_t)(--m->count - at) * sizeof *m->queue);
            if (at < m->current) m->current--;
            if (m->current >= m->count) { m->current = -1; m->playing = 0; }
        }
    }
    else if ((v = field(command, "repeat", &n)) && *v == '"') { free(m->repeat); m->repeat = unquote(v, n); }
    else if ((v = field(command, "duck", &n))) m->ducked = true_at(v, "on");
    else if (field(command, "volume", &n)) m->volume = number_at(command, "volume", m->volume);
    free(word);
    return OK;
}

char *fenneza_music_status(Music *m)
{
    char *queue = dup("["), *current = m->current >= 0 ? fmt("%d", m->current) : dup("null"), *repeat = quote(m->repeat);
    for (int i = 0; i < m->count; i++) add(&queue, quote(m->queue[i]));
    char *answer = fmt("{\"queue\":%s],\"current\":%s,\"playing\":%s,\"position\":0,\"duration\":0,\"startTime\":0,\"endTime\":0,"
                       "\"vamping\":false,\"ducked\":%s,\"volume\":%g,\"repeat\":%s,\"failed\":null,\"deviceMissing\":false}",
                       queue, current, m->playing ? "true" : "false", m->ducked ? "true" : "false", m->volume, repeat);
    free(queue); free(current); free(repeat);
    return answer;
}
char *fenneza_music_analyse(text path) { return dup("{\"peaks\":[],\"loudness\":null}"); }

/* ------------------------------------------------------------------ live board, playlists, stage */

/* The live board keeps its state as the JSON object EngineLive reads. A command naming one of its fields
 * ({"black":true}) sets it; {"send":n} and {"select":n} put position n live and count the send ("select"
 * only stages it as the preview in preview mode, and drops a staged blank), "next" and "prev" step within the open
 * song's order, and while the output is locked each of these is refused and counted. open and reflow hand the board
 * the song (its slides with their group and hot key, its groups' names) and its order; after a reflow the slide on
 * the air stays where it is when it still stands there, else goes to the nearest position holding its id, else keeps
 * its position while the order reaches it, and is sent again ("resend") when its words changed; moved follows the
 * song's path. jump (a part: "chorus", "preChorus", "bridge", "tag", "ending", "intro", or {"verse":n}, named by a
 * group in English or Korean: Chorus 1, 후렴, Pre-Cho, Verse 2, 2절...), partKey (a group whose name begins with
 * the letter) and hotKey (a slide's hot key, case aside) put live the nearest position they name, ahead of the live
 * one first, behind only when none is ahead, and count the jump; one naming nothing does nothing. toggleBlack,
 * toggleClear, toggleClock, toggleLock and toggleLogo flip their flag; a countdown keeps the target, label and
 * service its start gives until it is stopped or, a service countdown, the service begins while it is paused or at
 * or after its target; paused it holds the seconds left, resumed it runs to as far from then. showMessage sets the
 * message and its style, hideMessage takes it down; setBackground sets the background, adoptBackground the open
 * song's slide n's; playMedia puts its cue up as the foreground, playQueue the first of its cues with them all as the
 * queue, and foregroundEnded the next in the queue (none: the foreground goes); a new foreground plays at its own
 * level, transportLevel sets the level it plays at. foregroundEnd sets the foreground's end, refit the fit of what
 * is up with that path; clearMedia takes down the foreground, clip and queue; toggleProp puts a path in props or
 * takes it out, clearProps empties them; share takes the capture down when it is up, else puts it up as the
 * background while captureBehind, else as the foreground; while the output is locked playMedia, playQueue and share
 * are refused and counted. clearAll takes down the words, black, clear, message, background, media and props. The
 * stopwatch banks its seconds from start to pause; reset empties it. stageBlank, stageBackground, stageMedia and
 * stageCountdown stage a cue, clearStaged drops the staged cues, and a take puts what is staged on the air (see
 * go_staged). Auto-advance keeps its settings, on, seconds and loops; while on it is due that many seconds after it
 * is set or rescheduled, and a tick at or past that time names the next position (the first after the last, when it
 * loops) and is due again. Other commands leave the board as it is. Times are seconds as sent ({"at"}), kept to the
 * millisecond. A scene is the inputs it is given. */
typedef struct { char *state, *song; int slides; } Board;  /* song: the open song and its order ({"song","order"}), slides: the order's length */

/* Whether the board holds a value at key, not null. */
static int holding(Board *board, text key) { int n = 0; text v = field(board->state, key, &n); return v && *v != 'n'; }

/* The board with the countdown a start gives ({"until","label","service"}), or with none. */
static void countdown(char **state, text start)
{
    put(state, "countdownTarget", raw(start, "until"));
    put(state, "countdownPaused", dup("null"));
    put(state, "countdownLabel", raw(start, "label"));
    put(state, "countdownService", dup(true_at(start, "service") ? "true" : "false"));
}

/* One more in the board's count at key. */
static void counted(Board *board, text key) { put(&board->state, key, fmt("%.0f", number_at(board->state, key, 0) + 1)); }

/* Whether the output is locked, the refusal counted when it is. */
static int refused(Board *board) { int locked = true_at(board->state, "locked"); if (locked) counted(board, "lockRefusals"); return locked; }

/* Position n put live and the send counted, or, while the output is locked, the refusal counted. */
static void go(Board *board, int n) { if (!refused(board)) { counted(board, "sends"); put(&board->state, "live", fmt("%d", n)); } }

/* The open song's slide at position p, a copy; NULL when there is none. */
static char *slide_at(Board *board, int p)
{
    int n = 0, m = 0, at;
    char **order = items(field(board->song, "order", &n), &m), **slides = items(field(field(board->song, "song", &n), "slides", &n), &n);
    char *slide = p >= 0 && p < m && (at = atoi(order[p])) >= 0 && at < n ? dup(slides[at]) : NULL;
    free_all(order, m); free_all(slides, n);
    return slide;
}

/* Tests of a slide, its group's name and what is wanted: a part ("chorus", or {"verse":n}) a group names, the
 * letter a group's name begins with, the slide's hot key, its id. */
typedef int Test(text slide, text group, text want);
static int part(text slide, text group, text want)
{
    static const char *parts[][3] = { {"\"chorus\"", "chorus", "후렴"}, {"\"preChorus\"", "pre", "프리코러스"}, {"\"bridge\"", "bridge", "브릿지"},
                                      {"\"tag\"", "tag", "태그"}, {"\"ending\"", "ending", "엔딩"}, {"\"intro\"", "intro", "전주"}, {"{", "verse", "절"} };
    for (size_t i = 0; i < sizeof parts / sizeof *parts; i++)
        if (!strncmp(want, parts[i][0], strlen(parts[i][0])))
            return (!strncasecmp(group, parts[i][1], strlen(parts[i][1])) || strstr(group, parts[i][2]))
                   && (*want != '{' || atoi(group + strcspn(group, "0123456789")) == (int)number_at(want, "verse", 0));
    return 0;
}
static int initial(text slide, text group, text want) { return *want && !strncasecmp(group, want, strlen(want)); }
static int keyed(text slide, text group, text want) { char *key = text_at(slide, "hotKey"); int same = key && *want && !strcasecmp(key, want); free(key); return same; }
static int ided(text slide, text group, text want) { return named(slide, "id", want); }

/* Whether the slide at position p passes the test. */
static int passes(Board *board, int p, Test *test, text want)
{
    int n = 0;
    char *slide = slide_at(board, p), **groups = items(field(field(board->song, "song", &n), "groups", &n), &n);
    int g = slide ? (int)number_at(slide, "group", -1) : -1;
    char *group = g >= 0 && g < n ? unquote(groups[g], (int)strlen(groups[g])) : dup("");
    int ok = slide && test(slide, group, want);
    free(slide); free(group); free_all(groups, n);
    return ok;
}

/* The position nearest the live one whose slide passes the test: ahead first, behind only when none is ahead; -1 when none. */
static int nearest(Board *board, Test *test, text want)
{
    int live = (int)number_at(board->state, "live", -1), p = live + 1;
    while (p < board->slides && !passes(board, p, test, want)) p++;
    if (p < board->slides) return p;
    for (p = live - 1; p >= 0 && !passes(board, p, test, want); p--) ;
    return p;
}

/* Position p put live as a jump, counted; none (-1) does nothing. */
static void jump(Board *board, int p) { if (p >= 0 && !refused(board)) { counted(board, "jumps"); go(board, p); } }

/* cue (taken; NULL: none) put up as the foreground at its own level, queue (taken) behind it. */
static void foreground(Board *board, char *cue, char *queue)
{
    put(&board->state, "foreground", cue ? cue : dup("null"));
    put(&board->state, "queue", queue);
    put(&board->state, "transportLevel", dup("null"));
}

/* What is staged goes on the air at the take's time: the staged slide goes live (the staged blank clears the words instead), the
 * staged background and media go up as the background and the foreground, the staged countdown starts; a take is
 * counted when anything was staged. While the output is locked the take is refused and counted. */
static void go_staged(Board *board, double at)
{
    static const char *cues[][2] = { {"stagedBackground", "background"}, {"stagedMedia", "foreground"} };
    char **s = &board->state, *timer = raw(*s, "stagedCountdown");
    int preview = (int)number_at(*s, "preview", -1), blank = true_at(*s, "previewBlank"), taken = blank || preview >= 0;
    if (true_at(*s, "locked")) { go(board, preview); free(timer); return; }
    if (taken) put(s, "cleared", dup(blank ? "true" : "false"));
    put(s, "previewBlank", dup("false"));
    if (!blank && preview >= 0) go(board, preview);
    for (size_t i = 0; i < sizeof cues / sizeof *cues; i++) {
        char *cue = raw(*s, cues[i][0]);
        if (strcmp(cue, "null")) { put(s, cues[i][1], cue); put(s, cues[i][0], dup("null")); taken = 1; }
        else free(cue);
    }
    if (strcmp(timer, "null")) {
        char *until = fmt("%.3f", number_at(timer, "until", at + number_at(timer, "length", 0))), *start = with(timer, "until", until);
        countdown(s, start);
        put(s, "stagedCountdown", dup("null"));
        free(until); free(start);
        taken = 1;
    }
    if (taken) counted(board, "takes");
    free(timer);
}

Board *fenneza_live_new(void)
{
    Board *board = fresh(sizeof *board);
    board->state = dup("{\"live\":null,\"words\":null,\"preview\":null,\"previewBlank\":false,\"previewMode\":false,"
               "\"cleared\":false,\"black\":false,\"locked\":false,\"showsLogo\":false,\"message\":null,"
               "\"look\":{\"background\":true,\"media\":true,\"words\":true,\"props\":true,\"message\":true,\"clock\":true,\"logo\":true},"
               "\"lockRefusals\":0,\"sends\":0,\"jumps\":0,\"takes\":0,\"showsClock\":false,\"stopwatchBanked\":0,"
               "\"messageStyle\":\"overlay\",\"autoOn\":false,\"autoSeconds\":8,\"autoLoops\":true,\"autoOff\":false,"
               "\"queue\":[],\"props\":[],\"captureBehind\":false,\"transportLevel\":null}");
    return board;
}
void fenneza_live_free(Board *board) { if (board) { free(board->state); free(board->song); } free(board); }
char *fenneza_live_scene(Board *board, text request) { return dup(request); }
char *fenneza_live_send(Board *board, text command)
{
    static const char *flips[][2] = { {"\"toggleBlack\"", "black"}, {"\"toggleClear\"", "cleared"}, {"\"toggleClock\"", "showsClock"},
                                      {"\"toggleLock\"", "locked"}, {"\"toggleLogo\"", "showsLogo"} };
    static const char *sets[][3] = { {"\"clearAll\"", "live", "null"}, {"\"clearAll\"", "black", "false"}, {"\"clearAll\"", "cleared", "false"},
                                     {"\"clearAll\"", "message", "null"}, {"\"clearAll\"", "background", "null"}, {"\"clearAll\"", "clip", "null"},
                                     {"\"clearAll\"", "foreground", "null"}, {"\"clearAll\"", "queue", "[]"}, {"\"clearAll\"", "props", "[]"},
                                     {"\"resetStopwatch\"", "stopwatchStarted", "null"}, {"\"resetStopwatch\"", "stopwatchBanked", "0"},
                                     {"\"stageBlank\"", "previewBlank", "true"}, {"\"clearStaged\"", "stagedBackground", "null"},
                                     {"\"clearStaged\"", "stagedMedia", "null"}, {"\"clearStaged\"", "stagedCountdown", "null"},
                                     {"\"clearMedia\"", "foreground", "null"}, {"\"clearMedia\"", "clip", "null"}, {"\"clearMedia\"", "queue", "[]"},
                                     {"\"clearProps\"", "props", "[]"} };
    text word = ws(command), k, v;
    int n = 0, m = 0;
    for (size_t i = 0; i < sizeof flips / sizeof *flips; i++)
        if (!strcmp(word, flips[i][0])) put(&board->state, flips[i][1], dup(true_at(board->state, flips[i][1]) ? "false" : "true"));
    for (size_t i = 0; i < sizeof sets / sizeof *sets; i++)
        if (!strcmp(word, sets[i][0])) put(&board->state, sets[i][1], dup(sets[i][2]));
    if (!strcmp(word, "\"stopCountdown\"")) countdown(&board->state, NULL);
    if (!strcmp(word, "\"close\"")) { board->slides = 0; free(board->song); board->song = NULL; put(&board->state, "live", dup("null")); }
    if (!strcmp(word, "\"foregroundEnded\"")) {
        char **queue = items(field(board->state, "queue", &n), &m);
        foreground(board, m > 1 ? dup(queue[1]) : NULL, m > 1 ? joined(queue + 1, m - 1) : dup("[]"));
        free_all(queue, m);
    }
    int live = (int)number_at(board->state, "live", -1);
    if (!strcmp(word, "\"next\"") && live + 1 < board->slides) go(board, live + 1);
    if (!strcmp(word, "\"prev\"") && live > 0) go(board, live - 1);
    char *key = *word == '{' && (k = span(ws(word + 1))) ? unquote(ws(word + 1), (int)(k - ws(word + 1))) : NULL;
    char *value = key && (v = field(word, key, &n)) ? fmt("%.*s", n, v) : NULL;
    double at = number_at(value, "at", 0);
    if (!value) { }
    else if (!strcmp(key, "take")) go_staged(board, at);
    else if (!strcmp(key, "stageBackground") || !strcmp(key, "stageMedia") || !strcmp(key, "stageCountdown")) {
        char *staged = fmt("staged%s", key + 5);                /* stageMedia: stagedMedia */
        put(&board->state, staged, value); value = NULL;
        free(staged);
    }
    else if (!strcmp(key, "auto") || !strcmp(key, "reschedule")) {
        static const char *settings[][2] = { {"on", "autoOn"}, {"seconds", "autoSeconds"}, {"loops", "autoLoops"} };
        for (size_t i = 0; i < sizeof settings / sizeof *settings; i++)
            if (field(value, settings[i][0], &n)) put(&board->state, settings[i][1], value_at(value, settings[i][0]));
        put(&board->state, "autoDue", true_at(board->state, "autoOn") ? fmt("%.3f", at + number_at(board->state, "autoSeconds", 8)) : dup("null"));
    }
    else if (!strcmp(key, "autoTick")) {
        int to = live + 1 < board->slides ? live + 1 : true_at(board->state, "autoLoops") ? 0 : -1;
        int due = to >= 0 && board->slides && true_at(board->state, "autoOn") && number_at(board->state, "autoDue", 1e300) <= at;
        put(&board->state, "autoGo", due ? fmt("%d", to) : dup("null"));
        if (due) put(&board->state, "autoDue", fmt("%.3f", at + number_at(board->state, "autoSeconds", 8)));
    }
    else if (!strcmp(key, "pauseCountdown") && holding(board, "countdownTarget")) {
        put(&board->state, "countdownPaused", fmt("%.3f", number_at(board->state, "countdownTarget", 0) - at));
        put(&board->state, "countdownTarget", dup("null"));
    }
    else if (!strcmp(key, "resumeCountdown") && holding(board, "countdownPaused")) {
        put(&board->state, "countdownTarget", fmt("%.3f", at + number_at(board->state, "countdownPaused", 0)));
        put(&board->state, "countdownPaused", dup("null"));
    }
    else if (!strcmp(key, "startStopwatch") && !holding(board, "stopwatchStarted")) put(&board->state, "stopwatchStarted", fmt("%.3f", at));
    else if (!strcmp(key, "pauseStopwatch") && holding(board, "stopwatchStarted")) {
        put(&board->state, "stopwatchBanked", fmt("%.3f", number_at(board->state, "stopwatchBanked", 0) + at - number_at(board->state, "stopwatchStarted", at)));
        put(&board->state, "stopwatchStarted", dup("null"));
    }
    else if (!strcmp(key, "open") || !strcmp(key, "reflow")) {
        char *on = slide_at(board, live), *id = text_at(on, "id");
        free(board->song); board->song = value; value = NULL;
        board->slides = count(field(board->song, "order", &n));
        if (*key == 'r') {
            int to = !on ? -1 : passes(board, live, ided, id) ? live : nearest(board, ided, id);
            if (on && to < 0 && live < board->slides) to = live;
            char *now = slide_at(board, to), *was = text_at(on, "text"), *words = text_at(now, "text");
            if (on) put(&board->state, "live", to >= 0 ? fmt("%d", to) : dup("null"));
            put(&board->state, "resend", now && strcmp(was, words) ? fmt("%d", to) : dup("null"));
            free(now); free(was); free(words);
        }
        free(on); free(id);
    }
    else if (!strcmp(key, "moved") && board->song) {
        char *song = raw(board->song, "song"), *from = text_at(value, "from"), *path = text_at(song, "path");
        if (from && path && !strcasecmp(from, path)) { put(&song, "path", raw(value, "to")); put(&board->song, "song", song); song = NULL; }
        free(song); free(from); free(path);
    }
    else if (!strcmp(key, "jump")) jump(board, nearest(board, part, value));
    else if (!strcmp(key, "partKey") || !strcmp(key, "hotKey")) {
        char *letter = unquote(value, (int)strlen(value));
        if (letter) jump(board, nearest(board, *key == 'p' ? initial : keyed, letter));
        free(letter);
    }
    else if (!strcmp(key, "select") && true_at(board->state, "previewMode")) {
        put(&board->state, "preview", value); value = NULL;
        put(&board->state, "previewBlank", dup("false"));
    }
    else if (!strcmp(key, "showMessage")) { put(&board->state, "message", raw(value, "text")); put(&board->state, "messageStyle", raw(value, "style")); }
    else if (!strcmp(key, "hideMessage")) put(&board->state, "message", dup("null"));
    else if (!strcmp(key, "setBackground")) { put(&board->state, "background", value); value = NULL; }
    else if (!strcmp(key, "adoptBackground")) {
        char **slides = items(field(field(board->song, "song", &n), "slides", &n), &m);
        int at = atoi(value);
        if (at >= 0 && at < m) put(&board->state, "background", raw(slides[at], "background"));
        free_all(slides, m);
    }
    else if (!strcmp(key, "playMedia") && !refused(board)) { foreground(board, value, dup("[]")); value = NULL; }
    else if (!strcmp(key, "playQueue") && !refused(board)) {
        text cue = first(value);
        foreground(board, cue ? fmt("%.*s", (int)(span(cue) - cue), cue) : NULL, value); value = NULL;
    }
    else if (!strcmp(key, "foregroundEnd") && holding(board, "foreground")) {
        char *cue = raw(board->state, "foreground");
        put(&cue, "end", value); value = NULL;
        put(&board->state, "foreground", cue);
    }
    else if (!strcmp(key, "refit")) {
        static const char *cues[] = { "background", "clip", "foreground" };
        char *path = text_at(value, "path");
        for (size_t i = 0; i < sizeof cues / sizeof *cues; i++)
            if (path && named(field(board->state, cues[i], &n), "path", path)) {
                char *cue = raw(board->state, cues[i]);
                put(&cue, "fit", raw(value, "fit"));
                put(&board->state, cues[i], cue);
            }
        free(path);
    }
    else if (!strcmp(key, "toggleProp")) {
        char **props = items(field(board->state, "props", &n), &m), *kept = dup("[");
        int had = 0;
        for (int i = 0; i < m; i++) if (strcmp(props[i], value)) add(&kept, dup(props[i])); else had = 1;
        if (!had) add(&kept, dup(value));
        put(&board->state, "props", cat(kept, dup("]")));
        free_all(props, m);
    }
    else if (!strcmp(key, "share") && !refused(board)) {
        char *path = text_at(value, "path");
        if (named(field(board->state, "foreground", &n), "path", path)) put(&board->state, "foreground", dup("null"));
        else if (named(field(board->state, "background", &n), "path", path)) put(&board->state, "background", dup("null"));
        else if (true_at(board->state, "captureBehind")) { put(&board->state, "background", value); value = NULL; }
        else { foreground(board, value, dup("[]")); value = NULL; }
        free(path);
    }
    else if (!strcmp(key, "send") || !strcmp(key, "select")) go(board, (int)number_at(word, key, 0));
    else if (!strcmp(key, "startCountdown")) countdown(&board->state, value);
    else if (!strcmp(key, "serviceBegins")) {
        if (true_at(board->state, "countdownService") && (holding(board, "countdownPaused")
                                                           || number_at(board->state, "countdownTarget", 1e300) <= number_at(value, "at", -1e300)))
            countdown(&board->state, NULL);
    }
    else if (field(board->state, key, &n)) { put(&board->state, key, value); value = NULL; }
    free(key); free(value);
    return dup(board->state);
}

/* Playlists: the lists a "list" command hands over (what the store read from its file), changed by
 * each command PlaylistStore sends; every answer shows them all, the selection, and the new list's id. */
typedef struct Playlist { char *list, **items; int count; } Playlist;  /* list: its JSON object without items */

static Playlist *list_of(Playlists *p, text id)
{
    for (int i = 0; i < p->count; i++) if (named(p->lists[i].list, "id", id)) return &p->lists[i];
    return NULL;
}
static int item_of(Playlist *l, text id) { for (int i = 0; l && i < l->count; i++) if (named(l->items[i], "id", id)) return i; return -1; }

static void place(Playlist *l, int at, char *item)
{
    l->items = realloc(l->items, (size_t)(l->count + 1) * sizeof *l->items);
    memmove(l->items + at + 1, l->items + at, (size_t)(l->count++ - at) * sizeof *l->items);
    l->items[at] = item;
}
static char *take(Playlist *l, int at) { char *item = l->items[at]; memmove(l->items + at, l->items + at + 1, (size_t)(--l->count - at) * sizeof *l->items); return item; }

/* The items of a JSON array put at gap, the end when gap is out of range; how many. */
static int place_all(Playlist *l, text array, int gap)
{
    int n = 0;
    if (gap < 0 || gap > l->count) gap = l->count;
    for (text i = first(array); i; i = after(i)) place(l, gap + n++, fmt("%.*s", (int)(span(i) - i), i));
    return n;
}

static Playlist *add_list(Playlists *p, text json)
{
    int n = 0;
    p->lists = realloc(p->lists, (size_t)(p->count + 1) * sizeof *p->lists);
    Playlist *l = &p->lists[p->count++];
    *l = (Playlist){ with(json, "items", NULL), NULL, 0 };
    place_all(l, field(json, "items", &n), -1);
    return l;
}
static void drop_list(Playlist *l) { while (l->count) free(take(l, 0)); free(l->items); free(l->list); }

Playlists *fenneza_playlist_new(void) { return fresh(sizeof(Playlists)); }
void fenneza_playlist_free(Playlists *p)
{
    if (!p) return;
    for (int i = 0; i < p->count; i++) drop_list(&p->lists[i]);
    free(p->lists); free(p->selected); free(p);
}

char *fenneza_playlist_send(Playlists *p, text command)
{
    int n = 0, changed = 0;
    text k = ws(command), e = k && *k == '{' ? span(ws(k + 1)) : NULL;
    char *op = e ? unquote(ws(k + 1), (int)(e - ws(k + 1))) : NULL, *made = NULL;
    text v = op ? field(command, op, &n) : NULL;
    char *id = text_at(v, "id"), *item = text_at(v, "item"), *from = text_at(v, "from");
    Playlist *l = list_of(p, id);
    int at = item_of(l, item), gap = (int)number_at(v, "gap", -1);
    if (!op || !v) { }
    else if (!strcmp(op, "list")) {
        while (p->count) drop_list(&p->lists[--p->count]);
        for (text i = first(field(v, "playlists", &n)); i; i = after(i)) add_list(p, i);
        free(p->selected); p->selected = text_at(v, "select");
    }
    else if (!strcmp(op, "select")) { free(p->selected); p->selected = unquote(v, n); }
    else if (!strcmp(op, "create") || !strcmp(op, "upsertCuebook")) {          /* a Cuebook service replaces its own list */
        char *service = text_at(v, "serviceID");
        l = NULL;
        for (int i = 0; service && !l && i < p->count; i++) if (named(p->lists[i].list, "cuebookServiceID", service)) l = &p->lists[i];
        if (l) { put(&l->list, "name", value_at(v, "name")); while (l->count) free(take(l, 0)); place_all(l, field(v, "items", &n), -1); }
        else {
            l = add_list(p, v);
            put(&l->list, "select", NULL); put(&l->list, "serviceID", NULL);
            if (service) put(&l->list, "cuebookServiceID", quote(service));
        }
        made = text_at(l->list, "id"); changed = 1;
        if (true_at(v, "select")) { free(p->selected); p->selected = dup(made); }
        free(service);
    }
    else if (!strcmp(op, "delete")) {
        char *gone = unquote(v, n);
        for (int i = 0; i < p->count && !changed; i++)
            if (named(p->lists[i].list, "id", gone)) { drop_list(&p->lists[i]); memmove(p->lists + i, p->lists + i + 1, (size_t)(--p->count - i) * sizeof *p->lists); changed = 1; }
        free(gone);
    }
    else if (!strcmp(op, "repoint") || !strcmp(op, "repointMedia") || !strcmp(op, "repair")) {
        char *folder = text_at(v, "directory");
        for (int i = 0; i < p->count; i++)
            for (int j = 0; j < p->lists[i].count; j++) {
                char **it = &p->lists[i].items[j], *path = text_at(*it, "path"), *name = path ? path + strlen(path) : NULL;
                while (name && name > path && name[-1] != '/' && name[-1] != '\\') name--;
                if (folder ? path && holds(v, "missing", path) && holds(v, "library", name) : named(*it, "path", from)) {
                    char *to = folder ? fmt("%s/%s", folder, name) : NULL;
                    put(it, "path", folder ? quote(to) : value_at(v, "to"));
                    if (!strcmp(op, "repoint")) put(it, "title", value_at(v, "title"));
                    free(to); changed = 1;
                }
                free(path);
            }
        free(folder);
    }
    else if (!l) { }
    else if (!strcmp(op, "rename")) { put(&l->list, "name", value_at(v, "name")); changed = 1; }
    else if (!strcmp(op, "memo")) { put(&l->list, "memo", value_at(v, "memo")); changed = 1; }
    else if (!strcmp(op, "insert")) changed = place_all(l, field(v, "items", &n), gap) > 0;
    else if (at < 0) { }
    else if (!strcmp(op, "remove")) { free(take(l, at)); changed = 1; }
    else if (!strcmp(op, "note") || !strcmp(op, "minutes")) { put(&l->items[at], op, value_at(v, op)); changed = 1; }
    else if (!strcmp(op, "move")) {
        int to = gap < 0 || gap > l->count ? l->count : gap;
        if ((to -= to > at) != at) { place(l, to, take(l, at)); changed = 1; }
    }
    char *lists = dup("[");
    for (int i = 0; i < p->count; i++) {
        char *items = dup("[");
        for (int j = 0; j < p->lists[i].count; j++) items = cat(items, fmt("%s%s", j ? "," : "", p->lists[i].items[j]));
        items = cat(items, dup("]"));
        lists = cat(lists, fmt("%s", i ? "," : ""));
        lists = cat(lists, with(p->lists[i].list, "items", items));
        free(items);
    }
    char *selected = p->selected && list_of(p, p->selected) ? quote(p->selected) : dup("null"), *qm = made ? quote(made) : dup("null");
    char *answer = fmt("{\"changed\":%s,\"playlists\":%s],\"selected\":%s,\"id\":%s}", changed ? "true" : "false", lists, selected, qm);
    free(op); free(made); free(id); free(item); free(from); free(lists); free(selected); free(qm);
    return answer;
}

/* One plain preset, "leader", and the kinds of widget the stage shows (LiveSession.Stage's parts). */
char *fenneza_stage_layouts(void)
{
    return dup("{\"kinds\":[{\"name\":\"current\",\"label\":\"지금 슬라이드\"},{\"name\":\"next\",\"label\":\"다음 슬라이드\"},"
               "{\"name\":\"clock\",\"label\":\"시계\"},{\"name\":\"countdown\",\"label\":\"카운트다운\"},{\"name\":\"stopwatch\",\"label\":\"스톱워치\"},"
               "{\"name\":\"message\",\"label\":\"메시지\"},{\"name\":\"notes\",\"label\":\"메모\"},{\"name\":\"chords\",\"label\":\"코드\"},"
               "{\"name\":\"caption\",\"label\":\"자막\"}],"
               "\"presets\":[{\"key\":\"leader\",\"name\":\"인도자\",\"widgets\":["
               "{\"kind\":\"current\",\"frame\":{\"column\":0,\"row\":0,\"width\":8,\"height\":6}},"
               "{\"kind\":\"next\",\"frame\":{\"column\":8,\"row\":0,\"width\":4,\"height\":3}},"
               "{\"kind\":\"clock\",\"frame\":{\"column\":8,\"row\":3,\"width\":4,\"height\":3}},"
               "{\"kind\":\"message\",\"frame\":{\"column\":0,\"row\":6,\"width\":12,\"height\":2}}]}]}");
}

/* ------------------------------------------------------------------ store: a JSON list in its file */

Store *fenneza_store_open(text path, text kind)
{
    if (!path || !*path) return fail("no path for the store");
    Store *store = fresh(sizeof *store);
    store->path = dup(path);
    return store;
}
void fenneza_store_free(Store *store) { if (store) free(store->path); free(store); }

char *fenneza_store_load(Store *store)
{
    FILE *f = fopen(store->path, "rb");
    if (!f && errno != ENOENT) return fail(strerror(errno));
    char *items = f ? slurp(f) : dup("");
    text end = span(items);
    text state = !*ws(items) ? "nothing" : *ws(items) == '[' && end && !*ws(end) ? "read" : "unreadable";
    char *answer = fmt("{\"state\":\"%s\",\"items\":%s,\"skipped\":0,\"fromBackup\":false}", state, *state == 'r' ? items : "[]");
    free(items);
    return answer;
}

int fenneza_store_save(Store *store, text items)
{
    if (!items) return failed(BAD_ARGUMENT, "nothing to save");
    return spill(store->path, items) ? OK : failed(FAILED, strerror(errno));
}

int fenneza_store_start_over(Store *store) { return spill(store->path, "[]") ? OK : failed(-1, strerror(errno)); }

/* ------------------------------------------------------------------ remote: PIN and kept phones, address rules, HTTP server */

/* SHA-256 of n bytes at data as 64 hex digits: whole blocks read where they lie, the padded tail from its own. */
static char *digest(const uint8_t *data, size_t n)
{
    static const uint32_t k[64] = {
        0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5, 0xd807aa98, 0x12835b01, 0x243185be,
        0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174, 0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa,
        0x5cb0a9dc, 0x76f988da, 0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967, 0x27b70a85,
        0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85, 0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3,
        0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070, 0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f,
        0x682e6ff3, 0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2 };
    uint32_t h[8] = { 0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 }, w[64], v[8];
    size_t whole = n / 64 * 64, total = (n + 72) / 64 * 64;
    uint8_t tail[128] = { 0 };
    memcpy(tail, data + whole, n - whole);
    tail[n - whole] = 0x80;
    for (int i = 0; i < 8; i++) tail[total - whole - 1 - i] = (uint8_t)((uint64_t)n * 8 >> 8 * i);
#define ROR(x, r) ((x) >> (r) | (x) << (32 - (r)))
    for (size_t b = 0; b < total; b += 64) {
        const uint8_t *m = b < whole ? data + b : tail + b - whole;
        for (int i = 0; i < 16; i++) w[i] = (uint32_t)m[4 * i] << 24 | (uint32_t)m[4 * i + 1] << 16 | (uint32_t)m[4 * i + 2] << 8 | m[4 * i + 3];
        for (int i = 16; i < 64; i++)
            w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ w[i - 15] >> 3) + w[i - 7] + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ w[i - 2] >> 10);
        memcpy(v, h, sizeof v);
        for (int i = 0; i < 64; i++) {
            uint32_t t1 = v[7] + (ROR(v[4], 6) ^ ROR(v[4], 11) ^ ROR(v[4], 25)) + ((v[4] & v[5]) ^ (~v[4] & v[6])) + k[i] + w[i];
            uint32_t t2 = (ROR(v[0], 2) ^ ROR(v[0], 13) ^ ROR(v[0], 22)) + ((v[0] & v[1]) ^ (v[0] & v[2]) ^ (v[1] & v[2]));
            memmove(v + 1, v, 7 * sizeof *v);
            v[4] += t1; v[0] = t1 + t2;
        }
        for (int i = 0; i < 8; i++) h[i] += v[i];
    }
#undef ROR
    char *hex = malloc(65);
    for (int i = 0; i < 8; i++) sprintf(hex + 8 * i, "%08x", h[i]);
    return hex;
}
static char *sha256(text s) { return digest((const uint8_t *)s, strlen(s)); }

/* A fresh random token: 32 bytes as 64 hex digits. */
static char *new_token(void)
{
    unsigned char r[32];
    char *hex = malloc(65);
    if (getrandom(r, sizeof r, 0) != (ssize_t)sizeof r) memset(r, 0, sizeof r);
    for (int i = 0; i < 32; i++) sprintf(hex + 2 * i, "%02x", r[i]);
    return hex;
}

/* The PIN it was opened with grants a token; a phone is kept as "sha256:<its token's fingerprint>:<granted at>". */
typedef struct { pthread_mutex_t lock; char *pin, **kept; int count; } Access;

static void keep_phone(Access *a, char *kept) { a->kept = realloc(a->kept, (size_t)(a->count + 1) * sizeof *a->kept); a->kept[a->count++] = kept; }

/* Where the phone kept under fingerprint is, -1 when none is. */
static int phone_at(Access *a, text fingerprint)
{
    size_t n = strlen(fingerprint);
    for (int i = 0; n && i < a->count; i++)
        if (!strncmp(a->kept[i], "sha256:", 7) && !strncmp(a->kept[i] + 7, fingerprint, n) && a->kept[i][7 + n] == ':') return i;
    return -1;
}

/* Forgets the phone kept under fingerprint; whether there was one. */
static int forget_phone(Access *a, text fingerprint)
{
    int i = phone_at(a, fingerprint);
    if (i < 0) return 0;
    free(a->kept[i]);
    memmove(a->kept + i, a->kept + i + 1, (size_t)(--a->count - i) * sizeof *a->kept);
    return 1;
}

Access *fenneza_remote_access_new(text config)
{
    int n = 0;
    Access *a = fresh(sizeof *a);
    pthread_mutex_init(&a->lock, NULL);
    if (!(a->pin = text_at(config, "pin"))) a->pin = dup("");
    for (text i = first(field(config, "tokens", &n)); i; i = after(i)) { char *t = unquote(i, (int)(span(i) - i)); if (t) keep_phone(a, t); }
    return a;
}
void fenneza_remote_access_free(Access *a)
{
    if (!a) return;
    while (a->count) free(a->kept[--a->count]);
    pthread_mutex_destroy(&a->lock); free(a->kept); free(a->pin); free(a);
}

/* "state", "forgetAll", {"login":{guess,address,at}}, {"check":{token,at}}, {"revoke":token}, {"revokeKept":fingerprint}. */
char *fenneza_remote_access_send(Access *a, text command)
{
    int n = 0, changed = 0, valid = 0, revoked = 0;
    text login = field(command, "login", &n);
    char *guess = text_at(login, "guess"), *token = text_at(field(command, "check", &n), "token"), *gone = text_at(command, "revoke");
    char *kept = text_at(command, "revokeKept"), *granted = NULL, *print;
    pthread_mutex_lock(&a->lock);
    if (guess && *a->pin && !strcmp(guess, a->pin)) {
        print = sha256(granted = new_token());
        keep_phone(a, fmt("sha256:%s:%.0f", print, number_at(login, "at", 0)));
        free(print); changed = 1;
    }
    if (token) { print = sha256(token); valid = phone_at(a, print) >= 0; free(print); }
    if (gone) { print = sha256(gone); revoked = forget_phone(a, print); free(print); }
    if (kept) revoked = forget_phone(a, kept);
    if (command && !strcmp(command, "\"forgetAll\"")) { changed = a->count > 0; while (a->count) free(a->kept[--a->count]); }
    char *tokens = dup("["), *q = granted ? quote(granted) : dup("null");
    for (int i = 0; i < a->count; i++) { char *t = quote(a->kept[i]); tokens = cat(tokens, fmt("%s%s", i ? "," : "", t)); free(t); }
    pthread_mutex_unlock(&a->lock);
    char *answer = fmt("{\"tokens\":%s],\"tokensChanged\":%s,\"guessed\":false,\"closed\":false,\"outcome\":\"%s\",\"token\":%s,"
                       "\"retryAfter\":0,\"valid\":%s,\"revoked\":%s}", tokens, changed || revoked ? "true" : "false",
                       granted ? "granted" : "wrongPin", q, valid ? "true" : "false", revoked ? "true" : "false");
    free(guess); free(token); free(gone); free(kept); free(granted); free(tokens); free(q);
    return answer;
}

/* An address ControlAction.Listed names (a URL path or a MIDI pad's action) as its action; false for any other. */
static char *action_of(text address)
{
    static const char *plain[] = { "next", "prev", "take", "black", "clear", "clear-all", "translation" };
    static const char *parts[][2] = { {"chorus", "chorus"}, {"pre-chorus", "preChorus"}, {"bridge", "bridge"}, {"tag", "tag"}, {"ending", "ending"}, {"intro", "intro"} };
    static const char *numbered[] = { "macro/", "slide/", "item/" };
    for (size_t i = 0; i < sizeof plain / sizeof *plain; i++)
        if (!strcmp(address, plain[i])) return fmt("{\"answer\":{\"name\":\"%s\"}}", plain[i]);
    if (!strncmp(address, "part/verse", 10) && address[10] >= '1' && address[10] <= '9' && !address[11])
        return fmt("{\"answer\":{\"name\":\"part\",\"part\":{\"kind\":\"verse\",\"verse\":%c}}}", address[10]);
    for (size_t i = 0; i < sizeof parts / sizeof *parts; i++)
        if (!strncmp(address, "part/", 5) && !strcmp(address + 5, parts[i][0]))
            return fmt("{\"answer\":{\"name\":\"part\",\"part\":{\"kind\":\"%s\",\"verse\":0}}}", parts[i][1]);
    for (size_t i = 0; i < sizeof numbered / sizeof *numbered; i++) {
        size_t k = strlen(numbered[i]), digits = strspn(address + k, "0123456789");
        if (!strncmp(address, numbered[i], k) && address[k] != '0' && digits && digits < 7 && !address[k + digits])
            return fmt("{\"answer\":{\"name\":\"%.*s\",\"number\":%d}}", (int)k - 1, numbered[i], atoi(address + k));
    }
    return dup("{\"answer\":false}");
}

char *fenneza_remote_check(text question)
{
    int n = 0;
    text pin = field(question, "isValidPin", &n);
    char *asked;
    if (pin) return dup(n == 8 && strspn(pin + 1, "0123456789") == 6 ? "{\"answer\":true}" : "{\"answer\":false}");
    if (field(question, "newPin", &n)) {
        unsigned char r[6];
        if (getrandom(r, sizeof r, 0) != (ssize_t)sizeof r) memset(r, 0, sizeof r);
        return fmt("{\"answer\":\"%d%d%d%d%d%d\"}", r[0] % 10, r[1] % 10, r[2] % 10, r[3] % 10, r[4] % 10, r[5] % 10);
    }
    if ((asked = text_at(question, "parseAction"))) { char *answer = action_of(asked); free(asked); return answer; }
    if ((asked = text_at(question, "fingerprint"))) { char *print = sha256(asked), *answer = fmt("{\"answer\":\"%s\"}", print); free(asked); free(print); return answer; }
    if (field(question, "newToken", &n)) { char *t = new_token(), *answer = fmt("{\"answer\":\"%s\"}", t); free(t); return answer; }
    if (field(question, "device", &n)) return dup("{\"answer\":\"\"}");
    return dup("{\"answer\":false}");
}

/* The server: each request read whole, handed to the host's callback as (kind, JSON argument, reply), answered, closed.
 * Pages: / (the remote), /stage, /editor. POST /api/login {"pin"} grants a token; every other /api/ call carries it
 * (X-Remote-Token, or ?t=): state, press, song, stage, editor/playlists, editor/song (the body as argument),
 * <name>.jpg (a picture). /<key>/<address> runs a URL action ("act"). */
typedef struct { int status; char *body; size_t length; text type; } Reply;
typedef struct {
    int fd, port;
    pthread_t thread;
    Access *access;
    char *key, *page, *stage, *editor;
    void (*call)(intptr_t, text, text, intptr_t);
    intptr_t user;
} Server;

static void reply_with(Reply *r, int status, text type, const void *data, size_t length)
{
    if (!r) return;                                 /* a notice, which has no reply */
    free(r->body);
    *r = (Reply){ status, malloc(length + 1), length, type };
    memcpy(r->body, data, length);
}
void fenneza_remote_reply(Reply *r, int status, text json) { reply_with(r, status, "application/json; charset=utf-8", json, strlen(json)); }
void fenneza_remote_reply_picture(Reply *r, const uint8_t *jpeg, size_t length, text revision) { reply_with(r, 200, "image/jpeg", jpeg, length); }

/* The value of the header name in the request head r, NULL when absent. */
static char *header(text r, text name)
{
    char *look = fmt("\r\n%s:", name);
    text h = strcasestr(r, look), v = h ? h + strlen(look) + strspn(h + strlen(look), " \t") : NULL;
    free(look);
    return v ? fmt("%.*s", (int)strcspn(v, "\r\n"), v) : NULL;
}

/* The value of name in a query string, NULL when absent. */
static char *parameter(text query, text name)
{
    size_t k = strlen(name);
    for (text p = query; p; p = strchr(p, '&') ? strchr(p, '&') + 1 : NULL)
        if (!strncmp(p, name, k) && p[k] == '=') return fmt("%.*s", (int)strcspn(p + k + 1, "&"), p + k + 1);
    return NULL;
}

/* A whole request from c, its head ended by "\r\n\0" and *body after it; NULL when none came. */
static char *request_of(int c, char **body)
{
    size_t n = 0, room = 4096, need = 0;
    char *r = malloc(room + 1), *end;
    ssize_t got;
    while (!need || n < need) {
        if (n == room) r = realloc(r, (room *= 2) + 1);
        if ((got = recv(c, r + n, room - n, 0)) <= 0) break;
        r[n += (size_t)got] = 0;
        if (!need && (end = strstr(r, "\r\n\r\n"))) {
            char *length = (end[2] = 0, header(r, "Content-Length"));
            end[2] = '\r';
            need = (size_t)(end + 4 - r) + (length ? strtoul(length, NULL, 10) : 0);
            free(length);
        }
    }
    if (!need) { free(r); return NULL; }
    end = strstr(r, "\r\n\r\n");
    end[2] = 0;
    *body = end + 4;
    return r;
}

static void login(Server *s, text body, text from, text agent, Reply *reply)
{
    char *pin = text_at(body, "pin"), *name = value_at(body, "name"), *qp = quote(pin ? pin : ""), *qf = quote(from);
    char *ask = fmt("{\"login\":{\"guess\":%s,\"address\":%s,\"at\":%ld}}", qp, qf, (long)time(NULL));
    char *got = fenneza_remote_access_send(s->access, ask), *token = text_at(got, "token");
    if (true_at(got, "tokensChanged") || true_at(got, "guessed")) s->call(s->user, "accessChanged", got, 0);
    if (token) {
        char *qt = quote(token), *qa = quote(agent ? agent : ""), *granted = fmt("{\"token\":%s,\"userAgent\":%s,\"name\":%s}", qt, qa, name ? name : "null");
        char *said = fmt("{\"token\":%s}", qt);
        s->call(s->user, "granted", granted, 0);
        fenneza_remote_reply(reply, 200, said);
        free(qt); free(qa); free(granted); free(said);
    }
    else fenneza_remote_reply(reply, 401, "{\"error\":\"PIN이 맞지 않습니다\"}");
    free(pin); free(name); free(qp); free(qf); free(ask); free(got); free(token);
}

static int allowed(Server *s, text token)
{
    char *q = quote(token ? token : ""), *ask = fmt("{\"check\":{\"token\":%s,\"at\":%ld}}", q, (long)time(NULL));
    char *got = fenneza_remote_access_send(s->access, ask);
    int valid = true_at(got, "valid");
    free(q); free(ask); free(got);
    return valid;
}

static void route(Server *s, char *r, text body, text from, Reply *reply)
{
    static const char *calls[][2] = { {"state", "state"}, {"press", "press"}, {"song", "song"}, {"stage", "stage"},
                                      {"editor/playlists", "editorPlaylists"}, {"editor/song", "editorSong"} };
    char *token = header(r, "X-Remote-Token"), *agent = header(r, "User-Agent"), *path = strchr(r, ' '), *query, *arg = NULL;
    text kind = NULL, page;
    size_t k = s->key ? strlen(s->key) : 0, n;
    if (!path) { free(token); free(agent); return; }
    path[1 + strcspn(path + 1, " \r")] = 0;
    if ((query = strchr(++path, '?'))) *query++ = 0;
    if (!token && query) token = parameter(query, "t");
    n = strlen(path);
    page = !strcmp(path, "/") ? s->page : !strcmp(path, "/stage") ? s->stage : !strcmp(path, "/editor") ? s->editor : NULL;
    if (k && !strncmp(path + 1, s->key, k) && path[k + 1] == '/') { char *q = quote(path + k + 2); arg = fmt("{\"address\":%s}", q); free(q); kind = "act"; }
    else if (page) reply_with(reply, 200, "text/html; charset=utf-8", page, strlen(page));
    else if (!s->access || strncmp(path, "/api/", 5)) { }
    else if (!strcmp(path, "/api/login")) login(s, body, from, agent, reply);
    else if (!allowed(s, token)) fenneza_remote_reply(reply, 401, "{\"error\":\"PIN으로 먼저 연결하세요\"}");
    else if (n > 9 && !strcmp(path + n - 4, ".jpg")) {
        char *name = fmt("%.*s", (int)n - 9, path + 5), *q = quote(name);
        arg = fmt("{\"name\":%s}", q); kind = "picture";
        free(name); free(q);
    }
    else for (size_t i = 0; i < sizeof calls / sizeof *calls && !kind; i++)
        if (!strcmp(path + 5, calls[i][0])) { kind = calls[i][1]; arg = dup(*ws(body) ? body : "null"); }
    if (kind) s->call(s->user, kind, arg, (intptr_t)reply);
    free(token); free(agent); free(arg);
}

static void send_all(int c, const char *data, size_t n)
{
    for (ssize_t sent; n && (sent = send(c, data, n, MSG_NOSIGNAL)) > 0; data += sent, n -= (size_t)sent) { }
}

static void *serve(void *server)
{
    Server *s = server;
    struct sockaddr_in peer;
    socklen_t size = sizeof peer;
    char from[INET_ADDRSTRLEN];
    for (int c; (c = accept(s->fd, (struct sockaddr *)&peer, &size)) >= 0 || errno == EINTR || errno == ECONNABORTED; size = sizeof peer) {
        if (c < 0) continue;
        setsockopt(c, SOL_SOCKET, SO_RCVTIMEO, &(struct timeval){ 5, 0 }, sizeof(struct timeval));
        char *body = NULL, *r = request_of(c, &body), *head;
        Reply reply = { 0 };
        if (r) route(s, r, body, inet_ntop(AF_INET, &peer.sin_addr, from, sizeof from), &reply);
        if (!reply.status) fenneza_remote_reply(&reply, 404, "{\"error\":\"없는 주소입니다\"}");
        head = fmt("HTTP/1.1 %d %s\r\nContent-Type: %s\r\nContent-Length: %zu\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n",
                   reply.status, reply.status == 200 ? "OK" : reply.status == 401 ? "Unauthorized" : reply.status == 404 ? "Not Found" : "Error",
                   reply.type, reply.length);
        send_all(c, head, strlen(head));
        send_all(c, reply.body, reply.length);
        close(c);
        free(r); free(head); free(reply.body);
    }
    return NULL;
}

/* {"address","port","key","page","stagePage","editorPage"}; an IPv4 address. */
Server *fenneza_remote_server_start(text config, Access *access, void (*call)(intptr_t, text, text, intptr_t), intptr_t user)
{
    char *address = text_at(config, "address");
    struct sockaddr_in at = { .sin_family = AF_INET, .sin_port = htons((uint16_t)number_at(config, "port", 0)) };
    socklen_t size = sizeof at;
    int fd, on = 1, ok = address && inet_pton(AF_INET, address, &at.sin_addr) == 1;
    free(address);
    if (!ok) return fail("the stand-in's remote server takes an IPv4 address");
    if ((fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0)) < 0 || setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on)
        || bind(fd, (struct sockaddr *)&at, sizeof at) || listen(fd, 16) || getsockname(fd, (struct sockaddr *)&at, &size)) {
        int e = errno;
        if (fd >= 0) close(fd);
        return fail(strerror(e));
    }
    Server *s = fresh(sizeof *s);
    *s = (Server){ fd, ntohs(at.sin_port), 0, access, text_at(config, "key"), text_at(config, "page"), text_at(config, "stagePage"),
                   text_at(config, "editorPage"), call, user };
    if (!(errno = pthread_create(&s->thread, NULL, serve, s))) return s;
    fail(strerror(errno));
    close(fd); free(s->key); free(s->page); free(s->stage); free(s->editor); free(s);
    return NULL;
}
int fenneza_remote_server_port(Server *s) { return s ? s->port : 0; }
void fenneza_remote_server_stop(Server *s)
{
    if (!s) return;
    shutdown(s->fd, SHUT_RDWR);                     /* ends the accept; a request under way is answered first */
    pthread_join(s->thread, NULL);
    close(s->fd); free(s->key); free(s->page); free(s->stage); free(s->editor); free(s);
}
/* The pages poll; no browser listens on a channel. */
int fenneza_remote_server_has_listeners(Server *s, text channel) { return 0; }
int fenneza_remote_server_publish(Server *s, text channel, text json) { return OK; }

/* ------------------------------------------------------------------ speech, captions, text */

/* The speech models, heaviest first as SpeechModels.DefaultFor and Lighter read them: whisper.cpp's ggml files with
 * the sizes and SHA-256 published at huggingface.co/ggerganov/whisper.cpp. FENNEZA_SPEECH_MODELS names a catalogue
 * file of the same form, read instead (so a model can be offered from this machine). */
char *fenneza_speech_models(void)
{
    text file = getenv("FENNEZA_SPEECH_MODELS");
    FILE *f = file && *file ? fopen(file, "rb") : NULL;
    if (f) return slurp(f);
    if (file && *file) return fail(strerror(errno));
    return dup("[{\"id\":\"turbo\",\"name\":\"정확함\",\"note\":\"가장 정확합니다. 그래픽이 있는 PC에서 씁니다.\",\"bytes\":1624555275,"
               "\"sha256\":\"1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69\",\"file\":\"ggml-large-v3-turbo.bin\","
               "\"url\":\"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo.bin\"},"
               "{\"id\":\"small\",\"name\":\"보통\",\"note\":\"어떤 PC에서도 따라갑니다.\",\"bytes\":487601967,"
               "\"sha256\":\"1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b\",\"file\":\"ggml-small.bin\","
               "\"url\":\"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin\"},"
               "{\"id\":\"base\",\"name\":\"가벼움\",\"note\":\"가장 가볍습니다. 낱말을 자주 틀립니다.\",\"bytes\":147951465,"
               "\"sha256\":\"60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe\",\"file\":\"ggml-base.bin\","
               "\"url\":\"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin\"}]");
}

/* {"id","path"}: the file is the catalogue's model when it has its size and, where the catalogue gives one, its SHA-256;
 * else NULL with the reason. */
char *fenneza_speech_verify(text request)
{
    char *id = text_at(request, "id"), *path = text_at(request, "path"), *models = fenneza_speech_models(), *why = NULL, *sum = NULL;
    text model = NULL;
    for (text i = first(models); i && !model; i = after(i)) if (named(i, "id", id)) model = i;
    char *expected = text_at(model, "sha256");
    FILE *f = model && path ? fopen(path, "rb") : NULL;
    struct stat st;
    void *bytes;
    if (!model) why = dup("목록에 없는 음성 인식 모델입니다");
    else if (!f || fstat(fileno(f), &st)) why = dup(strerror(errno));
    else if ((double)st.st_size != number_at(model, "bytes", -1))
        why = fmt("받은 파일이 %lld바이트로 모델의 %.0f바이트와 다릅니다 — 다시 받아 보세요", (long long)st.st_size, number_at(model, "bytes", -1));
    else if (expected && *expected) {
        if ((bytes = mmap(NULL, (size_t)st.st_size, PROT_READ, MAP_PRIVATE, fileno(f), 0)) == MAP_FAILED) why = dup(strerror(errno));
        else { sum = digest(bytes, (size_t)st.st_size); munmap(bytes, (size_t)st.st_size); }
        if (sum && strcasecmp(sum, expected)) why = dup("받은 파일의 SHA-256이 모델과 다릅니다 — 다시 받아 보세요");
    }
    char *answer = why ? fail(why) : dup("{}");
    if (f) fclose(f);
    free(id); free(path); free(models); free(expected); free(sum); free(why);
    return answer;
}
/* Captions: the words heard, wrapped between words into lines of at most width characters (a longer word
 * is cut), the last lines kept; a tick past the silence clears them. */
typedef struct { int width, lines; double silence, heard; char *said, *shown; } Caption;  /* said: the final words on screen */

/* The next line of s: its start in *at, its length in *n, and where the rest begins; NULL when only white space is left. */
static text line(text s, int width, text *at, int *n)
{
    while (*s && strchr(" \t\r\n", *s)) s++;
    if (!*s) return NULL;
    text end = *at = s;
    if (width < 1) width = 1;
    for (int used = -1; *s && *s != '\r' && *s != '\n'; ) {
        text w = s;
        int chars = 0;
        while (*w && !strchr(" \t\r\n", *w)) chars += (*w++ & 0xC0) != 0x80;
        if (used >= 0 && used + 1 + chars > width) break;
        if (chars > width)
            for (w = s, chars = 0; chars < width || (*w & 0xC0) == 0x80; w++) chars += (*w & 0xC0) != 0x80;
        used += 1 + chars; end = w;
        for (s = w; *s == ' ' || *s == '\t'; s++) { }
    }
    *n = (int)(end - *at);
    return s;
}

/* The last keep lines of s, joined by line breaks; *from: where the first of them starts in s. */
static char *last_lines(text s, int width, int keep, text *from)
{
    text at, p;
    int n, count = 0;
    char *out = dup("");
    for (p = s; (p = line(p, width, &at, &n)); ) count++;
    *from = s + strlen(s);
    for (p = s; (p = line(p, width, &at, &n)); count--)
        if (count <= keep) { if (!*out) *from = at; out = cat(out, fmt("%s%.*s", *out ? "\n" : "", n, at)); }
    return out;
}

static void caption_shape(Caption *c, text config)
{
    c->width = (int)number_at(config, "maxCharactersPerLine", c->width);
    c->lines = (int)number_at(config, "maxLines", c->lines);
    c->silence = number_at(config, "silenceSeconds", c->silence);
}
static void caption_clear(Caption *c) { free(c->said); free(c->shown); c->said = dup(""); c->shown = dup(""); }
static char *caption_text(Caption *c) { char *q = quote(c->shown), *answer = fmt("{\"text\":%s}", q); free(q); return answer; }

Caption *fenneza_caption_new(text config) { Caption *c = fresh(sizeof *c); *c = (Caption){ 22, 2, 6, 0, NULL, NULL }; caption_shape(c, config); caption_clear(c); return c; }
void fenneza_caption_free(Caption *c) { if (c) { free(c->said); free(c->shown); } free(c); }
int fenneza_caption_reset(Caption *c) { caption_clear(c); return OK; }
int fenneza_caption_configure(Caption *c, text config) { caption_shape(c, config); return OK; }

/* A guess stands until the next words; final words join what was said. */
char *fenneza_caption_receive(Caption *c, text words, int is_final, double now)
{
    char *all = fmt("%s %s", c->said, words ? words : "");
    text from;
    free(c->shown); c->shown = last_lines(all, c->width, c->lines, &from);
    if (is_final) { char *kept = dup(from); free(c->said); c->said = kept; }
    c->heard = now;
    free(all);
    return caption_text(c);
}

char *fenneza_caption_tick(Caption *c, double now)
{
    if (*c->shown && now - c->heard >= c->silence) caption_clear(c);
    return caption_text(c);
}

/* {"text","width"}: each paragraph's lines. */
char *fenneza_caption_wrap(text request)
{
    char *s = text_at(request, "text"), *out = dup("["), *end;
    int width = (int)number_at(request, "width", 22), n;
    for (char *p = s; p; p = end ? end + 1 : NULL) {
        if ((end = strchr(p, '\n'))) *end = 0;
        char *lines = dup("[");
        text at;
        for (text q = p; (q = line(q, width, &at, &n)); ) {
            char *t = fmt("%.*s", n, at);
            add(&lines, quote(t));
            free(t);
        }
        add(&out, cat(lines, dup("]")));
    }
    free(s);
    return cat(out, dup("]"));
}
char *fenneza_qr(text words) { return dup("{\"size\":0,\"dark\":\"\"}"); }
/* A plain-text lyric file's text (.txt, .text, .md, UTF-8); other documents are refused with the reason. */
char *fenneza_lyric_text(text path)
{
    text dot = strrchr(path, '.');
    if (!dot || (strcasecmp(dot, ".txt") && strcasecmp(dot, ".text") && strcasecmp(dot, ".md")))
        return fail("the stand-in engine reads only plain-text lyric files (.txt, .text, .md)");
    FILE *f = fopen(path, "rb");
    if (!f) return fail(strerror(errno));
    char *words = slurp(f);
    if (!strncmp(words, "\xEF\xBB\xBF", 3)) memmove(words, words + 3, strlen(words + 3) + 1);
    return words;
}
char *fenneza_rtf_text(text path) { return dup(""); }

/* Each text matches when it holds every word of the query, case aside. */
char *fenneza_text_matches(text request)
{
    int n = 0;
    char *query = text_at(request, "query"), *answer = dup("[");
    for (text i = first(field(request, "texts", &n)), e; i && (e = span(i)); i = after(i)) {
        char *t = unquote(i, (int)(e - i));
        add(&answer, dup(t && matches(t, query ? query : "") ? "true" : "false"));
        free(t);
    }
    free(query);
    return cat(dup("{\"matches\":"), cat(answer, dup("]}")));
}

/* ------------------------------------------------------------------ backup
 * Plain answers of the shapes EngineBackup (Fenneza.Backup) reads. The manifest is
 * {"rootFolderId":s,"lastCompleted":seconds since 2001,"files":{"<part folder>/<path>":{"id","size","modified"}}}.
 * diff walks each chosen part's root (in settings leaving out the manifest and the 복원-대기 staging);
 * a file is unchanged when the manifest holds it with the same size and modified time. */

static const char *backup_parts[][2] = {
    {"songs", "곡"}, {"background", "배경"}, {"video", "영상"}, {"image", "이미지"},
    {"audio", "음악"}, {"slideImages", "슬라이드 이미지"}, {"settings", "설정"},
};

typedef struct { char *upload; int files, unchanged; long long bytes; char *manifest; } BackupWalk;

static void backup_walk(BackupWalk *w, const char *dir, const char *rel, int settings)
{
    DIR *d = opendir(dir);
    if (!d) return;
    for (struct dirent *e; (e = readdir(d)); ) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        if (settings && (!strcmp(e->d_name, "backup-manifest.json") || !strcmp(e->d_name, ".backup-manifest.json.saving") || !strcmp(e->d_name, "복원-대기"))) continue;
        char *path = fmt("%s/%s", dir, e->d_name), *relative = fmt("%s/%s", rel, e->d_name);
        struct stat st;
        if (stat(path, &st)) { free(path); free(relative); continue; }
        if (S_ISDIR(st.st_mode)) backup_walk(w, path, relative, 0);
        else if (S_ISREG(st.st_mode)) {
            double modified = (double)(st.st_mtim.tv_sec - 978307200) + st.st_mtim.tv_nsec / 1e9;
            int n = 0; text files = w->manifest ? field(w->manifest, "files", &n) : NULL;
            text known = files ? field(files, relative, &n) : NULL;
            char *id = known ? text_at(known, "id") : NULL;
            w->files++; w->bytes += st.st_size;
            if (known && number_at(known, "size", -1) == (double)st.st_size && number_at(known, "modified", 0) - modified < 0.01 && modified - number_at(known, "modified", 0) < 0.01) w->unchanged++;
            else {
                char *qp = quote(path), *qr = quote(relative), *qi = id ? quote(id) : dup("null");
                w->upload = cat(w->upload, fmt("%s{\"path\":%s,\"relativePath\":%s,\"size\":%lld,\"modified\":%.3f,\"replaces\":%s}",
                    w->upload[1] ? "," : "", qp, qr, (long long)st.st_size, modified, qi));
                free(qp); free(qr); free(qi);
            }
            free(id);
        }
        free(path); free(relative);
    }
    closedir(d);
}

char *fenneza_backup_diff(text request)
{
    int n = 0;
    text plan = field(request, "plan", &n), roots = field(request, "roots", &n);
    if (!plan || !roots) return fail("backup diff: no plan or roots");
    BackupWalk w = { dup("["), 0, 0, 0, text_at(request, "manifest") };
    for (size_t i = 0; i < sizeof backup_parts / sizeof *backup_parts; i++) {
        if (!holds(plan, "parts", backup_parts[i][0])) continue;
        char *root = text_at(roots, backup_parts[i][0]);
        if (root) backup_walk(&w, root, backup_parts[i][1], !strcmp(backup_parts[i][0], "settings"));
        free(root);
    }
    char *answer = fmt("{\"files\":%d,\"upload\":%s],\"unchanged\":%d,\"removed\":[],\"bytes\":%lld}", w.files, w.upload, w.unchanged, w.bytes);
    free(w.upload); free(w.manifest);
    return answer;
}

char *fenneza_backup_record(text request)
{
    int n = 0;
    char *manifest = text_at(request, "manifest"), *root = text_at(request, "rootFolderId");
    if (!root && manifest) root = text_at(manifest, "rootFolderId");
    text completed = field(request, "completed", &n);
    char *last = completed && *completed != 'n' ? fmt("%.*s", n, completed)
               : manifest && field(manifest, "lastCompleted", &n) ? fmt("%.*s", n, field(manifest, "lastCompleted", &n)) : dup("null");
    char *files = dup("{");
    text p = field(request, "recorded", &n), e;
    char *written = dup("\n");                                     /* the keys written, each between newlines */
    if (p && *p == '[')
        for (p = ws(p + 1); *p == '{' && (e = span(p)); p = ws(p)) {
            char *item = fmt("%.*s", (int)(e - p), p), *rel = text_at(item, "relativePath"), *id = text_at(item, "driveFileId");
            int sn = 0, mn = 0; text size = field(item, "size", &sn), modified = field(item, "modified", &mn);
            char *qr = quote(rel ? rel : ""), *qi = quote(id ? id : "");
            files = cat(files, fmt("%s%s:{\"id\":%s,\"size\":%.*s,\"modified\":%.*s}", files[1] ? "," : "", qr, qi,
                size ? sn : 4, size ? size : "null", modified ? mn : 4, modified ? modified : "null"));
            written = cat(written, fmt("%s\n", rel ? rel : ""));
            free(item); free(rel); free(id); free(qr); free(qi);
            p = ws(e); if (*p == ',') p++;
        }
    text old = manifest ? field(manifest, "files", &n) : NULL, k, v, end;
    if (old && *old == '{')
        for (p = ws(old + 1); *p == '"' && (k = span(p)) && *(v = ws(k)) == ':' && (end = span(v + 1)); p = ws(p)) {
            char *key = unquote(p, (int)(k - p)), *line = fmt("\n%s\n", key);
            if (!strstr(written, line)) files = cat(files, fmt("%s%.*s", files[1] ? "," : "", (int)(end - p), p));
            free(key); free(line);
            p = ws(end); if (*p == ',') p++;
        }
    char *qroot = root ? quote(root) : dup("null");
    char *answer = fmt("{\"rootFolderId\":%s,\"lastCompleted\":%s,\"files\":%s}}", qroot, last, files);
    free(manifest); free(root); free(last); free(files); free(written); free(qroot);
    return answer;
}

char *fenneza_backup_restore_plan(text request)
{
    int n = 0;
    text entries = field(request, "entries", &n), roots = field(request, "roots", &n), p, e;
    int overwrite = field(request, "overwrite", &n) && !strncmp(field(request, "overwrite", &n), "true", 4);
    double free_space = number_at(request, "free", -1);
    long long bytes = 0, count[7] = {0}, size_of[7] = {0}, spare = 100LL << 20;
    int unchanged = 0;
    char *download = dup("["), *kept = dup("[");
    if (entries && *entries == '[')
        for (p = ws(entries + 1); *p == '{' && (e = span(p)); p = ws(p)) {
            char *item = fmt("%.*s", (int)(e - p), p), *path = text_at(item, "path"), *id = text_at(item, "id");
            long long size = (long long)number_at(item, "size", 0);
            char *slash = path ? strchr(path, '/') : NULL;
            for (size_t i = 0; slash && i < 7; i++) {
                if (strncmp(path, backup_parts[i][1], (size_t)(slash - path)) || backup_parts[i][1][slash - path]) continue;
                if (!holds(request, "parts", backup_parts[i][0])) break;
                count[i]++; size_of[i] += size;
                char *root = text_at(roots, backup_parts[i][0]), *destination = fmt("%s%s", root ? root : "", slash);
                struct stat st;
                int there = !stat(destination, &st);
                if (there && st.st_size == size) unchanged++;
                else if (there && !overwrite) { char *q = quote(path); kept = cat(kept, fmt("%s%s", kept[1] ? "," : "", q)); free(q); }
                else {
                    char *qi = quote(id ? id : ""), *qd = quote(destination);
                    download = cat(download, fmt("%s{\"id\":%s,\"destination\":%s}", download[1] ? "," : "", qi, qd));
                    bytes += size; free(qi); free(qd);
                }
                free(root); free(destination);
                break;
            }
            free(item); free(path); free(id);
            p = ws(e); if (*p == ',') p++;
        }
    char *parts = dup("{");
    for (size_t i = 0; i < 7; i++)
        if (count[i]) parts = cat(parts, fmt("%s\"%s\":{\"count\":%lld,\"bytes\":%lld}", parts[1] ? "," : "", backup_parts[i][0], count[i], size_of[i]));
    char *answer = fmt("{\"parts\":%s},\"download\":%s],\"unchanged\":%d,\"kept\":%s],\"fits\":%s,\"bytes\":%lld,\"spareBytes\":%lld}",
        parts, download, unchanged, kept, free_space < 0 || free_space - bytes >= spare ? "true" : "false", bytes, spare);
    free(parts); free(download); free(kept);
    return answer;
}

/* ------------------------------------------------------------------ licence and updates: unlicensed, refusing */

char *fenneza_license_check(text request)
{
    return dup("{\"state\":\"demo\",\"watermark\":true,\"trialEnds\":null,\"license\":null,\"activated\":false,"
               "\"problem\":null,\"judgedAt\":null,\"seenWasWrong\":false,\"trialStarted\":null,\"clockBeforeBuild\":false}");
}
char *fenneza_license_read(text key) { return fail("the stand-in engine reads no licence key"); }
char *fenneza_license_covers(text request) { return dup("{\"covers\":false}"); }
char *fenneza_license_machine(text hardware) { return dup(hardware); }
int fenneza_update_verify(text path, text signature) { return failed(FAILED, "the stand-in engine verifies no update signature"); }

/* ------------------------------------------------------------------ song library
 * A song is kept in its own file <songs folder>/<title>.fenneza, plain JSON of the shape that
 * fenneza_library_song answers less path, storedTitle and groups:
 * {"title","category","templateID","size":[1920,1080],"notes","slides":[slide],"arrangements":[],
 *  "copyright","timeline","transition"}, a slide {"id","group":0,"label","text","quickEdit","enabled",
 *  "hotKey","notes","translation","chords","transition","pictures","clip","background","audio","musicAction"},
 * and once the designer or a template has touched it "elements" (the designer's, less "shown") and "template".
 * A new song's slides are its lyrics' stanzas (split at blank lines), a deck's one a picture; all
 * slides are one group; a slide's scene is the song's size and its elements' words and pictures. The library holds
 * its folder's songs from its opening (refresh reads the folder again); each change is written at once,
 * and a change of the slides can be undone. The file also keeps the song's groups, "groups":[{"name","color"}]
 * (none: one unnamed grey group), a slide's "group" its index there; their slides stand together in the
 * groups' order, and fenneza_library_song answers each group with its first slide and count. A change of
 * the groups or the size can be undone too. A new song asking "bakesDefault" and naming no template has the default
 * look chosen (set_default_template, or the library's "defaultTemplate") placed on its slides as bake_slides places it.
 * The designer's edits and put-backs send the slide's version (a digest of it written plainly) and are refused, with
 * the reason, when it is not the slide's current one. */

static Song *find(Library *library, text path)
{
    Song *s = library->songs;
    while (s && strcmp(s->path, path ? path : "")) s = s->next;
    return s;
}

static void drop(Song *s)
{
    while (s->undos) free(s->undo[--s->undos]);
    while (s->redos) free(s->redo[--s->redos]);
    free(s->path); free(s->json); free(s);
}

/* Holds s in the library, in the order of the paths. */
static void hold(Library *library, Song *s)
{
    Song **at = &library->songs;
    while (*at && strcmp((*at)->path, s->path) < 0) at = &(*at)->next;
    s->next = *at;
    *at = s;
}

static void unhold(Library *library, Song *s)
{
    Song **at = &library->songs;
    while (*at != s) at = &(*at)->next;
    *at = s->next;
}

/* The song the request's "path" names; NULL, with the reason, when the library holds none. */
static Song *asked(Library *library, text request)
{
    char *path = text_at(request, "path");
    Song *s = find(library, path);
    free(path);
    return s ? s : fail("the library holds no song at that path");
}

/* Whether s is filed in the library's folder (a song written elsewhere, e.g. a Bible passage put up at once, is not listed). */
static int listed(Library *library, Song *s)
{
    size_t n = strlen(library->folder);
    return !strncmp(s->path, library->folder, n) && s->path[n] == '/';
}

static void push(char **stack, int *n, char *json)
{
    if (*n == DEPTH) { free(stack[0]); memmove(stack, stack + 1, (DEPTH - 1) * sizeof *stack); --*n; }
    stack[(*n)++] = json;
}

/* Keeps json (freed) as the song, in its file: 1 when it changed, 0 when not, -1 when it cannot be written. */
static int update(Song *s, char *json, int undoable)
{
    if (!strcmp(s->json, json)) { free(json); return 0; }
    if (!spill(s->path, json)) { free(json); return -1; }
    if (undoable) {
        push(s->undo, &s->undos, s->json);
        while (s->redos) free(s->redo[--s->redos]);
    } else free(s->json);
    s->json = json;
    return 1;
}

/* One step back (or forward) in the song's changes. */
static int step(Song *s, int forward)
{
    char **from = forward ? s->redo : s->undo, **to = forward ? s->undo : s->redo;
    int *taken = forward ? &s->redos : &s->undos, *given = forward ? &s->undos : &s->redos;
    if (!*taken || !spill(s->path, from[*taken - 1])) return 0;
    push(to, given, s->json);
    s->json = from[--*taken];
    return 1;
}

static char *changed(int change) { return change < 0 ? fail(strerror(errno)) : fmt("{\"changed\":%s}", change ? "true" : "false"); }

/* The song with key set to value (freed), kept as update keeps it. */
static int set(Song *s, text key, char *value, int undoable)
{
    char *json = dup(s->json);
    put(&json, key, value);
    return update(s, json, undoable);
}

/* The song's slides given back to it as its new slides (freed). */
static int reslide(Song *s, char **slides, int n)
{
    int change = set(s, "slides", joined(slides, n), 1);
    free_all(slides, n);
    return change;
}

static char *slide(int id, text words)
{
    char *q = quote(words);
    char *s = fmt("{\"id\":\"%d\",\"group\":0,\"label\":\"\",\"text\":%s,\"quickEdit\":true,\"enabled\":true,\"hotKey\":\"\","
                  "\"notes\":\"\",\"translation\":\"\",\"chords\":\"\",\"transition\":\"\",\"pictures\":0,\"clip\":null,"
                  "\"background\":null,\"audio\":\"\",\"musicAction\":null}", id, q);
    free(q);
    return s;
}

/* A slide's picture or video: whether its file is there, its kind by the name's ending. */
static char *cue(text path, text fit)
{
    struct stat st;
    text dot = strrchr(path, '.');
    char *q = quote(path), *f = quote(fit ? fit : "");
    char *s = fmt("{\"path\":%s,\"exists\":%s,\"kind\":\"%s\",\"muted\":false,\"volume\":1,\"end\":\"\",\"fit\":%s}", q,
                  stat(path, &st) ? "false" : "true", dot && strcasestr(".mp4.mov.m4v.avi.mkv.webm.wmv", dot) ? "video" : "image", f);
    free(q); free(f);
    return s;
}

/* A copy of a slide under a new id. */
static char *renumbered(text slide, int id) { char *s = dup(slide); put(&s, "id", fmt("\"%d\"", id)); return s; }
static char *retexted(text slide, text words) { char *s = dup(slide); put(&s, "text", quote(words)); return s; }
static char *in_group(char *slide, text like) { put(&slide, "group", raw(like, "group")); return slide; }

/* The song's groups as its file keeps them ({"name","color"}); one unnamed grey group when it keeps none. */
static char *groups_of(text json)
{
    char *groups = value_at(json, "groups");
    return groups ? groups : dup("[{\"name\":\"\",\"color\":[0.5,0.5,0.5]}]");
}

static int next_id(char **slides, int n)
{
    int id = 0;
    for (int i = 0; i < n; i++) { char *s = text_at(slides[i], "id"); if (s && atoi(s) > id) id = atoi(s); free(s); }
    return id + 1;
}

/* The stanzas of words, split at blank lines, as slides numbered from id. */
static char *stanzas(text words, int id)
{
    char *list = dup("["), *stanza = dup("");
    for (text p = words, e; ; p = e + 1) {
        e = strchrnul(p, '\n');
        int blank = strspn(p, " \t\r") >= (size_t)(e - p);
        if (!blank) stanza = cat(stanza, fmt("%s%.*s", *stanza ? "\n" : "", (int)(e - p), p));
        if ((blank || !*e) && *stanza) { add(&list, slide(id++, stanza)); free(stanza); stanza = dup(""); }
        if (!*e) break;
    }
    free(stanza);
    return cat(list, dup("]"));
}

/* The slides of the array, the one at index one (every one when whole) broken into slides of per lines,
 * the new ones in its group. */
static char *relined(text array, int per, int one, int whole)
{
    int n = 0;
    char **slides = items(array, &n), *list = dup("[");
    int id = next_id(slides, n);
    for (int i = 0; i < n; i++) {
        char *words = text_at(slides[i], "text"), *chunk = dup("");
        int lines = 0, firsts = 1;
        for (text p = words, e; per > 0 && (whole || i == one) && p; p = *e ? e + 1 : NULL) {
            e = strchrnul(p, '\n');
            chunk = cat(chunk, fmt("%s%.*s", lines++ ? "\n" : "", (int)(e - p), p));
            if (lines < per && *e) continue;
            add(&list, in_group(firsts ? retexted(slides[i], chunk) : slide(id++, chunk), slides[i]));
            free(chunk); chunk = dup("");
            lines = firsts = 0;
        }
        if (firsts) add(&list, dup(slides[i]));
        free(words); free(chunk);
    }
    free_all(slides, n);
    return cat(list, dup("]"));
}

/* The song's words: its slides' texts, a blank line between them. */
static char *lyrics(text json)
{
    int n = 0;
    char *all = dup("");
    for (text i = first(field(json, "slides", &n)); i; i = after(i)) {
        char *t = text_at(i, "text");
        if (t && *ws(t)) all = cat(all, fmt("%s%s", *all ? "\n\n" : "", t));
        free(t);
    }
    return all;
}

/* <folder>/<title>.fenneza, or <title> <k>.fenneza past the first, a file name's forbidden marks made "_". */
static char *song_file(text folder, text title, int k)
{
    char *path = k == 1 ? fmt("%s/%s.fenneza", folder, title) : fmt("%s/%s %d.fenneza", folder, title, k);
    for (char *c = path + strlen(folder) + 1; *c; c++) if (strchr("/\\:*?\"<>|", *c)) *c = '_';
    return path;
}

/* The first such name no song or file takes. */
static char *free_name(Library *library, text folder, text title)
{
    struct stat st;
    char *path = song_file(folder, title, 1);
    for (int k = 2; find(library, path) || !stat(path, &st); k++) { free(path); path = song_file(folder, title, k); }
    return path;
}

/* Writes a new song of the request's title, category and template with these slides (freed), in folder
 * (the library's when NULL), and answers its path. */
static char *file_song(Library *library, text request, char *slides, text folder)
{
    int t = 0, c = 0, m = 0;
    char *title = text_at(request, "title");
    if (!title || !*ws(title)) { free(title); free(slides); return fail("a song needs a title"); }
    text named = str(request, "title", &t), category = str(request, "category", &c), look = str(request, "template", &m);
    Song *s = fresh(sizeof *s);
    if (folder) mkdir(folder, 0777);
    s->path = free_name(library, folder ? folder : library->folder, title);
    s->json = fmt("{\"title\":%.*s,\"category\":%.*s,\"templateID\":%.*s,\"size\":[1920,1080],\"notes\":\"\",\"slides\":%s,"
                  "\"arrangements\":[],\"copyright\":null,\"timeline\":null,\"transition\":null}", t, named, c, category, m, look, slides);
    free(title); free(slides);
    if (!spill(s->path, s->json)) { int e = errno; drop(s); return fail(strerror(e)); }
    hold(library, s);
    char *q = quote(s->path), *answer = fmt("{\"path\":%s}", q);
    free(q);
    return answer;
}

/* Reads the folder again: songs whose file is gone go, new and changed files come in. Whether anything changed. */
static int scan(Library *library)
{
    struct stat st;
    int differs = 0, n = 0;
    for (Song *s = library->songs, *next; s; s = next) {
        next = s->next;
        if (stat(s->path, &st)) { unhold(library, s); drop(s); differs = 1; }
    }
    free(library->unreadable);
    library->unreadable = dup("");
    DIR *d = opendir(library->folder);
    for (struct dirent *e; d && (e = readdir(d)); ) {
        size_t length = strlen(e->d_name);
        if (length < 8 || strcmp(e->d_name + length - 8, ".fenneza")) continue;
        char *path = fmt("%s/%s", library->folder, e->d_name);
        FILE *f = fopen(path, "rb");
        char *json = f ? slurp(f) : NULL;
        text slides = json && *ws(json) == '{' ? field(json, "slides", &n) : NULL;
        Song *s = find(library, path);
        if (!slides || *slides != '[') {
            char *q = quote(path);
            library->unreadable = cat(library->unreadable, fmt("%s%s", *library->unreadable ? "," : "", q));
            free(q); free(json); free(path);
        } else if (!s) {
            s = fresh(sizeof *s);
            s->path = path; s->json = json;
            hold(library, s);
            differs = 1;
        } else {
            if (strcmp(s->json, json)) {
                free(s->json); s->json = json; json = NULL;
                while (s->undos) free(s->undo[--s->undos]);
                while (s->redos) free(s->redo[--s->redos]);
                differs = 1;
            }
            free(json); free(path);
        }
    }
    if (d) closedir(d);
    return differs;
}

Library *fenneza_library_open(text config)
{
    int n = 0;
    text songs = field(config, "songs", &n);
    Library *library = fresh(sizeof *library);
    library->folder = songs ? unquote(songs, n) : NULL;
    if (!library->folder) library->folder = dup("");
    library->templates = text_at(config, "templates");
    if (!library->templates) library->templates = dup("");
    library->chosen = text_at(config, "defaultTemplate");
    library->fonts = value_at(config, "fonts");
    library->downloaded = text_at(config, "downloadedFonts");
    mkdir(library->folder, 0777);
    scan(library);
    return library;
}

void fenneza_library_free(Library *library)
{
    if (!library) return;
    for (Song *s = library->songs, *next; s; s = next) { next = s->next; drop(s); }
    free(library->folder); free(library->unreadable);
    free(library->templates); free(library->chosen); free(library->fonts); free(library->downloaded);
    free(library);
}

static char *defaulted(Library *library, text song, char *slides, int from);
/* A title only makes one blank slide; "blank" none at all. With "splitsLong" a stanza of more than "lines"
 * lines is broken as reline breaks it. With "bakesDefault" and no template named, each slide takes the default look. */
char *fenneza_library_new_song(Library *library, text song)
{
    int k = 0;
    char *words = text_at(song, "lyrics"), *slides = true_at(song, "blank") ? dup("[]") : stanzas(words ? words : "", 1);
    if (!strcmp(slides, "[]") && !true_at(song, "blank")) { free(slides); slides = cat(dup("["), cat(slide(1, ""), dup("]"))); }
    if (true_at(song, "splitsLong")) { char *whole = slides; slides = relined(whole, (int)number_at(song, "lines", 0), -1, 1); free(whole); }
    free(words);
    int bakes = true_at(song, "bakesDefault") && str(song, "template", &k) && k < 3;
    return file_song(library, song, bakes ? defaulted(library, song, slides, 0) : slides, NULL);
}

/* One slide a picture, its background, with the page's note. */
char *fenneza_library_new_deck(Library *library, text deck)
{
    int n = 0, k = 0, id = 1;
    char **notes = items(field(deck, "notes", &k), &n), *fit = text_at(deck, "fit"), *slides = dup("[");
    for (text i = first(field(deck, "pictures", &k)), e; i && (e = span(i)); i = after(i), id++) {
        char *picture = unquote(i, (int)(e - i)), *one = slide(id, "");
        put(&one, "pictures", dup("1"));
        put(&one, "background", cue(picture ? picture : "", fit));
        if (id <= n) put(&one, "notes", dup(notes[id - 1]));
        add(&slides, one);
        free(picture);
    }
    free_all(notes, n); free(fit);
    return file_song(library, deck, cat(slides, dup("]")), NULL);
}

/* The looks kept in the library's templates file, a JSON array ("[]" before the first is saved). */
static char *looks(Library *library)
{
    FILE *f = fopen(library->templates, "rb");
    return f ? slurp(f) : dup("[]");
}

char *fenneza_library_status(Library *library)
{
    int songs = 0;
    for (Song *s = library->songs; s; s = s->next) songs += listed(library, s);
    char *folder = quote(library->folder), *all = looks(library);
    char *answer = fmt("{\"folder\":%s,\"songs\":%d,\"templates\":%d,\"problems\":[],\"unreadable\":[%s]}", folder, songs, count(all),
                       library->unreadable);
    free(folder); free(all);
    return answer;
}

/* The folder's songs holding every word of the query in their title or words, in the category when one is given. */
char *fenneza_library_songs(Library *library, text query)
{
    int n = 0, t = 0;
    char *words = text_at(query, "query"), *songs = dup("["), *kinds = dup("["), *category = text_at(query, "category");
    for (Song *s = library->songs; s; s = s->next) {
        text title = str(s->json, "title", &t);
        char *name = unquote(title, t), *all = cat(fmt("%s\n", name), lyrics(s->json)), *kind = text_at(s->json, "category");
        char *token = quote(kind ? kind : "");
        int slides = 0, pictures = 0, worded = 0;
        for (text i = first(field(s->json, "slides", &n)); i; i = after(i), slides++) {
            char *said = text_at(i, "text");
            pictures += (int)number_at(i, "pictures", 0);
            worded |= said && *ws(said);
            free(said);
        }
        if (listed(library, s) && kind && *kind && !strstr(kinds, token)) add(&kinds, dup(token));
        if (listed(library, s) && matches(all, words ? words : "") && (!category || (kind && !strcmp(kind, category)))) {
            char *path = quote(s->path);
            add(&songs, fmt("{\"path\":%s,\"title\":%.*s,\"documentTitle\":null,\"category\":%s,\"slides\":%d,\"pictures\":%d,"
                            "\"modified\":null,\"imageDeck\":%s}", path, t, title, token, slides, pictures, pictures && !worded ? "true" : "false"));
            free(path);
        }
        free(name); free(all); free(kind); free(token);
    }
    char *answer = fmt("{\"songs\":%s],\"categories\":%s]}", songs, kinds);
    free(words); free(songs); free(kinds); free(category);
    return answer;
}

/* Blank when the path is unknown. Each group comes with its first slide and count, its slides being together
 * in the order of the groups. */
char *fenneza_library_song(Library *library, text path)
{
    Song *s = find(library, path);
    text json = s ? s->json : "{\"title\":\"\",\"category\":\"\",\"templateID\":\"\",\"size\":[1920,1080],\"notes\":\"\",\"slides\":[],\"arrangements\":[]}";
    int n = 0, t = 0, k = 0, start = 0;
    text title = str(json, "title", &t);
    char *kept = groups_of(json), **groups = items(kept, &k);
    for (int g = 0; g < k; g++) {
        int held = 0;
        for (text i = first(field(json, "slides", &n)); i; i = after(i)) held += number_at(i, "group", 0) == g;
        put(&groups[g], "first", fmt("%d", start));
        put(&groups[g], "count", fmt("%d", held));
        start += held;
    }
    char *q = quote(path ? path : ""), *all = joined(groups, k), *song = with(json, "groups", all);
    char *answer = fmt("{\"path\":%s,\"storedTitle\":%.*s,%s", q, t, title, ws(song) + 1);
    free_all(groups, k); free(kept); free(q); free(all); free(song);
    return answer;
}

/* The caller has moved the file away; what is left of it goes too. */
char *fenneza_library_forget(Library *library, text path)
{
    Song *s = find(library, path);
    if (s) { unhold(library, s); remove(s->path); drop(s); }
    return dup("{}");
}

/* The request's own value at key, under the name answered. */
static char *echo(text request, text key, text name, text otherwise)
{
    int n = 0;
    text v = field(request, key, &n);
    if (!v) { v = otherwise; n = (int)strlen(otherwise); }
    return fmt("{\"%s\":%.*s}", name, n, v);
}

/* The file takes the new title's name beside the old one; the same name answers the same path. */
char *fenneza_library_rename(Library *library, text request)
{
    Song *s = asked(library, request);
    char *title = s ? text_at(request, "title") : NULL;
    if (!s || !title || !*ws(title)) { free(title); return s ? fail("a song needs a title") : NULL; }
    char *folder = fmt("%.*s", (int)(strrchr(s->path, '/') - s->path), s->path), *to = song_file(folder, title, 1);
    if (strcmp(to, s->path)) { free(to); to = free_name(library, folder, title); }
    if (strcmp(to, s->path) && rename(s->path, to)) { int e = errno; free(title); free(folder); free(to); return fail(strerror(e)); }
    unhold(library, s);
    free(s->path); s->path = to;
    hold(library, s);
    set(s, "title", quote(title), 0);
    char *q = quote(s->path), *answer = fmt("{\"path\":%s}", q);
    free(title); free(folder); free(q);
    return answer;
}
/* A .pro or .pro6 is refused with the reason: the stand-in decodes no ProPresenter file. */
char *fenneza_library_import_presentation(Library *library, text import) { return fail("the stand-in engine does not decode ProPresenter files (.pro, .pro6)"); }
char *fenneza_library_styled_face(Library *library, text asked) { return echo(asked, "name", "name", "\"\""); }
/* The choice is kept: the cards mark it the default, and new songs take it. */
char *fenneza_library_set_default_template(Library *library, text choice)
{
    free(library->chosen);
    library->chosen = text_at(choice, "id");
    return echo(choice, "id", "default", "null");
}

char *fenneza_library_refresh(Library *library)
{
    int change = scan(library);
    return fmt("{\"changed\":%s,\"unreadable\":[%s]}", change ? "true" : "false", library->unreadable);
}
/* The looks' cards: id, name and whether it is the default chosen. */
static char *cards(text all, text chosen)
{
    char *list = dup("[");
    for (text i = first(all); i; i = after(i)) {
        char *card = pick(i, "id", "name", NULL);
        put(&card, "default", dup(named(i, "id", chosen) ? "true" : "false"));
        add(&list, card);
    }
    return cat(list, dup("]"));
}

/* The look of id, a copy; NULL when none is kept. */
static char *look_of(Library *library, text id)
{
    char *all = looks(library), *look = NULL;
    for (text i = first(all), e; i && !look && (e = span(i)); i = after(i)) if (named(i, "id", id)) look = fmt("%.*s", (int)(e - i), i);
    free(all);
    return look;
}

char *fenneza_library_templates(Library *library)
{
    char *all = looks(library), *answer = cards(all, library->chosen);
    free(all);
    return answer;
}

/* The font files (.ttf, .otf, .ttc) of folder and of its own folders (a downloaded face has one), by their names less
 * the ending, each once: those under the downloaded faces' folder are the others, the rest preferred. */
static void faces(Library *library, text folder, int deeper, char **preferred, char **others)
{
    DIR *d = opendir(folder);
    char **list = library->downloaded && !strncmp(folder, library->downloaded, strlen(library->downloaded)) ? others : preferred;
    for (struct dirent *e; d && (e = readdir(d)); ) {
        if (*e->d_name == '.') continue;
        struct stat st;
        char *path = fmt("%s/%s", folder, e->d_name), *dot = strrchr(e->d_name, '.');
        if (deeper && !stat(path, &st) && S_ISDIR(st.st_mode)) faces(library, path, 0, preferred, others);
        else if (dot && strlen(dot) == 4 && strcasestr(".ttf.otf.ttc", dot)) {
            char *name = fmt("%.*s", (int)(dot - e->d_name), e->d_name), *q = quote(name);
            if (strstr(*list, q)) free(q); else add(list, q);
            free(name);
        }
        free(path);
    }
    if (d) closedir(d);
}

/* The faces of the folders told of. */
char *fenneza_library_fonts(Library *library)
{
    char *preferred = dup("["), *others = dup("[");
    for (text i = first(library->fonts), e; i && (e = span(i)); i = after(i)) {
        char *folder = unquote(i, (int)(e - i));
        if (folder) faces(library, folder, 1, &preferred, &others);
        free(folder);
    }
    char *answer = fmt("{\"preferred\":%s],\"others\":%s]}", preferred, others);
    free(preferred); free(others);
    return answer;
}

/* A slide's elements: those it keeps, or one text element the song's size, its uuid the slide's id. That words
 * element holds the slide's own words. */
static char *elements(text song, text slide)
{
    int n = 0, m = 0;
    char *id = text_at(slide, "id"), *kept = value_at(slide, "elements"), **each = items(kept, &m);
    if (!kept) {
        text w = first(field(song, "size", &n)), h = w ? after(w) : NULL;
        char *uuid = raw(slide, "id");
        each = malloc(sizeof *each);
        each[m++] = fmt("{\"uuid\":%s,\"kind\":\"text\",\"frame\":{\"x\":0,\"y\":0,\"width\":%g,\"height\":%g}}", uuid,
                        w ? strtod(w, NULL) : 1920, h ? strtod(h, NULL) : 1080);
        free(uuid);
    }
    for (int i = 0; i < m; i++) if (named(each[i], "uuid", id)) put(&each[i], "text", raw(slide, "text"));
    char *list = joined(each, m);
    free_all(each, m); free(id); free(kept);
    return list;
}

/* A slide's scene: the song's size, a box of each text element's words and frame and each picture, as its file
 * holds them; blank when the library holds no such song or slide. */
char *fenneza_library_scene(Library *library, text path, uint32_t slide)
{
    Song *s = find(library, path);
    int n = 0, m = 0;
    text i = s ? first(field(s->json, "slides", &n)) : NULL;
    for (uint32_t at = 0; i && at < slide; at++) i = after(i);
    if (!i) return dup("{\"scene\":{},\"problems\":[]}");
    char *size = raw(s->json, "size"), *list = elements(s->json, i), **each = items(list, &m), *boxes = dup("["), *pictures = dup("[");
    for (int e = 0; e < m; e++) {
        text f = field(each[e], "frame", &n);
        char *words = raw(each[e], "text"), *file = raw(each[e], "path");
        if (named(each[e], "kind", "text"))
            add(&boxes, fmt("{\"text\":%s,\"frame\":[%g,%g,%g,%g]}", words, number_at(f, "x", 0), number_at(f, "y", 0),
                            number_at(f, "width", 0), number_at(f, "height", 0)));
        if (named(each[e], "kind", "image")) add(&pictures, fmt("{\"kind\":\"picture\",\"path\":%s}", file));
        free(words); free(file);
    }
    char *answer = fmt("{\"scene\":{\"slide\":{\"size\":%s,\"boxes\":%s],\"elements\":%s]}},\"problems\":[]}", size, boxes, pictures);
    free(size); free(list); free_all(each, m); free(boxes); free(pictures);
    return answer;
}
char *fenneza_library_template_preview(Library *library, text request) { return dup("{\"scene\":{},\"problems\":[]}"); }

/* The song the request names and its slides; NULL, with the reason, when the slide at key is not one of them. */
static char **slides_at(Library *library, text request, text key, Song **s, int *n, int *at)
{
    int k = 0;
    *n = 0;
    *at = (int)number_at(request, key, -1);
    char **slides = (*s = asked(library, request)) ? items(field((*s)->json, "slides", &k), n) : NULL;
    if (*s && (*at < 0 || *at >= *n)) { free_all(slides, *n); return fail("the song has no such slide"); }
    return slides;
}

char *fenneza_library_set_lyric(Library *library, text edit)
{
    Song *s; int n, at;
    char **slides = slides_at(library, edit, "slide", &s, &n, &at);
    if (!slides) return NULL;
    put(&slides[at], "text", raw(edit, "text"));
    return changed(reslide(s, slides, n));
}

/* The song's own template, its "templateID" read back. */
char *fenneza_library_set_template(Library *library, text choice)
{
    Song *s = asked(library, choice);
    int m = 0;
    text look = str(choice, "template", &m);
    return s ? changed(set(s, "templateID", fmt("%.*s", m, look), 0)) : NULL;
}

/* The slide of the song takes the look of id: it keeps id as "template", and its text elements the look's face, size
 * and colour. */
static void bake(text song, char **slide, text id, text look)
{
    static const char *from[] = { "fontName", "fontSize", "textColor" }, *to[] = { "fontName", "pointSize", "color" };
    int m = 0, k = 0;
    char *list = elements(song, *slide), **each = items(list, &m);
    for (int e = 0; e < m; e++)
        for (int f = 0; f < 3 && named(each[e], "kind", "text"); f++) if (field(look, from[f], &k)) put(&each[e], to[f], raw(look, from[f]));
    put(slide, "elements", joined(each, m));
    put(slide, "template", quote(id));
    free(list); free_all(each, m);
}

/* Each listed slide takes the look. */
char *fenneza_library_bake_slides(Library *library, text request)
{
    Song *s = asked(library, request);
    if (!s) return NULL;
    int n = 0, k = 0;
    char *id = text_at(request, "template"), *look = look_of(library, id), **slides = items(field(s->json, "slides", &k), &n);
    for (text i = first(field(request, "slides", &k)); i && look; i = after(i)) {
        long j = strtol(i, NULL, 10);
        if (j >= 0 && j < n) bake(s->json, &slides[j], id, look);
    }
    free(id); free(look);
    return changed(reslide(s, slides, n));
}

/* The song's slides (freed), those numbered from "from" on with the default look chosen, when one is kept. */
static char *defaulted(Library *library, text song, char *slides, int from)
{
    int n = 0;
    char *look = look_of(library, library->chosen);
    if (!look) return slides;
    char **each = items(slides, &n);
    for (int i = 0; i < n; i++) { char *id = text_at(each[i], "id"); if (id && atoi(id) >= from) bake(song, &each[i], library->chosen, look); free(id); }
    free(slides); free(look);
    slides = joined(each, n);
    free_all(each, n);
    return slides;
}

/* Only the fields given change. */
char *fenneza_library_set_slide(Library *library, text request)
{
    static const char *keys[] = { "label", "hotKey", "transition", "audio", "musicAction" };
    Song *s; int n, at, k = 0;
    char **slides = slides_at(library, request, "slide", &s, &n, &at);
    if (!slides) return NULL;
    for (size_t i = 0; i < sizeof keys / sizeof *keys; i++)
        if (field(request, keys[i], &k)) put(&slides[at], keys[i], raw(request, keys[i]));
    char *background = text_at(request, "background"), *fit = text_at(request, "backgroundFit");
    if (true_at(request, "clearBackground")) put(&slides[at], "background", dup("null"));
    if (background) put(&slides[at], "background", cue(background, fit));
    free(background); free(fit);
    return changed(reslide(s, slides, n));
}

/* The slide keeps the words before the cut; a new one after it takes the rest. */
char *fenneza_library_split_slide(Library *library, text request)
{
    Song *s; int n, at;
    char **slides = slides_at(library, request, "slide", &s, &n, &at), *rest = slides ? text_at(request, "after") : NULL;
    if (!slides) return NULL;
    int id = next_id(slides, n);
    put(&slides[at], "text", raw(request, "before"));
    slides = realloc(slides, (size_t)(n + 1) * sizeof *slides);
    memmove(slides + at + 2, slides + at + 1, (size_t)(n - at - 1) * sizeof *slides);
    slides[at + 1] = in_group(slide(id, rest ? rest : ""), slides[at]);
    free(rest);
    return changed(reslide(s, slides, n + 1));
}

/* The earlier slide takes the next one's lines after its own. */
char *fenneza_library_join_slides(Library *library, text request)
{
    Song *s; int n, at;
    char **slides = slides_at(library, request, "earlier", &s, &n, &at);
    if (!slides) return NULL;
    if (at + 1 >= n) { free_all(slides, n); return changed(0); }
    char *a = text_at(slides[at], "text"), *b = text_at(slides[at + 1], "text");
    char *both = fmt("%s%s%s", a ? a : "", a && *a && b && *b ? "\n" : "", b ? b : "");
    put(&slides[at], "text", quote(both));
    free(slides[at + 1]);
    memmove(slides + at + 1, slides + at + 2, (size_t)(n - at - 2) * sizeof *slides);
    free(a); free(b); free(both);
    return changed(reslide(s, slides, n - 1));
}

/* The slides' field ("translation" or "chords") set from the texts, by slide id. */
char *fenneza_library_set_slide_texts(Library *library, text request)
{
    Song *s = asked(library, request);
    int n = 0, k = 0;
    char *name = s ? text_at(request, "field") : NULL;
    if (!s) return NULL;
    char **slides = items(field(s->json, "slides", &k), &n);
    text texts = field(request, "texts", &k);
    for (int i = 0; i < n && name && texts; i++) {
        char *id = text_at(slides[i], "id");
        if (id && field(texts, id, &k)) put(&slides[i], name, raw(texts, id));
        free(id);
    }
    free(name);
    return changed(reslide(s, slides, n));
}

static char *keep_on_song(Library *library, text request, text key, char *value)
{
    Song *s = asked(library, request);
    if (!s) { free(value); return NULL; }
    return changed(set(s, key, value, 0));
}

char *fenneza_library_set_timeline(Library *library, text request) { return keep_on_song(library, request, "timeline", raw(request, "timeline")); }
char *fenneza_library_set_transition(Library *library, text request)
{
    return keep_on_song(library, request, "transition", pick(request, "style", "seconds", NULL));
}
char *fenneza_library_set_copyright(Library *library, text request)
{
    return keep_on_song(library, request, "copyright", pick(request, "author", "copyrightYear", "publisher", "songNumber", NULL));
}

/* The song's slides become the new words' stanzas, each with the default look chosen. */
char *fenneza_library_set_song_text(Library *library, text request)
{
    Song *s = asked(library, request);
    char *words = s ? text_at(request, "text") : NULL;
    if (!s) return NULL;
    int change = set(s, "slides", defaulted(library, s->json, stanzas(words ? words : "", 1), 0), 1);
    free(words);
    return changed(change);
}

/* The slide asked (every one when "whole") broken into slides of so many lines, those split off with the default
 * look chosen. */
char *fenneza_library_reline(Library *library, text request)
{
    Song *s = asked(library, request);
    int k = 0, n = 0;
    if (!s) return NULL;
    char **was = items(field(s->json, "slides", &k), &n), *list = relined(field(s->json, "slides", &k), (int)number_at(request, "lines", 0),
                                                                        (int)number_at(request, "slide", -1), true_at(request, "whole"));
    int change = set(s, "slides", defaulted(library, s->json, list, next_id(was, n)), 1);
    free_all(was, n);
    return change < 0 ? fail(strerror(errno)) : fmt("{\"changed\":%s,\"skipped\":[]}", change ? "true" : "false");
}

/* How many were filed; the songs the library does not hold come back by their file's name. */
char *fenneza_library_set_category(Library *library, text request)
{
    int n = 0, m = 0, filed = 0;
    text category = str(request, "category", &m);
    char *failed = dup("[");
    for (text i = first(field(request, "paths", &n)), e; i && (e = span(i)); i = after(i)) {
        char *path = unquote(i, (int)(e - i));
        Song *s = find(library, path);
        if (s && set(s, "category", fmt("%.*s", m, category), 0) >= 0) filed++;
        else {
            char *name = dup(path && strrchr(path, '/') ? strrchr(path, '/') + 1 : path), *dot = strrchr(name, '.');
            if (dot) *dot = 0;
            add(&failed, quote(name));
            free(name);
        }
        free(path);
    }
    char *answer = fmt("{\"changed\":%d,\"failed\":%s]}", filed, failed);
    free(failed);
    return answer;
}

/* How many slides changed their background. */
char *fenneza_library_set_song_background(Library *library, text request)
{
    Song *s = asked(library, request);
    int n = 0, k = 0, placed = 0;
    if (!s) return NULL;
    char **slides = items(field(s->json, "slides", &k), &n), *background = text_at(request, "background"), *fit = text_at(request, "backgroundFit");
    for (int i = 0; i < n; i++) {
        char *now = raw(slides[i], "background"), *then = background ? cue(background, fit) : dup("null");
        placed += strcmp(now, then) != 0;
        put(&slides[i], "background", then);
        free(now);
    }
    free(background); free(fit);
    return reslide(s, slides, n) < 0 ? fail(strerror(errno)) : fmt("{\"changed\":%d}", placed);
}

/* The group operations, op without its "group_": add makes the slide's group, from the slide on, a new group
 * after it (the group itself takes the name and colour when the slide begins it); new puts the slides picked in
 * a new group after the last one's; rename, color, delete (its slides go to the group before, the first group's
 * to the next) and move (to "to") work on the group asked. Slides stay together in the order of their groups. */
static int regroup(Song *s, text op, text request, char **slides, int n, const char *mark, int last)
{
    int g = (int)number_at(request, "group", -1), to = (int)number_at(request, "to", -1), one = (int)number_at(request, "slide", -1);
    int *in = malloc(((size_t)n + 1) * sizeof *in), done = 1;
    char *kept = groups_of(s->json), *name = raw(request, "name"), *color = value_at(request, "color");
    Playlist parts = { NULL, NULL, 0 };                         /* the groups, as a list's items */
    place_all(&parts, kept, -1);
    for (int i = 0; i < n; i++) in[i] = (int)number_at(slides[i], "group", 0);
    int splitting = !strcmp(op, "add") && one >= 0 && one < n, gathering = !strcmp(op, "new") && last >= 0;
    if (splitting && (one == 0 || in[one - 1] != in[one])) {
        put(&parts.items[in[one]], "name", dup(name));
        if (color) put(&parts.items[in[one]], "color", dup(color));
    }
    else if (splitting || gathering) {
        g = in[splitting ? one : last];
        place(&parts, g + 1, fmt("{\"name\":%s,\"color\":%s}", name, color ? color : "[0.5,0.5,0.5]"));
        for (int i = 0; i < n; i++) in[i] = gathering && mark[i] ? g + 1 : in[i] + (in[i] > g || (splitting && in[i] == g && i >= one));
    }
    else if (g < 0 || g >= parts.count) done = 0;
    else if (!strcmp(op, "rename")) put(&parts.items[g], "name", dup(name));
    else if (!strcmp(op, "color") && color) put(&parts.items[g], "color", dup(color));
    else if (!strcmp(op, "delete") && parts.count > 1) {
        free(take(&parts, g));
        for (int i = 0; i < n; i++) in[i] -= in[i] > g || (in[i] == g && g > 0);
    }
    else if (!strcmp(op, "move") && to >= 0 && to < parts.count) {
        place(&parts, to, take(&parts, g));
        for (int i = 0; i < n; i++) { int y = in[i] - (in[i] > g); in[i] = in[i] == g ? to : y + (y >= to); }
    }
    else done = 0;
    char *json = done ? dup(s->json) : NULL, *list = dup("[");
    for (int p = 0; done && p < parts.count; p++)
        for (int i = 0; i < n; i++) if (in[i] == p) { put(&slides[i], "group", fmt("%d", p)); add(&list, dup(slides[i])); }
    if (done) { put(&json, "groups", joined(parts.items, parts.count)); put(&json, "slides", cat(list, dup("]"))); }
    else free(list);
    drop_list(&parts); free(in); free(kept); free(name); free(color);
    return done ? update(s, json, 1) : 0;
}

/* The frames of the elements a slide keeps, scaled by sx across and sy down. */
static void scaled(char **slide, double sx, double sy)
{
    int m = 0;
    char *kept = value_at(*slide, "elements"), **each = items(kept, &m);
    for (int e = 0; e < m; e++) {
        char *f = value_at(each[e], "frame");
        if (!f) continue;
        put(&f, "x", fmt("%g", number_at(f, "x", 0) * sx));
        put(&f, "y", fmt("%g", number_at(f, "y", 0) * sy));
        put(&f, "width", fmt("%g", number_at(f, "width", 0) * sx));
        put(&f, "height", fmt("%g", number_at(f, "height", 0) * sy));
        put(&each[e], "frame", f);
    }
    if (kept) put(slide, "elements", joined(each, m));
    free(kept); free_all(each, m);
}

/* move and paste put slides in a group, at a place within it; delete (never the last slide), duplicate (the
 * copies in the last one's group), add_after and copy work on the slides; the group operations on the groups;
 * resize sets the song's size, scaling the frames its slides keep, and the slides named with it fill their
 * background, as refit sets the fit of the slides named; undo and redo step through these changes; history only tells their depths. */
char *fenneza_library_arrange(Library *library, text request)
{
    Song *s = asked(library, request);
    if (!s) return NULL;
    int n = 0, m = 0, k = 0, picked = 0, last = -1, change = 0;
    char *op = text_at(request, "op"), *copied = NULL, **slides = items(field(s->json, "slides", &k), &n);
    char **pasted = items(field(request, "pasted", &k), &m), *mark = calloc((size_t)n + 1, 1), *kept = groups_of(s->json);
    for (text i = first(field(request, "slides", &k)); i; i = after(i)) {
        long j = strtol(i, NULL, 10);
        if (j >= 0 && j < n && !mark[j]) { mark[j] = 1; picked++; last = j > last ? (int)j : last; }
    }
    int at = (int)number_at(request, "at", 0), one = (int)number_at(request, "slide", -1), id = next_id(slides, n);
    int group = (int)number_at(request, "group", 0), before = 0, held = 0;
    for (int i = 0; i < n; i++) { int g = (int)number_at(slides[i], "group", 0); before += g < group; held += g == group; }
    int placed = group >= 0 && group < count(kept) && at >= 0 && at <= held;
    at += before;
    text o = op ? op : "";
    int moving = !strcmp(o, "move") && picked && placed, deleting = !strcmp(o, "delete") && picked && picked < n;
    int copying = !strcmp(o, "duplicate") && picked, pasting = !strcmp(o, "paste") && m && placed;
    int adding = !strcmp(o, "add_after") && one >= 0 && one < n;
    for (int j = 0; j < n && moving; j++) if (mark[j]) put(&slides[j], "group", fmt("%d", group));
    for (int j = 0; j < m && pasting; j++) put(&pasted[j], "group", fmt("%d", group));
    if (!strcmp(o, "undo") || !strcmp(o, "redo")) change = step(s, *o == 'r');
    else if (!strcmp(o, "copy")) {
        copied = dup("[");
        for (int i = 0; i < n; i++) if (mark[i]) add(&copied, dup(slides[i]));
        copied = cat(copied, dup("]"));
    } else if (moving || deleting || copying || pasting || adding) {
        char *list = dup("[");
        for (int i = 0; i <= n; i++) {
            for (int j = 0; moving && i == at && j < n; j++) if (mark[j]) add(&list, dup(slides[j]));
            for (int j = 0; pasting && i == at && j < m; j++) add(&list, renumbered(pasted[j], id++));
            if (i < n && !(mark[i] && (moving || deleting))) add(&list, dup(slides[i]));
            for (int j = 0; copying && i == last && j < n; j++) if (mark[j]) add(&list, in_group(renumbered(slides[j], id++), slides[last]));
            if (adding && i == one) add(&list, in_group(slide(id++, ""), slides[one]));
        }
        change = set(s, "slides", cat(list, dup("]")), 1);
    } else if (!strncmp(o, "group_", 6)) change = regroup(s, o + 6, request, slides, n, mark, last);
    else if (!strcmp(o, "resize") || !strcmp(o, "refit")) {
        int refit = !strcmp(o, "refit");
        char *json = dup(s->json), *fit = refit ? text_at(request, "fit") : dup("fill");
        for (int i = 0; i < n && fit; i++) {
            text was = field(slides[i], "background", &k);
            char *cue = mark[i] && was && *was == '{' ? fmt("%.*s", k, was) : NULL;
            if (cue) { put(&cue, "fit", quote(fit)); put(&slides[i], "background", cue); }
        }
        text w = first(field(s->json, "size", &k)), h = w ? after(w) : NULL;
        for (int i = 0; i < n && !refit; i++) scaled(&slides[i], number_at(request, "width", 0) / (w ? strtod(w, NULL) : 1920),
                                                    number_at(request, "height", 0) / (h ? strtod(h, NULL) : 1080));
        put(&json, "slides", joined(slides, n));
        if (!refit) put(&json, "size", fmt("[%g,%g]", number_at(request, "width", 0), number_at(request, "height", 0)));
        change = update(s, json, 1);
        free(fit);
    }
    free_all(slides, n); free_all(pasted, m); free(mark); free(op); free(kept);
    if (change < 0) { free(copied); return fail(strerror(errno)); }
    char *answer = fmt("{\"changed\":%s,\"undo\":%d,\"redo\":%d%s%s}", change ? "true" : "false", s->undos, s->redos,
                       copied ? ",\"slides\":" : "", copied ? copied : "");
    free(copied);
    return answer;
}

char *fenneza_library_set_media_root(Library *library, text request) { return dup("{}"); }
/* A folder that arrived is told of from now on, one that went no longer. */
char *fenneza_library_font_folder(Library *library, text change)
{
    char *folder = text_at(change, "folder"), *list = dup("[");
    for (text i = first(library->fonts), e; i && (e = span(i)); i = after(i)) {
        char *f = unquote(i, (int)(e - i));
        if (strcmp(f, folder ? folder : "")) add(&list, quote(f));
        free(f);
    }
    if (folder && true_at(change, "present")) add(&list, quote(folder));
    free(library->fonts); free(folder);
    library->fonts = cat(list, dup("]"));
    return dup("{}");
}

/* A title with its spaces gone and its letters small, to tell songs of one title. */
static char *folded(text json)
{
    char *t = text_at(json, "title"), *o = t;
    for (char *c = t; c && *c; c++) if (!isspace((unsigned char)*c)) *o++ = (char)tolower((unsigned char)*c);
    if (o) *o = 0;
    return t;
}

/* The folder's songs of one title, spaces and case aside; a pair "a|b" ignored keeps b out of a's group. */
char *fenneza_library_duplicates(Library *library, text request)
{
    char *groups = dup("[");
    for (Song *s = library->songs; s; s = s->next) {
        char *key = folded(s->json), *paths = dup("[");
        int seen = !listed(library, s) || !key, same = 0;
        for (Song *t = library->songs; t != s && !seen; t = t->next) { char *k = folded(t->json); seen = listed(library, t) && k && !strcmp(k, key); free(k); }
        for (Song *t = s; t && !seen; t = t->next) {
            char *k = folded(t->json), *pair = fmt("%s|%s", s->path, t->path);
            if (listed(library, t) && k && !strcmp(k, key) && (t == s || !holds(request, "ignored", pair))) { add(&paths, quote(t->path)); same++; }
            free(k); free(pair);
        }
        if (same > 1) add(&groups, fmt("{\"paths\":%s],\"reason\":\"제목이 같음\"}", paths));
        free(key); free(paths);
    }
    return cat(dup("{\"groups\":"), cat(groups, dup("]}")));
}

/* Each slide with words, by its id. */
char *fenneza_library_translation_sources(Library *library, text request)
{
    Song *s = asked(library, request);
    int n = 0;
    char *list = dup("[");
    if (!s) { free(list); return NULL; }
    for (text i = first(field(s->json, "slides", &n)); i; i = after(i)) {
        char *said = text_at(i, "text");
        if (said && *ws(said)) add(&list, pick(i, "id", "text", NULL));
        free(said);
    }
    return cat(dup("{\"slides\":"), cat(list, dup("]}")));
}

char *fenneza_library_song_text(Library *library, text path)
{
    Song *s = find(library, path);
    if (!s) return fail("the library holds no song at that path");
    char *words = lyrics(s->json), *q = quote(words), *answer = fmt("{\"text\":%s}", q);
    free(words); free(q);
    return answer;
}

char *fenneza_library_template(Library *library, text id)
{
    char *look = look_of(library, id);
    return look ? look : fail("the library keeps no template of that id");
}
char *fenneza_library_broadcast_template(Library *library, text id) { return dup("{}"); }

/* The looks kept again without the one of id, or with look in its place (last when it is new); answers their cards. */
static char *relook(Library *library, text id, text look)
{
    int n = 0, placed = 0;
    char *all = looks(library), **list = items(all, &n), *kept = dup("[");
    for (int i = 0; i < n; i++)
        if (!named(list[i], "id", id)) add(&kept, dup(list[i]));
        else if (look) { add(&kept, dup(look)); placed = 1; }
    if (look && !placed) add(&kept, dup(look));
    kept = cat(kept, dup("]"));
    char *answer = spill(library->templates, kept) ? cards(kept, library->chosen) : fail(strerror(errno));
    free(all); free_all(list, n); free(kept);
    return answer;
}

char *fenneza_library_save_template(Library *library, text look)
{
    char *id = text_at(look, "id"), *answer = relook(library, id, look);
    free(id);
    return answer;
}
char *fenneza_library_delete_template(Library *library, text id) { return relook(library, id, NULL); }

/* A slide's version: a digest of it written plainly (each string as quote writes it, no white space between tokens),
 * the same for the slide the host sends back however it escapes its strings. */
static char *version_of(text slide)
{
    char *plain = dup(""), *t, *version;
    for (text p = ws(slide), e; p && *p; p = ws(e))
        if (*p == '"' && (e = span(p)) && (t = unquote(p, (int)(e - p)))) { plain = cat(plain, quote(t)); free(t); }
        else { e = p + 1 + strcspn(p + 1, "\" \t\r\n"); plain = cat(plain, fmt("%.*s", (int)(e - p), p)); }
    version = sha256(plain);
    free(plain);
    return version;
}

/* A slide's elements for the designer, each shown at its frame, and its version. */
char *fenneza_library_slide_elements(Library *library, text request)
{
    Song *s; int n, at, m = 0, k = 0;
    char **slides = slides_at(library, request, "index", &s, &n, &at);
    if (!slides) return NULL;
    char *list = elements(s->json, slides[at]), **each = items(list, &m);
    for (int i = 0; i < m; i++) put(&each[i], "shown", raw(each[i], "frame"));
    char *shown = joined(each, m), *size = raw(s->json, "size"), *version = version_of(slides[at]), *notes = raw(slides[at], "notes");
    char *answer = fmt("{\"size\":%s,\"version\":\"%s\",\"templated\":%s,\"elements\":%s,\"notes\":%s}", size, version,
                       field(slides[at], "template", &k) ? "true" : "false", shown, notes);
    free(list); free_all(each, m); free(shown); free(size); free(version); free(notes); free_all(slides, n);
    return answer;
}

/* One designer edit on the slide: notes sets its notes; addText, addShape and addPicture add an element of the
 * edit's fields (a text, a shape, an image); the others find theirs by uuid: delete takes it away, duplicate adds
 * a copy under the uuid "copy" at the frame given, order puts it at place "to" (0 the back, past the end the
 * front), and the rest set the fields they name (shadow and outline on or off and their parts, placedByHand as
 * templatePlaced). The words element gives the slide its words. */
static void redesign(char **slide, text song, text edit)
{
    static const char *keys[] = { "frame", "text", "fontName", "pointSize", "lineSpacing", "tracking", "color",
                                  "alignment", "verticalAlignment", "fit", "opacity", "allCaps", "shrinks" };
    static const char *kinds[][2] = { { "addText", "text" }, { "addShape", "shape" }, { "addPicture", "image" } };
    static const char *parts[][3] = { { "shadowBlur", "shadow", "blur" }, { "shadowAlpha", "shadow", "alpha" },
                                      { "outlineWidth", "outline", "width" }, { "outlineColor", "outline", "color" } };
    if (named(edit, "op", "notes")) { put(slide, "notes", raw(edit, "text")); return; }
    int m = 0, k = 0, at = -1;
    char *uuid = text_at(edit, "uuid"), *id = text_at(*slide, "id"), *list = elements(song, *slide), **each = items(list, &m);
    each = realloc(each, (size_t)(m + 1) * sizeof *each);
    for (int i = 0; i < m; i++) if (named(each[i], "uuid", uuid)) at = i;
    for (int i = 0; i < 3; i++) if (named(edit, "op", kinds[i][0])) { each[m] = with(edit, "op", NULL); put(&each[m++], "kind", quote(kinds[i][1])); }
    if (at >= 0 && named(edit, "op", "delete")) { free(each[at]); memmove(each + at, each + at + 1, (size_t)(--m - at) * sizeof *each); }
    else if (at >= 0 && named(edit, "op", "duplicate")) { each[m] = dup(each[at]); put(&each[m], "uuid", raw(edit, "copy")); put(&each[m++], "frame", raw(edit, "frame")); }
    else if (at >= 0 && named(edit, "op", "order")) {
        double to = number_at(edit, "to", at);
        char *moved = each[at];
        memmove(each + at, each + at + 1, (size_t)(m - at - 1) * sizeof *each);
        at = to < 0 ? 0 : to > m - 1 ? m - 1 : (int)to;
        memmove(each + at + 1, each + at, (size_t)(m - 1 - at) * sizeof *each);
        each[at] = moved;
    } else if (at >= 0) {
        for (size_t i = 0; i < sizeof keys / sizeof *keys; i++) if (field(edit, keys[i], &k)) put(&each[at], keys[i], raw(edit, keys[i]));
        if (field(edit, "shadow", &k)) put(&each[at], "shadow", true_at(edit, "shadow") ? dup("{\"blur\":5,\"alpha\":1}") : NULL);
        if (field(edit, "outline", &k))
            put(&each[at], "outline", true_at(edit, "outline") ? dup("{\"width\":4,\"color\":{\"red\":0,\"green\":0,\"blue\":0,\"alpha\":1}}") : NULL);
        for (int i = 0; i < 4; i++) {
            char *whole = field(edit, parts[i][0], &k) ? value_at(each[at], parts[i][1]) : NULL;
            if (whole) { put(&whole, parts[i][2], raw(edit, parts[i][0])); put(&each[at], parts[i][1], whole); }
        }
        if (field(edit, "placedByHand", &k)) put(&each[at], "templatePlaced", raw(edit, "placedByHand"));
    }
    for (int i = 0; i < m; i++) if (named(each[i], "uuid", id)) put(slide, "text", raw(each[i], "text"));
    put(slide, "elements", joined(each, m));
    free_all(each, m); free(list); free(uuid); free(id);
}

/* The slides given back to the song, the one at at changed; answers it as it was before (freed) and its version now. */
static char *redone(Song *s, char **slides, int n, int at, char *before)
{
    char *version = version_of(slides[at]);
    int change = reslide(s, slides, n);
    char *answer = change < 0 ? fail(strerror(errno)) : fmt("{\"before\":%s,\"version\":\"%s\"}", before, version);
    free(before); free(version);
    return answer;
}

/* The song the request names and its slides; NULL, with the reason, when the slide at "index" is not one of them or
 * the "version" sent is not the slide's current one. */
static char **current(Library *library, text request, Song **s, int *n, int *at)
{
    char **slides = slides_at(library, request, "index", s, n, at), *version = slides ? version_of(slides[*at]) : NULL;
    int stale = version && !named(request, "version", version);
    free(version);
    if (stale) { free_all(slides, *n); return fail("the slide changed since it was read; read it again"); }
    return slides;
}

char *fenneza_library_edit_slide(Library *library, text request)
{
    Song *s; int n, at, k = 0;
    char **slides = current(library, request, &s, &n, &at);
    if (!slides) return NULL;
    char *before = dup(slides[at]);
    for (text e = first(field(request, "edits", &k)); e; e = after(e)) redesign(&slides[at], s->json, e);
    return redone(s, slides, n, at, before);
}

/* The slide given takes its place again. */
char *fenneza_library_restore_slide(Library *library, text request)
{
    Song *s; int n, at;
    char **slides = current(library, request, &s, &n, &at);
    if (!slides) return NULL;
    char *before = slides[at];
    slides[at] = raw(request, "slide");
    return redone(s, slides, n, at, before);
}

/* ------------------------------------------------------------------ Bible
 * The Bible file is plain JSON: {"attribution":"…","books":[{"name":"요한복음","abbreviation":"요",
 * "chapters":[["1:1's words","1:2's words",…],…]},…]}; a book is its index in "books", from 0.
 * A reference is "<name or abbreviation> <chapter>[:<verse>][-[<chapter>:]<verse>]", 장 and 절 may
 * follow the numbers ("요한복음 3장 16절"); a chapter alone is all of it. A passage's song has one
 * slide a verse, filed under the category 성경; its preview counts one page a verse. Spoken
 * references are those a text names by one of the 66 books' Korean names, no Bible opened. */

typedef struct { char *name, *abbreviation; text chapters; } Book;
typedef struct { char *json, *attribution; Book *books; int count; } Bible;
typedef struct { int book, chapter, verse, end_chapter, end_verse; text end; } Place;   /* verse 0: none */

/* The 66 books by their Korean names, for the references heard. */
static Book canon[] = {
    {"창세기"}, {"출애굽기"}, {"레위기"}, {"민수기"}, {"신명기"}, {"여호수아"}, {"사사기"}, {"룻기"}, {"사무엘상"}, {"사무엘하"},
    {"열왕기상"}, {"열왕기하"}, {"역대상"}, {"역대하"}, {"에스라"}, {"느헤미야"}, {"에스더"}, {"욥기"}, {"시편"}, {"잠언"},
    {"전도서"}, {"아가"}, {"이사야"}, {"예레미야"}, {"예레미야애가"}, {"에스겔"}, {"다니엘"}, {"호세아"}, {"요엘"}, {"아모스"},
    {"오바댜"}, {"요나"}, {"미가"}, {"나훔"}, {"하박국"}, {"스바냐"}, {"학개"}, {"스가랴"}, {"말라기"},
    {"마태복음"}, {"마가복음"}, {"누가복음"}, {"요한복음"}, {"사도행전"}, {"로마서"}, {"고린도전서"}, {"고린도후서"}, {"갈라디아서"},
    {"에베소서"}, {"빌립보서"}, {"골로새서"}, {"데살로니가전서"}, {"데살로니가후서"}, {"디모데전서"}, {"디모데후서"}, {"디도서"},
    {"빌레몬서"}, {"히브리서"}, {"야고보서"}, {"베드로전서"}, {"베드로후서"}, {"요한일서"}, {"요한이서"}, {"요한삼서"}, {"유다서"},
    {"요한계시록"} };
static Bible heard = { NULL, NULL, canon, sizeof canon / sizeof *canon };

void fenneza_bible_free(Bible *bible)
{
    if (!bible) return;
    for (int i = 0; i < bible->count; i++) { free(bible->books[i].name); free(bible->books[i].abbreviation); }
    free(bible->books); free(bible->json); free(bible->attribution); free(bible);
}

Bible *fenneza_bible_open(text path)
{
    int n = 0;
    FILE *f = fopen(path ? path : "", "rb");
    if (!f) return fail(strerror(errno));
    Bible *bible = fresh(sizeof *bible);
    bible->json = slurp(f);
    text books = *ws(bible->json) == '{' ? field(bible->json, "books", &n) : NULL;
    for (text i = first(books); i; i = after(i), bible->count++) {
        bible->books = realloc(bible->books, (size_t)(bible->count + 1) * sizeof *bible->books);
        Book *b = &bible->books[bible->count];
        b->name = text_at(i, "name");
        b->abbreviation = text_at(i, "abbreviation");
        b->chapters = field(i, "chapters", &n);
        if (!b->name || !b->abbreviation || !b->chapters || *b->chapters != '[') { bible->count++; books = NULL; break; }
    }
    if (!books || !bible->count) {
        fenneza_bible_free(bible);
        return fail("not a Bible file: {\"books\":[{\"name\",\"abbreviation\",\"chapters\":[[verse,…],…]}]} expected");
    }
    bible->attribution = raw(bible->json, "attribution");
    return bible;
}

char *fenneza_bible_books(Bible *bible)
{
    char *books = dup("[");
    for (int i = 0; i < bible->count; i++) {
        char *name = quote(bible->books[i].name), *abbreviation = quote(bible->books[i].abbreviation);
        add(&books, fmt("{\"name\":%s,\"abbreviation\":%s,\"chapters\":%d}", name, abbreviation, count(bible->books[i].chapters)));
        free(name); free(abbreviation);
    }
    return cat(dup("{\"books\":"), cat(books, dup("]}")));
}

static text after_word(text p, text word) { p = ws(p); return !strncmp(p, word, strlen(word)) ? ws(p + strlen(word)) : p; }

/* The place a reference at r names: the longest book name (or abbreviation) it starts with, then the numbers. */
static int locate(Bible *bible, text r, int names_only, Place *at)
{
    size_t longest = 0;
    char *e;
    at->book = -1;
    for (int i = 0; i < bible->count; i++)
        for (int k = 0; k < 2 - names_only; k++) {
            text name = k ? bible->books[i].abbreviation : bible->books[i].name;
            size_t n = strlen(name);
            if (n > longest && !strncmp(r, name, n) && (r[n] == ' ' || isdigit((unsigned char)r[n]))) { at->book = i; longest = n; }
        }
    text p = ws(r + longest);
    if (at->book < 0 || !isdigit((unsigned char)*p)) return 0;
    at->chapter = at->end_chapter = (int)strtol(p, &e, 10);
    at->verse = at->end_verse = 0;
    p = after_word(e, "장");
    if (*p == ':' || isdigit((unsigned char)*p)) { at->verse = at->end_verse = (int)strtol(p + (*p == ':'), &e, 10); p = after_word(e, "절"); }
    if ((*p == '-' || *p == '~') && isdigit((unsigned char)*ws(p + 1))) {
        int n = (int)strtol(ws(p + 1), &e, 10);
        if (*e == ':') { at->end_chapter = n; at->end_verse = (int)strtol(e + 1, &e, 10); }
        else if (at->verse) at->end_verse = n;
        else at->end_chapter = n;
        p = after_word(after_word(e, "장"), "절");
    }
    at->end = p;
    return 1;
}

/* The verses of a place as VerseInfo, or (context) every verse of its chapters; their count in *n. */
static char *verses(Bible *bible, Place *at, int context, int *n)
{
    Book *b = &bible->books[at->book];
    char *list = dup("[");
    int c = 0;
    *n = 0;
    for (text chapter = first(b->chapters); chapter; chapter = after(chapter)) {
        int v = 0;
        if (++c < at->chapter || c > at->end_chapter) continue;
        for (text i = first(chapter), e; i && (e = span(i)); i = after(i)) {
            if (++v, !context && ((c == at->chapter && v < at->verse) || (c == at->end_chapter && at->end_verse && v > at->end_verse))) continue;
            char *shorter = fmt("%s %d:%d", b->abbreviation, c, v), *q = quote(shorter);
            add(&list, fmt("{\"book\":%d,\"chapter\":%d,\"number\":%d,\"lastNumber\":%d,\"short\":%s,\"label\":\"%d:%d\",\"text\":%.*s}",
                           at->book, c, v, v, q, c, v, (int)(e - i), i));
            free(shorter); free(q);
            ++*n;
        }
    }
    return cat(list, dup("]"));
}

/* "요한복음 3:16-18" */
static char *label(Bible *bible, Place *at)
{
    char *s = fmt("%s %d", bible->books[at->book].name, at->chapter);
    if (at->verse) s = cat(s, fmt(":%d", at->verse));
    if (at->end_chapter != at->chapter) s = cat(s, at->verse ? fmt("-%d:%d", at->end_chapter, at->end_verse) : fmt("-%d", at->end_chapter));
    else if (at->end_verse != at->verse) s = cat(s, fmt("-%d", at->end_verse));
    return s;
}

/* The whole reference read, or NULL with the reason. */
static Bible *reference(Bible *bible, text r, Place *at)
{
    return locate(bible, ws(r ? r : ""), 0, at) && !*ws(at->end) ? bible : fail("not a Bible reference");
}

char *fenneza_bible_lookup(Bible *bible, text r)
{
    Place at;
    int n = 0, m = 0;
    if (!reference(bible, r, &at)) return NULL;
    char *found = verses(bible, &at, 0, &n), *around = verses(bible, &at, 1, &m), *name = label(bible, &at), *q = quote(name);
    /* %.0d writes nothing for 0: a verse left out is null */
    char *answer = fmt("{\"book\":%d,\"chapter\":%d,\"verse\":%s%.0d,\"endChapter\":%d,\"endVerse\":%s%.0d,\"label\":%s,"
                       "\"verses\":%s,\"context\":%s,\"attribution\":%s,\"slides\":%d}", at.book, at.chapter,
                       at.verse ? "" : "null", at.verse, at.end_chapter, at.end_verse ? "" : "null", at.end_verse, q,
                       found, around, bible->attribution, n);
    free(found); free(around); free(name); free(q);
    return answer;
}

/* Every verse holding the query's words, the first limit of them listed. */
char *fenneza_bible_search(Bible *bible, text request)
{
    int total = 0, limit = (int)number_at(request, "limit", 100);
    char *query = text_at(request, "query"), *list = dup("[");
    for (int b = 0; b < bible->count && query && *ws(query); b++) {
        int c = 0;
        for (text chapter = first(bible->books[b].chapters); chapter; chapter = after(chapter)) {
            Place at = { b, ++c, 0, 0, 0, NULL };
            at.end_chapter = c;
            int v = 0, n = 0;
            for (text i = first(chapter), e; i && (e = span(i)); i = after(i)) {
                char *words = unquote(i, (int)(e - i));
                ++v;
                if (words && matches(words, query) && total++ < limit) {
                    at.verse = at.end_verse = v;
                    char *one = verses(bible, &at, 0, &n);
                    add(&list, fmt("%.*s", (int)strlen(one) - 2, one + 1));
                    free(one);
                }
                free(words);
            }
        }
    }
    free(query);
    char *answer = fmt("{\"verses\":%s],\"total\":%d}", list, total);
    free(list);
    return answer;
}

/* The passage's verses as slides, its short reference their label (and their last line, showsReference). */
char *fenneza_bible_song(Bible *bible, Library *library, text request)
{
    Place at;
    int n = 0, k = 0, id = 1;
    char *r = text_at(request, "reference"), *folder = text_at(request, "scratch");
    if (!reference(bible, r, &at)) { free(r); free(folder); return NULL; }
    char *found = verses(bible, &at, 0, &n), *slides = dup("["), *name = label(bible, &at), *title = quote(name);
    for (text i = first(found); i; i = after(i)) {
        char *words = text_at(i, "text"), *shorter = text_at(i, "short");
        char *said = true_at(request, "showsReference") ? fmt("%s\n%s", words, shorter) : dup(words), *one = slide(id++, said);
        put(&one, "label", quote(shorter));
        add(&slides, one);
        free(words); free(shorter); free(said);
    }
    text look = str(request, "template", &k);
    char *song = fmt("{\"title\":%s,\"category\":\"성경\",\"template\":%.*s}", title, k, look), *answer = NULL;
    if (n) answer = file_song(library, song, cat(slides, dup("]")), folder);
    else { free(slides); fail("the passage has no verses"); }
    free(r); free(folder); free(found); free(name); free(title); free(song);
    return answer;
}

/* One page a verse; the page asked, within them. */
char *fenneza_bible_preview(Bible *bible, Library *library, text request)
{
    Place at;
    int n = 0;
    char *r = text_at(request, "reference");
    Bible *known = reference(bible, r, &at);
    free(r);
    if (!known) return NULL;
    free(verses(bible, &at, 0, &n));
    int page = (int)number_at(request, "page", 0);
    return n ? fmt("{\"count\":%d,\"page\":%d,\"scene\":{}}", n, page < 0 ? 0 : page < n ? page : n - 1) : fail("the passage has no verses");
}

/* The references a text names, each by its label, in the order they come. */
char *fenneza_bible_spoken(text words)
{
    Place at;
    char *found = dup("[");
    for (text p = words; p && *p; ) {
        if (locate(&heard, p, 1, &at)) {
            char *name = label(&heard, &at), *q = quote(name);
            add(&found, fmt("{\"label\":%s}", q));
            free(name); free(q);
            p = at.end;
        } else do p++; while ((*p & 0xC0) == 0x80);
    }
    return cat(dup("{\"references\":"), cat(found, dup("]}")));
}
