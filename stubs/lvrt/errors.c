/* Stand-in for the native runtime engine (lvrt): its error part. It is not the real engine.
 * - the error table: a description for each code the library treats specially (memory full, stack
 *   overflow, recursive call, call chain too deep, a library function that overwrote memory) and
 *   for a few general ones; GGetOneErrorCode answers from it;
 * - the explanation of an error (NCGGetFormattedDescription, and the details dialog of vi.c):
 *   where it happened and why, with the runs of the explanation to show in bold.
 * Conventions (the managed side relies on them):
 * - GGetOneErrorCode hands back the description as a string handle (DSNewHandle: an int32 byte
 *   count followed by the text, no terminator) that the caller disposes with DSDisposeHandle;
 *   for an unknown code it answers 0 and NULL;
 * - NCGGetFormattedDescription hands back its texts and bold arrays as malloc blocks that the
 *   library's marshaler takes over, as its out parameters declare (Mono's marshaler frees the
 *   texts, with free(); it leaves the two arrays, eight bytes per bold run and explanation);
 * - a source may carry the engine's tags: the text before "<err>" or "<append>" (any case) is the
 *   location; text after "<err>" replaces the table's description, text after "<append>" follows
 *   it on a line of its own. */
#include "lvrt.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LOG_UID 900

static const struct {
    int32_t code;
    const char *description;
} g_errors[] = {
    { 1, "Error in calling arguments." },
    { 2, "Not enough memory to complete this operation." },
    { 4, "End of file encountered." },
    { 7, "File not found." },
    { 8, "Permission denied." },
    { 42, "An unknown or unexpected error occurred." },
    { 53, "The requested operation is not supported." },
    { 56, "The operation timed out." },
    { 57, "Busy with a previous operation." },
    { 123, "Timed out while attempting to complete an operation." },
    { 125, "Stack overflow." },
    { 1003, "The VI is broken and cannot run." },
    { 1042, "A VI that is not reentrant called itself." },
    { 1516, "A library function overwrote memory of the engine." },
    { 1529, "The VI call chain is deeper than the configured limit." },
};

const char *lvrt_error_description(int32_t code)
{
    for (size_t i = 0; i < sizeof g_errors / sizeof g_errors[0]; i++) {
        if (g_errors[i].code == code) {
            return g_errors[i].description;
        }
    }
    return NULL;
}

/* Looks the code up; 1 and a new string handle (the caller's) when found, 0 and NULL when not. */
LVRT_EXPORT uint8_t GGetOneErrorCode(int32_t code, UHandle *text)
{
    const char *description = lvrt_error_description(code);
    *text = NULL;
    if (!description) {
        return 0;
    }
    int32_t length = (int32_t)strlen(description);
    UHandle handle = DSNewHandle(sizeof length + (size_t)length);
    if (!handle) {
        return 0;
    }
    memcpy(*handle, &length, sizeof length);
    memcpy((char *)*handle + sizeof length, description, (size_t)length);
    *text = handle;
    return 1;
}

/* Length in UTF-16 code units (as the managed side indexes text) of UTF-8 bytes. */
static int32_t text_units(const char *text, size_t bytes)
{
    int32_t units = 0;
    for (size_t i = 0; i < bytes; i++) {
        unsigned char byte = (unsigned char)text[i];
        units += (byte & 0xC0) != 0x80;
        units += byte >= 0xF0; /* outside the basic plane: a surrogate pair */
    }
    return units;
}

/* Where the tag first occurs in source (any case), or NULL. */
static const char *find_tag(const char *source, const char *tag)
{
    size_t length = strlen(tag);
    for (const char *at = source; *at; at++) {
        if (!strncasecmp(at, tag, length)) {
            return at;
        }
    }
    return NULL;
}

static char *copy_text(const char *text, size_t length)
{
    char *copy = malloc(length + 1);
    if (copy) {
        memcpy(copy, text, length);
        copy[length] = '\0';
    }
    return copy;
}

MgErr lvrt_format_error(int status, int32_t code, const char *source, char **sourceOut, char **details,
                        int32_t **boldStart, int32_t **boldLengths, int32_t *boldCount)
{
    *sourceOut = *details = NULL;
    *boldStart = *boldLengths = NULL;
    *boldCount = 0;
    if (!source) {
        source = "";
    }
    const char *err = find_tag(source, "<err>"), *append = find_tag(source, "<append>");
    const char *tag = err ? err : append;
    const char *extra = tag ? tag + (err ? strlen("<err>") : strlen("<append>")) : "";
    extra += strspn(extra, "\r\n");
    size_t locationLength = tag ? (size_t)(tag - source) : strlen(source);
    *sourceOut = copy_text(source, locationLength);
    *boldStart = malloc(2 * sizeof(int32_t));
    *boldLengths = malloc(2 * sizeof(int32_t));
    if (!*sourceOut || !*boldStart || !*boldLengths) {
        goto out_of_memory;
    }

    if (!status && code == 0) {
        free(*boldStart);
        free(*boldLengths);
        *boldStart = *boldLengths = NULL;
        *details = copy_text("No error.", strlen("No error."));
        if (!*details) {
            goto out_of_memory;
        }
        return mgNoErr;
    }
    const char *known = lvrt_error_description(code);
    const char *description = err ? extra : known ? known : "No description is known for this code.";
    const char *location = locationLength ? *sourceOut : "an unknown place";
    char heading[64];
    int headingLength = snprintf(heading, sizeof heading, "%s %d occurred at ", status ? "Error" : "Warning", (int)code);
    const char *reasons = "Possible reason(s):";
    size_t length = (size_t)headingLength + strlen(location) + 4 + strlen(reasons) + 2 + strlen(description) +
                    (append && !err ? 1 + strlen(extra) : 0);
    *details = malloc(length + 1);
    if (!*details) {
        goto out_of_memory;
    }
    snprintf(*details, length + 1, "%s%s\n\n%s\n\n%s%s%s", heading, location, reasons, description,
             append && !err ? "\n" : "", append && !err ? extra : "");
    (*boldStart)[0] = 0;
    (*boldLengths)[0] = text_units(heading, (size_t)headingLength - 1); /* without the space before the place */
    (*boldStart)[1] = text_units(*details, (size_t)headingLength + strlen(location) + 2);
    (*boldLengths)[1] = text_units(reasons, strlen(reasons));
    *boldCount = 2;
    return mgNoErr;

out_of_memory:
    free(*sourceOut);
    free(*details);
    free(*boldStart);
    free(*boldLengths);
    *sourceOut = *details = NULL;
    *boldStart = *boldLengths = NULL;
    *boldCount = 0;
    return mFullErr;
}

/* Explains an error (status, code, source): where it happened, the explanation, and the runs of
 * the explanation in bold (starts and lengths, in the managed side's text units). */
LVRT_EXPORT void NCGGetFormattedDescription(uint8_t status, int32_t code, const char *source, int32_t **boldStart,
                                            int32_t **boldLengths, int32_t *boldCount, char **sourceOut, char **details)
{
    if (lvrt_format_error(status != 0, code, source, sourceOut, details, boldStart, boldLengths, boldCount) != mgNoErr) {
        LVRT_LOG(kLogWarning, LOG_UID, "NCGGetFormattedDescription: out of memory");
    }
}
