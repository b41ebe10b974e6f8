/*
 * Stand-in for the maker's a2limport library: reads the MEASUREMENT blocks
 * of an A2L file and returns them as a JSON array of signal records (after a
 * summary record), the way A2LTranslator expects. Every block that cannot be
 * read is skipped and reported as one line in the log file.
 *
 * Build: gcc -shared -fPIC -O2 -o liba2limport.so stubs/native/a2limport.c -lcjson
 * (Mono resolves DllImport("a2limport.dll") to liba2limport.so, not a2limport.so.)
 */
#define _POSIX_C_SOURCE 200809L
#include <cjson/cJSON.h>
#include <errno.h>
#include <locale.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { T_EOF, T_WORD, T_STRING };

/* Position in the A2L text; tok holds the last token read. */
struct lexer {
    const char *p;
    int line;
    char *tok;
    size_t cap;
};

static void tok_put(struct lexer *lx, size_t i, char c)
{
    if (i + 1 >= lx->cap) {
        char *t = realloc(lx->tok, lx->cap = (i + 1) * 2 + 64);
        if (!t)
            abort();    /* nothing sensible to return half-way through */
        lx->tok = t;
    }
    lx->tok[i] = c;
}

/* Skips blanks and C/C++ comments, then reads one word or quoted string. */
static int next(struct lexer *lx)
{
    const char *p = lx->p;
    size_t n = 0;
    for (;;) {
        if (*p == '\n')
            lx->line++;
        if (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') {
            p++;
        } else if (p[0] == '/' && p[1] == '*') {
            for (p += 2; *p && !(p[0] == '*' && p[1] == '/'); p++)
                lx->line += *p == '\n';
            p += *p ? 2 : 0;
        } else if (p[0] == '/' && p[1] == '/') {
            while (*p && *p != '\n')
                p++;
        } else {
            break;
        }
    }
    int type = T_WORD;
    if (*p == '\0') {
        type = T_EOF;
    } else if (*p == '"') {
        /* \" and \\ are the escapes that matter for finding the string's end. */
        type = T_STRING;
        for (p++; *p && *p != '"'; p++) {
            if (*p == '\\' && (p[1] == '"' || p[1] == '\\'))
                p++;
            lx->line += *p == '\n';
            tok_put(lx, n++, *p);
        }
        p += *p ? 1 : 0;
    } else {
        while (*p && !strchr(" \t\r\n\"", *p))
            tok_put(lx, n++, *p++);
    }
    tok_put(lx, n, '\0');
    lx->p = p;
    return type;
}

static int is_word(struct lexer *lx, int type, const char *w)
{
    return type == T_WORD && strcmp(lx->tok, w) == 0;
}

static int parse_limit(const char *s, double *v)
{
    char *end;
    *v = strtod(s, &end);
    return end != s && *end == '\0';
}

/* Called after "/begin MEASUREMENT"; returns a record or NULL with *why set.
 * Always leaves the lexer after the block's "/end MEASUREMENT" (or before the
 * next "/begin MEASUREMENT" when the end is missing), so one bad block does
 * not swallow the next. */
