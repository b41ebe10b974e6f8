/*
 * Stand-in for the maker's libdbcexport: turns the stored CAN setup records
 * (one compact JSON object per line, as written by ExportDbcCommand) back
 * into a DBC file that VectorCanTranslator can import again.
 *
 * Build: gcc -shared -fPIC -O2 -o libdbcexport.so stubs/native/dbcexport.c -lcjson
 */
#define _POSIX_C_SOURCE 200809L
#include <cjson/cJSON.h>
#include <errno.h>
#include <locale.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The caller asks for the count in a separate call right after the export. */
static int last_error_count;

/* Growable text; the warnings end up in it and are handed to the caller. */
struct text {
    char *s;
    size_t len, cap;
};

static void text_add(struct text *t, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (n < 0)
        return;
    size_t need = t->len + (size_t)n + 2;   /* room for a separating newline */
    if (need > t->cap) {
        char *s = realloc(t->s, need * 2);
        if (!s)
            return;
        t->s = s;
        t->cap = need * 2;
    }
    if (t->len > 0)
        t->s[t->len++] = '\n';
    va_start(ap, fmt);
    vsnprintf(t->s + t->len, t->cap - t->len, fmt, ap);
    va_end(ap);
    t->len += (size_t)n;
}

/* Mono frees the returned string with free(), so it must always be malloc'd. */
static char *text_take(struct text *t)
{
    return t->s ? t->s : strdup("");
}

/* One usable signal record and the message id it belongs to. */
struct rec {
    uint32_t id;
    cJSON *json;
};

static double num(const cJSON *obj, const char *key, double def)
{
    const cJSON *item = cJSON_GetObjectItemCaseSensitive(obj, key);
    return cJSON_IsNumber(item) ? item->valuedouble : def;
}

static const char *str(const cJSON *obj, const char *key)
{
    const cJSON *item = cJSON_GetObjectItemCaseSensitive(obj, key);
    return cJSON_IsString(item) ? item->valuestring : NULL;
}

/* Always 17 significant digits: the importer reads numbers with Mono's
 * double.Parse, which misreads some short forms (e.g. "0.061657" comes back
 * one bit off) but reads the 17-digit form back exactly. */
static void put_num(FILE *f, double v)
{
    fprintf(f, "%.17g", v);
}

/* Names and units go into a line that the importer splits with a regex;
 * characters that would break that split are replaced with '_'. */
static void put_clean(FILE *f, const char *s, const char *bad)
{
    for (; *s; s++)
        fputc(strchr(bad, *s) ? '_' : *s, f);
}

static const char *signal_name(const cJSON *j, int std_name)
{
    const char *sig = str(j, "signal_name"), *name = str(j, "name");
    /* An empty name would leave the SG_ line unreadable; treat it as missing. */
    if (sig && !*sig)
        sig = NULL;
    if (name && !*name)
        name = NULL;
    if (std_name)
        return sig ? sig : name;
    return name ? name : sig;
}

/* Checks one parsed line; returns NULL when usable, else the reason. */
static const char *check(const cJSON *j, int std_name, uint32_t *id)
{
    const char *s = str(j, "db_msg_id"), *fmt = str(j, "db_data_format");
    char *end;
    if (!s)
        return "record has no db_msg_id";
    errno = 0;
    unsigned long v = strtoul(s, &end, 16);
    if (end == s || *end || errno || v > UINT32_MAX)
        return "db_msg_id is not a 32-bit hex number";
    *id = (uint32_t)v;
    if (!cJSON_IsNumber(cJSON_GetObjectItemCaseSensitive(j, "db_bit_start")) ||
        !cJSON_IsNumber(cJSON_GetObjectItemCaseSensitive(j, "db_bit_length")))
        return "record has no db_bit_start/db_bit_length";
    if (num(j, "db_bit_start", -1) < 0 || num(j, "db_bit_length", 0) < 1)
        return "db_bit_start/db_bit_length out of range";
    if (!fmt || strlen(fmt) != 4 || !strchr("SUF", fmt[0]) ||
        (strcmp(fmt + 1, "LSB") && strcmp(fmt + 1, "MSB")))
        return "db_data_format is missing or unknown";
    if (!signal_name(j, std_name))
        return "record has no signal name";
    return NULL;
}

static void write_signal(FILE *f, const cJSON *j, int std_name)
{
    const char *fmt = str(j, "db_data_format"), *units = str(j, "db_units");
    const cJSON *mux = cJSON_GetObjectItemCaseSensitive(j, "db_mode_value");

    fputs(" SG_ ", f);
    put_clean(f, signal_name(j, std_name), " \t\r\n");
    if (cJSON_IsTrue(cJSON_GetObjectItemCaseSensitive(j, "db_mode_multiplexor"))) {
        fputs(" M", f);
    } else if (cJSON_IsNumber(mux)) {
        fputs(" m", f);
        put_num(f, mux->valuedouble);
    }
    /* Floats are signed; their real type goes into a SIG_VALTYPE_ line. */
    fprintf(f, " : %.0f|%.0f@%c%c (", num(j, "db_bit_start", 0), num(j, "db_bit_length", 0),
            strcmp(fmt + 1, "LSB") == 0 ? '1' : '0', fmt[0] == 'U' ? '+' : '-');
    put_num(f, num(j, "db_scale", 1));
    fputc(',', f);
    put_num(f, num(j, "db_offset", 0));
    fputs(") [", f);
    put_num(f, num(j, "db_min", 0));
    fputc('|', f);
    put_num(f, num(j, "db_max", 0));
    fputs("] \"", f);
    put_clean(f, units ? units : "", "\"\r\n");
    fputs("\" Vector__XXX\n", f);
}

