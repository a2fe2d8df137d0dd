/*
 * Stand-in for the native language and settings database LandaliaDB3_0, which can't be had here.
 * It exports the VB_* functions that src/Language/LandaliaDB.cs imports; strings in and out are
 * BSTRs (a 4-byte byte-length prefix before UTF-16 text, allocated with malloc).
 *
 * Its data is the UTF-8 text file that the environment variable LANDALIADB_DATA names, one record
 * a line, a later record overriding an earlier one:
 *   lang <lcid> <charset code>          a language; the first one is current at the start
 *   text <lcid> <module>#<key>=<text>   a language's text; %1, %2, ... take parameters
 *   conf <module>#<key>=<value>         a setting; VB_SetConfigString appends one
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t *BSTR;

typedef struct Record {
	char kind;             /* 'l', 't' or 'c' */
	int lcid;
	int charset;
	char *module, *key, *value;
	struct Record *next;   /* the list runs from the last record of the file to the first */
} Record;

static Record *records;
static int loaded, current = -1;

static const char *data_file(void)
{
	const char *name = getenv("LANDALIADB_DATA");
	return name ? name : "";
}

static void clear(void)
{
	while (records) {
		Record *r = records;
		records = r->next;
		free(r->module);
		free(r);
	}
}

static void add(char kind, int lcid, int charset, char *entry)
{
	Record *r = calloc(1, sizeof *r);
	char *hash = strchr(entry, '#'), *eq = hash ? strchr(hash, '=') : NULL;
	r->kind = kind;
	r->lcid = lcid;
	r->charset = charset;
	r->module = strdup(entry);
	if (eq) {
		r->module[hash - entry] = 0;
		r->key = r->module + (hash - entry) + 1;
		r->module[eq - entry] = 0;
		r->value = r->module + (eq - entry) + 1;
	}
	r->next = records;
	records = r;
}

static int load(void)
{
	char line[4096];
	int lcid, charset, n;
	FILE *f = fopen(data_file(), "r");
	clear();
	loaded = 1;
	if (!f)
		return 0;
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		if (sscanf(line, "lang %d %d", &lcid, &charset) == 2)
			add('l', lcid, charset, "");
		else if (sscanf(line, "text %d %n", &lcid, &n) == 1 && strchr(line + n, '='))
			add('t', lcid, 0, line + n);
		else if (strncmp(line, "conf ", 5) == 0 && strchr(line, '='))
			add('c', 0, 0, line + 5);
	}
	fclose(f);
	return 1;
}

static Record *find(char kind, int lcid, const char *module, const char *key)
{
	Record *r, *found = NULL;
	if (!loaded)
		load();
	for (r = records; r && !found; r = r->next)
		if (r->kind == kind && (kind == 'c' || r->lcid == lcid) &&
		    (kind == 'l' || (r->key && !strcasecmp(r->module, module) && !strcasecmp(r->key, key))))
			found = r;
	return found;
}

static Record *language(void)
{
	Record *r, *first = NULL;
	if (!loaded)
		load();
	for (r = records; r; r = r->next)
		if (r->kind == 'l') {
			if (r->lcid == current)
				return r;
			first = r;
		}
	if (first)
		current = first->lcid;
	return first;
}

/* BSTR to UTF-8, malloc'ed */
static char *from_bstr(const BSTR s)
{
	uint32_t i, n = s ? ((const uint32_t *)s)[-1] / 2 : 0;
	char *out = malloc(n * 3 + 1), *o = out;
	for (i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80)
			*o++ = c;
		else if (c < 0x800)
			*o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
		else if (c < 0x10000)
			*o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
		else
			*o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
	}
	*o = 0;
	return out;
}