static cJSON *read_measurement(struct lexer *lx, char **name, const char **why)
{
    static const char *field[8] = {
        "missing or invalid name", "missing or invalid long identifier",
        "missing or invalid datatype", "missing or invalid conversion",
        "missing or invalid resolution", "missing or invalid accuracy",
        "missing or invalid lower limit", "missing or invalid upper limit"};
    char *desc = NULL;
    double lower = 0, upper = 0;
    *why = NULL;
    for (int i = 0; i < 8 && !*why; i++) {
        struct lexer save = *lx;
        int t = next(lx);
        if (t == T_EOF || is_word(lx, t, "/begin") || is_word(lx, t, "/end")) {
            lx->p = save.p;     /* let the end search below see this token */
            lx->line = save.line;
            *why = field[i];
        } else if ((i == 1) != (t == T_STRING)) {
            *why = field[i];
        } else if (i == 0) {
            *name = strdup(lx->tok);
        } else if (i == 1) {
            desc = strdup(lx->tok);
        } else if (i == 6 && !parse_limit(lx->tok, &lower)) {
            *why = field[i];
        } else if (i == 7 && !parse_limit(lx->tok, &upper)) {
            *why = field[i];
        }
    }
    for (;;) {
        const char *before = lx->p;
        int line = lx->line, t = next(lx);
        if (t == T_EOF) {
            *why = *why ? *why : "missing /end MEASUREMENT";
            break;
        }
        int is_end = is_word(lx, t, "/end"), is_begin = is_word(lx, t, "/begin");
        if (!is_end && !is_begin)
            continue;
        t = next(lx);
        if (is_end && is_word(lx, t, "MEASUREMENT"))
            break;
        if (is_begin && is_word(lx, t, "MEASUREMENT")) {
            lx->p = before;
            lx->line = line;
            *why = *why ? *why : "missing /end MEASUREMENT";
            break;
        }
    }
    cJSON *rec = NULL;
    if (!*why && (rec = cJSON_CreateObject())) {
        cJSON_AddStringToObject(rec, "id", *name);
        cJSON_AddStringToObject(rec, "name", *name);
        cJSON_AddStringToObject(rec, "description", desc);
        cJSON_AddNumberToObject(rec, "db_min", lower);
        cJSON_AddNumberToObject(rec, "db_max", upper);
        cJSON_AddStringToObject(rec, "category", "source/seldavik_cx23r/can");
        cJSON_AddStringToObject(rec, "data_type", "message_float64");
    } else if (!*why) {
        *why = "out of memory";
    }
    free(desc);
    return rec;
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    size_t len = 0, cap = 0, got;
    if (!f)
        return NULL;
    do {
        if (len + 4096 + 1 > cap) {
            char *b = realloc(buf, cap = (len + 4096 + 1) * 2);
            if (!b) {
                free(buf);
                fclose(f);
                return NULL;
            }
            buf = b;
        }
        len += got = fread(buf + len, 1, cap - len - 1, f);
    } while (got > 0);
    buf[len] = '\0';
    fclose(f);
    return buf;
}

static char *import(const char *name, const char *stem, const char *a2l, const char *log_name)
{
    FILE *log = fopen(log_name, "w");   /* every line in it counts as a warning */
    cJSON *arr = cJSON_CreateArray(), *sum = cJSON_CreateObject();
    name = name ? name : "";
    stem = stem ? stem : "";
    cJSON_AddStringToObject(sum, "category", "summary");
    cJSON_AddStringToObject(sum, "id", "summary");
    cJSON_AddStringToObject(sum, "database", "a2l");
    cJSON_AddStringToObject(sum, "test_name", stem);
    cJSON_AddStringToObject(sum, "test_title", stem);
    cJSON_AddItemToArray(arr, sum);

    char *text = read_file(a2l);
    if (!text && log)
        fprintf(log, "%s: cannot read A2L file: %s\n", name, strerror(errno));
    struct lexer lx = {text, 1, NULL, 0};
    int t;
    while (text && (t = next(&lx)) != T_EOF) {
        if (!is_word(&lx, t, "/begin"))
            continue;
        int line = lx.line;
        if (!is_word(&lx, next(&lx), "MEASUREMENT"))
            continue;
        char *mname = NULL;
        const char *why;
        cJSON *rec = read_measurement(&lx, &mname, &why);
        if (rec)
            cJSON_AddItemToArray(arr, rec);
        else if (log)
            fprintf(log, "%s line %d: MEASUREMENT %s skipped: %s\n",
                    name, line, mname ? mname : "(unnamed)", why);
        free(mname);
    }
    free(lx.tok);
    free(text);
    if (log)
        fclose(log);
    char *out = cJSON_PrintUnformatted(arr);
    cJSON_Delete(arr);
    return out ? out : strdup("[]");
}

char *a2limport_import(const char *name, const char *stem, const char *a2l_filename,
                       const char *log_filename)
{
    /* Limits must parse with '.' whatever locale the host process set. */
    locale_t c_loc = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    locale_t old = c_loc ? uselocale(c_loc) : (locale_t)0;
    char *result = import(name, stem, a2l_filename, log_filename);
    if (c_loc) {
        uselocale(old);
        freelocale(c_loc);
    }
    return result;
}
