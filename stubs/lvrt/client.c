/* Stand-in for the native runtime engine (lvrt): its client part. It is not the real engine.
 * - the client (InitLVClient / WaitLVClientReady / UninitLVClient) with its main thread, which
 *   runs the procedures posted to it and, between them, pumps the host's message queue through
 *   the pump the host registered (as a real main thread pumps the platform's messages);
 * - language and shared-error-file settings, the DLL whitelist and SetThreadUILanguage;
 * - the global log-entry callbacks, to which the engine sends its own entries. */
#include "lvrt.h"

#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*PostedUserProc)(void *, void *, void *, void *);
typedef void (*LogEntryCallback)(const char *file, int line, const char *rcsid, int level, int uid, const char *message);
typedef void (*MessagePump)(void);

#define MAX_LOG_CALLBACKS 8
#define MAX_WHITELIST 64
#define MAX_POSTED 256

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_wake = PTHREAD_COND_INITIALIZER;

static struct { LogEntryCallback callback; int minimumLevel; } g_logCallbacks[MAX_LOG_CALLBACKS];

static pthread_t g_mainThread;
static int g_mainThreadRunning;
static int g_stopRequested;
static MessagePump g_pump;
static PostedUserProc g_posted[MAX_POSTED];
static int g_postedHead, g_postedCount;

static char g_language[64] = "English";
static int g_useSharedErrorFiles;
static char *g_whitelist[MAX_WHITELIST];
static int g_whitelistCount;

void lvrt_log(int level, const char *file, int line, int uid, const char *format, ...)
{
    char message[1024];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);

    LogEntryCallback targets[MAX_LOG_CALLBACKS];
    int count = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_LOG_CALLBACKS; ++i) {
        if (g_logCallbacks[i].callback && level >= g_logCallbacks[i].minimumLevel) {
            targets[count++] = g_logCallbacks[i].callback;
        }
    }
    pthread_mutex_unlock(&g_lock);
    const char *name = strrchr(file, '/');
    for (int i = 0; i < count; ++i) {
        targets[i](name ? name + 1 : file, line, "lvrt stand-in", level, uid, message);
    }
}

LVRT_EXPORT void NCGRegisterGlobalLogEntryCallback(int minimumLevel, LogEntryCallback callback)
{
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_LOG_CALLBACKS; ++i) {
        if (!g_logCallbacks[i].callback) {
            g_logCallbacks[i].callback = callback;
            g_logCallbacks[i].minimumLevel = minimumLevel;
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
}

LVRT_EXPORT void NCGUnregisterGlobalLogEntryCallback(LogEntryCallback callback)
{
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_LOG_CALLBACKS; ++i) {
        if (g_logCallbacks[i].callback == callback) {
            g_logCallbacks[i].callback = NULL;
        }
    }
    pthread_mutex_unlock(&g_lock);
}

int lvrt_on_main_thread(void)
{
    return g_mainThreadRunning && pthread_equal(pthread_self(), g_mainThread);
}

static void *MainThread(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&g_lock);
    for (;;) {
        while (g_postedCount == 0 && !g_stopRequested) {
            if (g_pump) {
                /* The host's queue has no way to wake this thread, so it is pumped often. */
                MessagePump pump = g_pump;
                pthread_mutex_unlock(&g_lock);
                pump();
                pthread_mutex_lock(&g_lock);
                if (g_postedCount || g_stopRequested) {
                    break;
                }
                struct timespec until;
                clock_gettime(CLOCK_REALTIME, &until);
                until.tv_nsec += 1000000;
                if (until.tv_nsec >= 1000000000) {
                    until.tv_sec += 1;
                    until.tv_nsec -= 1000000000;
                }
                pthread_cond_timedwait(&g_wake, &g_lock, &until);
            } else {
                pthread_cond_wait(&g_wake, &g_lock);
            }
        }
        if (g_postedCount == 0 && g_stopRequested) {
            break;
        }
        PostedUserProc proc = g_posted[g_postedHead];
        g_postedHead = (g_postedHead + 1) % MAX_POSTED;
        --g_postedCount;
        pthread_mutex_unlock(&g_lock);
        proc(NULL, NULL, NULL, NULL);
        pthread_mutex_lock(&g_lock);
    }
    g_mainThreadRunning = 0;
    pthread_cond_broadcast(&g_wake);
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

