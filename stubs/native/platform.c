/* Shared by the native stand-ins: reads the simulated machine from platform.xml (see platform.h). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "platform.h"

/* The path of the description in use, with `suffix` in place of its extension (NULL: as it is). */
static int platform_path(const void *self, const char *suffix, char *path, size_t size)
{
    Dl_info info;
    const char *slash, *dot;

    if (getenv("PERFTUNE_PLATFORM") != NULL && *getenv("PERFTUNE_PLATFORM") != '\0')
        snprintf(path, size, "%s", getenv("PERFTUNE_PLATFORM"));
    else if (!dladdr(self, &info) || info.dli_fname == NULL)
        return 0;
    else if ((slash = strrchr(info.dli_fname, '/')) == NULL)
        snprintf(path, size, "platform.xml");
    else
        snprintf(path, size, "%.*s/platform.xml", (int)(slash - info.dli_fname), info.dli_fname);
    if (suffix != NULL) {
        slash = strrchr(path, '/');
        dot = strrchr(path, '.');
        if (dot != NULL && (slash == NULL || dot > slash))
            path[dot - path] = '\0';
        snprintf(path + strlen(path), size - strlen(path), "%s", suffix);
    }
    return 1;
}

static char *load_file(const void *self, const char *suffix)
{
    char path[4096];
    FILE *f;
    long size;
    char *xml, *c, *e;

    if (!platform_path(self, suffix, path, sizeof path))
        return NULL;
    f = fopen(path, "rb");
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    xml = malloc(size + 1);
    if (xml == NULL || fread(xml, 1, size, f) != (size_t)size) {
        free(xml);
        fclose(f);
        return NULL;
    }
    fclose(f);
    xml[size] = '\0';

    for (c = strstr(xml, "<!--"); c != NULL; c = strstr(c, "<!--")) {
        e = strstr(c, "-->");
        e = e == NULL ? xml + size : e + 3;
        memset(c, ' ', e - c);
        c = e;
    }
    return xml;
}

char *platform_load(const void *self)
{
    return load_file(self, NULL);
}

char *platform_load_nvram(const void *self)
{
    return load_file(self, ".nvram.xml");
}

/* Start of "<name" followed by a delimiter, at or after p; NULL if none. */
static const char *find_tag(const char *p, const char *name)
{
    size_t n = strlen(name);
    while ((p = strchr(p, '<')) != NULL) {
        if (strncmp(p + 1, name, n) == 0 && strchr(" \t\r\n/>", p[1 + n]) != NULL)
            return p;
        p++;
    }
    return NULL;
}

const char *platform_next(const char *xml, const char *section, const char *tag, const char **cursor, const char **tag_end)
{
    char close[64];
    const char *start, *end, *t, *gt;

    start = find_tag(xml, section);
    if (start == NULL)
        return NULL;
    snprintf(close, sizeof close, "/%s", section);
    end = find_tag(start, close);
    if (*cursor == NULL || *cursor < start)
        *cursor = start;
    t = find_tag(*cursor, tag);
    if (t == NULL || (end != NULL && t > end))
        return NULL;
    gt = strchr(t, '>');
    if (gt == NULL)
        return NULL;
    *tag_end = gt;
    *cursor = gt + 1;
    return t;
}

const char *platform_text(const char *tag, const char *tag_end, const char *name)
{
    size_t n = strlen(name);
    const char *p = tag;
    while ((p = strstr(p, name)) != NULL && p < tag_end) {
        if ((p[-1] == ' ' || p[-1] == '\t' || p[-1] == '\n' || p[-1] == '\r') && p[n] == '=' && p[n + 1] == '"')
            return p + n + 2;
        p += n;
    }
    return NULL;
}

unsigned long long platform_attr(const char *tag, const char *tag_end, const char *name, unsigned long long fallback)
{
    const char *text = platform_text(tag, tag_end, name);
    return text == NULL ? fallback : strtoull(text, NULL, 0);
}

int platform_name_is(const uint16_t *name, const char *ascii)
{
    for (; *ascii; name++, ascii++) {
        uint16_t a = *name, b = (unsigned char)*ascii;
        if (a >= 'a' && a <= 'z') a -= 32;
        if (b >= 'a' && b <= 'z') b -= 32;
        if (a != b)
            return 0;
    }
    return *name == 0;
}
