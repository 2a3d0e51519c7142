/*
 * Stand-in for evvirio.dll, the usage-tracking library that comes with the product's
 * installation and cannot be had. It uploads nothing: trackEvent2 writes the event as one line
 * to standard error. Only the functions that EvvirioWapper calls are exported, with the
 * signatures of its DllImports (UTF-16 strings, an int for each BOOL).
 */
#include <stdio.h>

#ifdef _WIN32
#define EVVIRIO_API __declspec(dllexport)
#define EVVIRIO_CALL __stdcall
#else
#define EVVIRIO_API
#define EVVIRIO_CALL
#endif

/* A UTF-16 string, as CharSet.Unicode and BSTRs pass it. */
typedef const unsigned short *utf16;

/* One key and value, both BSTRs, as EvvirioWapper's ParamPair lays them out. */
typedef struct
{
    utf16 Key;
    utf16 Value;
} ParamPair;

/* Writes a UTF-16 string to standard error as UTF-8; a null string writes nothing. */
static void write_utf16(utf16 text)
{
    unsigned long code;

    while (text != NULL && *text != 0)
    {
        code = *text++;
        if (code >= 0xD800 && code < 0xDC00 && *text >= 0xDC00 && *text < 0xE000)
        {
            code = 0x10000 + ((code - 0xD800) << 10) + (*text++ - 0xDC00);
        }
        if (code < 0x80)
        {
            fputc((int)code, stderr);
        }
        else if (code < 0x800)
        {
            fputc((int)(0xC0 | (code >> 6)), stderr);
            fputc((int)(0x80 | (code & 0x3F)), stderr);
        }
        else if (code < 0x10000)
        {
            fputc((int)(0xE0 | (code >> 12)), stderr);
            fputc((int)(0x80 | ((code >> 6) & 0x3F)), stderr);
            fputc((int)(0x80 | (code & 0x3F)), stderr);
        }
        else
        {
            fputc((int)(0xF0 | (code >> 18)), stderr);
            fputc((int)(0x80 | ((code >> 12) & 0x3F)), stderr);
            fputc((int)(0x80 | ((code >> 6) & 0x3F)), stderr);
            fputc((int)(0x80 | (code & 0x3F)), stderr);
        }
    }
}

/* Writes " name=value" to standard error. */
static void write_field(const char *name, utf16 value)
{
    fprintf(stderr, " %s=", name);
    write_utf16(value);
}

EVVIRIO_API int EVVIRIO_CALL initialize2(void *hWnd, const void *config)
{
    (void)hWnd;
    (void)config;
    return 0;
}

EVVIRIO_API int EVVIRIO_CALL trackEvent2(utf16 sCategory, utf16 sAction, utf16 sLabel, int iValue, int iPairCount, const ParamPair *pPairs)
{
    int i;

    fprintf(stderr, "evvirio:");
    write_field("category", sCategory);
    write_field("action", sAction);
    write_field("label", sLabel);
    fprintf(stderr, " value=%d", iValue);
    for (i = 0; i < iPairCount; i++)
    {
        fputc(' ', stderr);
        write_utf16(pPairs[i].Key);
        fputc('=', stderr);
        write_utf16(pPairs[i].Value);
    }
    fputc('\n', stderr);
    fflush(stderr);
    return 0;
}

EVVIRIO_API int EVVIRIO_CALL finish(int sync)
{
    (void)sync;
    return 0;
}
