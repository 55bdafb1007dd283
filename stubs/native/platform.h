/* Shared by the native stand-ins: reads the simulated machine from platform.xml, which the build copies
   beside these libraries (or from the file PERFTUNE_PLATFORM names, as the managed stand-ins do). A small scanner for the flat <section><item attr="value" .../></section> form
   the native sections use; XML comments are ignored. Also a name comparison the Windows stand-ins share. */
#ifndef PLATFORM_H
#define PLATFORM_H

#include <stddef.h>
#include <stdint.h>

/* Loads the file named by the PERFTUNE_PLATFORM environment variable, else platform.xml from the directory of
   the library holding `self` (comments blanked); NULL on failure.
   The caller frees the buffer. */
char *platform_load(const void *self);

/* Loads the board's non-volatile store of BIOS settings, the file beside the description with .nvram.xml in place of
   its extension (written by the BIOS stand-in); NULL when there is none. */
char *platform_load_nvram(const void *self);

/* Finds the next start tag <tag ...> at or after *cursor inside <section>...</section> of xml.
   On success returns the tag's text and sets *tag_end to its '>' and *cursor past it. */
const char *platform_next(const char *xml, const char *section, const char *tag, const char **cursor, const char **tag_end);

/* The text of attribute `name` of the tag [tag, tag_end), up to its closing quote; NULL if absent. */
const char *platform_text(const char *tag, const char *tag_end, const char *name);

/* Reads attribute `name` of the tag [tag, tag_end) as an unsigned number (decimal or 0x hex); `fallback` if absent. */
unsigned long long platform_attr(const char *tag, const char *tag_end, const char *name, unsigned long long fallback);

/* Compares a UTF-16 name with an ASCII one, ignoring case as Windows does for device and privilege names. */
int platform_name_is(const uint16_t *name, const char *ascii);

#endif
