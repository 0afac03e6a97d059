/* Stand-in for cfsupport.dll, the native keyword matcher of the transport agent's content filtering
 * (004 ScanSettings.cs, DllImport "cfsupport.dll", Cdecl, UTF-16 strings).
 * A keyword list (keywords separated by one separator character) is compiled into a reference-counted object;
 * text is matched against it case-insensitively, and the first keyword found in the text is returned. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <wctype.h>
#include <locale.h>

typedef uint16_t utf16;

typedef struct
{
    int refs;
    int count;
    utf16 **keywords;   /* folded to lower case, for matching */
    utf16 **originals;  /* as given, for the result */
    int *lengths;
} compiled_keywords;

static locale_t fold_locale(void)
{
    static locale_t loc = (locale_t)0;
    if (loc == (locale_t)0)
        loc = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0);
    return loc;
}

static utf16 fold(utf16 c)
{
    locale_t loc = fold_locale();
    if (c >= 0xD800 && c <= 0xDFFF)
        return c;
    return (utf16)(loc != (locale_t)0 ? towlower_l((wint_t)c, loc) : towlower((wint_t)c));
}

static int is_space(utf16 c)
{
    return c == ' ' || c == '\t' || c == '\r' || c == '\n';
}

static utf16 *copy_range(const utf16 *s, int len, int folded)
{
    utf16 *r = (utf16 *)malloc((len + 1) * sizeof(utf16));
    int i;
    for (i = 0; i < len; i++)
        r[i] = folded ? fold(s[i]) : s[i];
    r[len] = 0;
    return r;
}

void *ContentFiltering_Compile(const utf16 *keywords, utf16 separator)
{
    compiled_keywords *ck;
    const utf16 *p, *start;
    int n = 0, capacity = 8;

    if (keywords == NULL)
        return NULL;
    ck = (compiled_keywords *)calloc(1, sizeof(compiled_keywords));
    ck->refs = 1;
    ck->keywords = (utf16 **)malloc(capacity * sizeof(utf16 *));
    ck->originals = (utf16 **)malloc(capacity * sizeof(utf16 *));
    ck->lengths = (int *)malloc(capacity * sizeof(int));

    for (start = p = keywords; ; p++)
    {
        if (*p == separator || *p == 0)
        {
            const utf16 *b = start, *e = p;
            while (b < e && is_space(*b))
                b++;
            while (e > b && is_space(e[-1]))
                e--;
            if (e > b)
            {
                if (n == capacity)
                {
                    capacity *= 2;
                    ck->keywords = (utf16 **)realloc(ck->keywords, capacity * sizeof(utf16 *));
                    ck->originals = (utf16 **)realloc(ck->originals, capacity * sizeof(utf16 *));
                    ck->lengths = (int *)realloc(ck->lengths, capacity * sizeof(int));
                }
                ck->keywords[n] = copy_range(b, (int)(e - b), 1);
                ck->originals[n] = copy_range(b, (int)(e - b), 0);
                ck->lengths[n] = (int)(e - b);
                n++;
            }
            if (*p == 0)
                break;
            start = p + 1;
        }
    }
    ck->count = n;
    return ck;
}

void ContentFiltering_AddRef(void *compiledKeywords)
{
    if (compiledKeywords != NULL)
        ((compiled_keywords *)compiledKeywords)->refs++;
}

void ContentFiltering_Release(void *compiledKeywords)
{
    compiled_keywords *ck = (compiled_keywords *)compiledKeywords;
    int i;
    if (ck == NULL || --ck->refs > 0)
        return;
    for (i = 0; i < ck->count; i++)
    {
        free(ck->keywords[i]);
        free(ck->originals[i]);
    }
    free(ck->keywords);
    free(ck->originals);
    free(ck->lengths);
    free(ck);
}

/* index of the first keyword found in text, or -1 */
static int find_keyword(const compiled_keywords *ck, const utf16 *text, int textLength)
{
    int pos, k, i;
    if (ck == NULL || text == NULL)
        return -1;
    for (pos = 0; pos < textLength; pos++)
    {
        for (k = 0; k < ck->count; k++)
        {
            int len = ck->lengths[k];
            if (len > textLength - pos)
                continue;
            for (i = 0; i < len && fold(text[pos + i]) == ck->keywords[k][i]; i++)
                ;
            if (i == len)
                return k;
        }
    }
    return -1;
}

int ContentFiltering_Match(void *compiledKeywords, const utf16 *text, int textLength)
{
    return find_keyword((const compiled_keywords *)compiledKeywords, text, textLength) >= 0;
}

int ContentFiltering_MatchWithResult(void *compiledKeywords, const utf16 *text, int textLength,
                                     utf16 *resBuffer, uint32_t resBufferLeng)
{
    const compiled_keywords *ck = (const compiled_keywords *)compiledKeywords;
    int k = find_keyword(ck, text, textLength);
    if (k < 0)
        return 0;
    if (resBuffer != NULL && resBufferLeng > 0)
    {
        uint32_t len = (uint32_t)ck->lengths[k];
        if (len > resBufferLeng - 1)
            len = resBufferLeng - 1;
        memcpy(resBuffer, ck->originals[k], len * sizeof(utf16));
        resBuffer[len] = 0;
    }
    return 1;
}
