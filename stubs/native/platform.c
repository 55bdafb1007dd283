/* Shared by the native stand-ins: reads the simulated machine from platform.xml (see platform.h). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "platform.h"

char *platform_load(const void *self)
{
    Dl_info info;
    char path[4096];
    const char *slash;
    FILE *f;
    long size;
    char *xml, *c, *e;

    if (getenv("PERFTUNE_PLATFORM") != NULL && *getenv("PERFTUNE_PLATFORM") != '\0')
        snprintf(path, sizeof path, "%s", getenv("PERFTUNE_PLATFORM"));
    else if (!dladdr(self, &info) || info.dli_fname == NULL)
        return NULL;
    else if ((slash = strrchr(info.dli_fname, '/')) == NULL)
        snprintf(path, sizeof path, "platform.xml");
    else
        snprintf(path, sizeof path, "%.*s/platform.xml", (int)(slash - info.dli_fname), info.dli_fname);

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

unsigned long long platform_attr(const char *tag, const char *tag_end, const char *name, unsigned long long fallback)
{
    size_t n = strlen(name);
    const char *p = tag;
    while ((p = strstr(p, name)) != NULL && p < tag_end) {
        if ((p[-1] == ' ' || p[-1] == '\t' || p[-1] == '\n' || p[-1] == '\r') && p[n] == '=' && p[n + 1] == '"')
            return strtoull(p + n + 2, NULL, 0);
        p += n;
    }
    return fallback;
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