/* UTF-8 to a new BSTR */
static BSTR to_bstr(const char *s)
{
	const unsigned char *p = (const unsigned char *)s;
	uint32_t *block = malloc(4 + strlen(s) * 2 + 2);
	BSTR out = (BSTR)(block + 1), o = out;
	while (*p) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		while (more-- && (*p & 0xC0) == 0x80)
			c = c << 6 | (*p++ & 0x3F);
		if (c >= 0x10000)
			*o++ = 0xD800 + ((c - 0x10000) >> 10), c = 0xDC00 + (c & 0x3FF);
		*o++ = c;
	}
	*o = 0;
	*block = (uint32_t)((o - out) * 2);
	return out;
}

/* Gives the text of module#key in the current language, or the key and 0. */
static int text(BSTR *Text, const BSTR module, const BSTR Key, const BSTR Params)
{
	char *m = from_bstr(module), *k = from_bstr(Key), *p = Params ? from_bstr(Params) : NULL;
	Record *lang = language();
	Record *r = lang ? find('t', lang->lcid, m, k) : NULL;
	char *out = malloc(1), *params[10] = {0}, *v;
	size_t len = 0;
	int n = 0;

	for (v = p; v && n < 10; v = strchr(v, '|') ? strchr(v, '|') + 1 : NULL)
		params[n++] = v;
	for (n = 0; p && p[n]; n++)
		if (p[n] == '|')
			p[n] = 0;
	for (v = r ? r->value : k; *v; v++) {
		const char *piece = v;
		size_t size = 1;
		if (v[0] == '%' && v[1] >= '1' && v[1] <= '9' && params[v[1] - '1'])
			piece = params[v[1] - '1'], size = strlen(piece), v++;
		out = realloc(out, len + size + 1);
		memcpy(out + len, piece, size);
		len += size;
	}
	out[len] = 0;
	*Text = to_bstr(out);
	free(m), free(k), free(p), free(out);
	return r != NULL;
}

int VB_GetLanguageString(BSTR *Text, const BSTR module, const BSTR Key)
{
	return text(Text, module, Key, NULL);
}

int VB_GetLanguageStringParams(BSTR *Text, const BSTR module, const BSTR Key, const BSTR Params)
{
	return text(Text, module, Key, Params);
}

int VB_GetConfigString(BSTR *Text, const BSTR module, const BSTR Key)
{
	char *m = from_bstr(module), *k = from_bstr(Key);
	Record *r = find('c', 0, m, k);
	*Text = to_bstr(r ? r->value : k);
	free(m), free(k);
	return r != NULL;
}

int VB_SetConfigString(const BSTR Text, const BSTR module, const BSTR Key)
{
	char *t = from_bstr(Text), *m = from_bstr(module), *k = from_bstr(Key);
	char *entry = malloc(strlen(t) + strlen(m) + strlen(k) + 3);
	FILE *f = fopen(data_file(), "a+");
	int last = f && !fseek(f, -1, SEEK_END) ? fgetc(f) : '\n';   /* a record begins on a line of its own */
	int ok = f && !fseek(f, 0, SEEK_END) && !strpbrk(t, "\r\n") && !strchr(m, '#') && !strchr(k, '=')
		&& fprintf(f, "%sconf %s#%s=%s\n", last == '\n' ? "" : "\n", m, k, t) > 0;
	if (f)
		ok = !fclose(f) && ok;
	if (ok) {
		if (!loaded)
			load();
		sprintf(entry, "%s#%s=%s", m, k, t);
		add('c', 0, 0, entry);
	}
	free(t), free(m), free(k), free(entry);
	return ok;
}

int VB_SetLanguage(int16_t wLangID, int bUser)
{
	(void)bUser;
	if (!find('l', (uint16_t)wLangID, "", ""))
		return 0;
	current = (uint16_t)wLangID;
	return 1;
}

int16_t VB_GetCurCharsetCode(void)
{
	Record *lang = language();
	return lang ? lang->charset : 0;
}

int VB_RefreshConfDB(void)
{
	return load();
}

int VB_RefreshLangDB(void)
{
	return load();
}