LVRT_EXPORT MgErr InitLVClient(void **client, int kind, const char *language)
{
    if (!client) {
        return mgArgErr;
    }
    pthread_mutex_lock(&g_lock);
    if (language && *language) {
        snprintf(g_language, sizeof g_language, "%s", language);
    }
    if (!g_mainThreadRunning) {
        g_stopRequested = 0;
        if (pthread_create(&g_mainThread, NULL, MainThread, NULL) != 0) {
            pthread_mutex_unlock(&g_lock);
            return mFullErr;
        }
        g_mainThreadRunning = 1;
    }
    *client = &g_mainThread;
    pthread_mutex_unlock(&g_lock);
    LVRT_LOG(kLogWarning, 1, "client started: kind %d, language %s", kind, g_language);
    return mgNoErr;
}

LVRT_EXPORT MgErr WaitLVClientReady(void *client)
{
    return client == &g_mainThread && g_mainThreadRunning ? mgNoErr : mgArgErr;
}

LVRT_EXPORT MgErr UninitLVClient(void *client)
{
    if (client != &g_mainThread) {
        return mgArgErr;
    }
    pthread_mutex_lock(&g_lock);
    int running = g_mainThreadRunning;
    g_stopRequested = 1;
    pthread_cond_broadcast(&g_wake);
    pthread_mutex_unlock(&g_lock);
    if (running && !lvrt_on_main_thread()) {
        pthread_join(g_mainThread, NULL);
    }
    return mgNoErr;
}

LVRT_EXPORT void NCGLVPostUserProcess(PostedUserProc proc)
{
    if (!proc) {
        return;
    }
    pthread_mutex_lock(&g_lock);
    if (g_postedCount < MAX_POSTED) {
        g_posted[(g_postedHead + g_postedCount) % MAX_POSTED] = proc;
        ++g_postedCount;
        pthread_cond_broadcast(&g_wake);
        pthread_mutex_unlock(&g_lock);
    } else {
        pthread_mutex_unlock(&g_lock);
        LVRT_LOG(kLogAbort, 2, "posted procedure dropped: the main thread's queue is full");
    }
}

LVRT_EXPORT int NCGIsStartUpThread(void)
{
    return lvrt_on_main_thread();
}

LVRT_EXPORT void NCGSetLanguage(const char *language)
{
    pthread_mutex_lock(&g_lock);
    snprintf(g_language, sizeof g_language, "%s", language ? language : "");
    pthread_mutex_unlock(&g_lock);
}

LVRT_EXPORT void NCGSetUseSharedErrorFiles(int useSharedErrorFiles)
{
    g_useSharedErrorFiles = useSharedErrorFiles != 0;
}

/* Windows' SetThreadUILanguage, reached through the library's dllmap: it records the language
 * identifier and tells the log which thread it was set on. */
LVRT_EXPORT uint16_t SetThreadUILanguage(uint16_t languageId)
{
    LVRT_LOG(kLogWarning, 3, "thread UI language 0x%04x set on %s", languageId,
             lvrt_on_main_thread() ? "the main thread" : "another thread");
    return languageId;
}

static void LogWhitelist(const char *what)
{
    char list[2048] = "";
    size_t used = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < g_whitelistCount && used < sizeof list; ++i) {
        used += snprintf(list + used, sizeof list - used, "%s%s", i ? ", " : "", g_whitelist[i]);
    }
    int count = g_whitelistCount;
    pthread_mutex_unlock(&g_lock);
    LVRT_LOG(kLogWarning, 4, "whitelist %s: %d held [%s]", what, count, list);
}

LVRT_EXPORT void NCGAddWhitelistedExternalLib(const char *libName, const char *password)
{
    (void)password;
    if (!libName) {
        return;
    }
    pthread_mutex_lock(&g_lock);
    if (g_whitelistCount < MAX_WHITELIST) {
        g_whitelist[g_whitelistCount++] = strdup(libName);
    }
    pthread_mutex_unlock(&g_lock);
    LogWhitelist("added");
}

LVRT_EXPORT void NCGResetWhitelistedExternalLibs(const char *password)
{
    (void)password;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < g_whitelistCount; ++i) {
        free(g_whitelist[i]);
    }
    g_whitelistCount = 0;
    pthread_mutex_unlock(&g_lock);
    LogWhitelist("reset");
}

/* Host side: the host hands in the function that pumps its queue on the calling thread. */
LVRT_EXPORT void LVStubSetMainThreadPump(MessagePump pump)
{
    pthread_mutex_lock(&g_lock);
    g_pump = pump;
    pthread_cond_broadcast(&g_wake);
    pthread_mutex_unlock(&g_lock);
}

/* Host side: makes the engine write a log entry, as its own code does when something happens. */
LVRT_EXPORT void LVStubLog(int level, int uid, const char *message)
{
    LVRT_LOG(level, uid, "%s", message ? message : "");
}