/* Writes all messages; a message's signals may be spread over the input. */
static int write_dbc(FILE *f, const struct rec *r, size_t n, int std_name)
{
    fputs("VERSION \"\"\n\nBU_:\n", f);
    for (size_t i = 0; i < n; i++) {
        size_t k = 0;
        while (k < i && r[k].id != r[i].id)
            k++;
        if (k < i)
            continue;   /* message already written */
        const char *mname = str(r[i].json, "message_name");
        fprintf(f, "\nBO_ %lu ", (unsigned long)r[i].id);
        if (mname && *mname)
            put_clean(f, mname, " \t\r\n:");
        else
            fprintf(f, "MSG_%08lX", (unsigned long)r[i].id);
        fprintf(f, ": %.0f Vector__XXX\n", num(r[i].json, "db_msg_bytes", 8));
        for (size_t j = i; j < n; j++)
            if (r[j].id == r[i].id)
                write_signal(f, r[j].json, std_name);
    }
    fputc('\n', f);
    for (size_t i = 0; i < n; i++) {
        const char *fmt = str(r[i].json, "db_data_format");
        if (fmt[0] != 'F')
            continue;
        fprintf(f, "SIG_VALTYPE_ %lu ", (unsigned long)r[i].id);
        put_clean(f, signal_name(r[i].json, std_name), " \t\r\n");
        fprintf(f, " : %d;\n", num(r[i].json, "db_bit_length", 0) == 64 ? 2 : 1);
    }
    return ferror(f) ? -1 : 0;
}

static char *export_records(int std_name, const char *in_name, const char *out_name)
{
    struct text warn = {0}, res = {0};
    struct rec *recs = NULL;
    size_t n = 0, cap = 0, buflen = 0;
    char *line = NULL;
    int lineno = 0, warnings = 0;
    FILE *in = fopen(in_name, "r");

    if (!in) {
        text_add(&res, "cannot open %s: %s", in_name, strerror(errno));
        last_error_count = 0;
        return text_take(&res);
    }
    while (getline(&line, &buflen, in) != -1) {
        lineno++;
        if (strspn(line, " \t\r\n") == strlen(line))
            continue;
        cJSON *j = cJSON_ParseWithOpts(line, NULL, 1);
        const char *why = NULL, *cat;
        uint32_t id = 0;
        if (!cJSON_IsObject(j))
            why = "not a valid JSON object";
        else if ((cat = str(j, "category")) && strcmp(cat, "summary") == 0)
            why = "";   /* the summary is expected and carries no signal */
        else
            why = check(j, std_name, &id);
        if (!why && n == cap) {
            struct rec *r = realloc(recs, (cap = cap ? cap * 2 : 64) * sizeof *r);
            if (!r)
                why = "out of memory";
            else
                recs = r;
        }
        if (why) {
            if (*why) {
                text_add(&warn, "line %d: %s", lineno, why);
                warnings++;
            }
            cJSON_Delete(j);
            continue;
        }
        recs[n].id = id;
        recs[n++].json = j;
    }
    free(line);
    fclose(in);

    FILE *out = n ? fopen(out_name, "w") : NULL;
    int failed = !out || write_dbc(out, recs, n, std_name) != 0;
    if (out && fclose(out) != 0)
        failed = 1;
    if (failed) {
        if (n)
            remove(out_name);   /* what was written is no whole DBC file */
        if (n == 0)
            text_add(&res, "nothing to export: no usable signal record in %s", in_name);
        else
            text_add(&res, "cannot write %s", out_name);
        if (warn.s)
            text_add(&res, "%s", warn.s);
        free(warn.s);
        warn = res;
    }
    for (size_t i = 0; i < n; i++)
        cJSON_Delete(recs[i].json);
    free(recs);
    last_error_count = warnings;
    return text_take(&warn);
}

char *dbcexport_export(int std_name, const char *in_file_name, const char *out_file_name)
{
    /* The host may have set a locale with a decimal comma; DBC needs '.'. */
    locale_t c_loc = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    locale_t old = c_loc ? uselocale(c_loc) : (locale_t)0;
    char *result = export_records(std_name, in_file_name, out_file_name);
    if (c_loc) {
        uselocale(old);
        freelocale(c_loc);
    }
    return result;
}

int dbcexport_error_count(void)
{
    return last_error_count;
}
