/*
 * STAND-IN for the native ici.dll, which cannot be had here. Built by gcc as libici.so, which
 * Mono loads for [DllImport("ici.dll")]. It plays a small controller network described by a
 * plain text file: the file named by the environment variable ICI_NETWORK, else ici-network.txt
 * beside this library. Every answer comes from that file or from what earlier calls did
 * (connections made, values written, subscriptions); nothing ever leaves this machine.
 * The lines of that file are described at the top of stubs/network.txt.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef void (*log_cb_t)(const unsigned char *, long long, int, const char *, const char *);
typedef void (*elog_cb_t)(const unsigned char *, long long, int, int, int, int, void *);
typedef void (*event_cb_t)(const unsigned char *, int);
typedef void (*dev_create_cb_t)(const unsigned char *, const char *, int, unsigned);
typedef void (*par_change_cb_t)(const unsigned char *, const char *, unsigned, double, long long);
typedef void (*sig_change_cb_t)(void *, unsigned);
typedef void (*mcast_cb_t)(const unsigned char *, int, void *);

/* ---------------------------------------------------------------- the network file */
#define MAXT 48
typedef struct { char *t[MAXT]; int n; double val; int stage; } line_t;
static line_t *L;
static int NL;

static int tokenize(char *s, char **t)
{
	int n = 0;
	while (*s && n < MAXT) {
		while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n') s++;
		if (!*s || *s == '#') break;
		if (*s == '"') {
			t[n++] = ++s;
			while (*s && *s != '"') s++;
		} else {
			t[n++] = s;
			while (*s && *s != ' ' && *s != '\t' && *s != '\r' && *s != '\n') s++;
		}
		if (*s) *s++ = 0;
	}
	return n;
}

static void load_network(void)
{
	char path[4096];
	const char *env = getenv("ICI_NETWORK");
	if (env && *env)
		snprintf(path, sizeof path, "%s", env);
	else {
		Dl_info info;
		dladdr((void *)load_network, &info);
		snprintf(path, sizeof path, "%s", info.dli_fname);
		char *slash = strrchr(path, '/');
		snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "ici-network.txt");
	}
	FILE *f = fopen(path, "r");
	if (!f) { fprintf(stderr, "ici stand-in: cannot read %s\n", path); return; }
	char buf[4096];
	while (fgets(buf, sizeof buf, f)) {
		char *copy = strdup(buf);
		line_t l = { .val = 0, .stage = 0 };
		l.n = tokenize(copy, l.t);
		if (l.n == 0) { free(copy); continue; }
		L = realloc(L, (NL + 1) * sizeof *L);
		L[NL++] = l;
	}
	fclose(f);
	for (int i = 0; i < NL; i++)
		if (!strcmp(L[i].t[0], "signal") && L[i].n > 7) L[i].val = atof(L[i].t[7]);
		else if (!strcmp(L[i].t[0], "device") && L[i].n > 4) L[i].val = strtoul(L[i].t[4], 0, 0) / 4096.0;
}

static int is(int i, const char *kw, int min_tokens) { return !strcmp(L[i].t[0], kw) && L[i].n >= min_tokens; }
static int eq(const char *a, const char *b) { return a && b && !strcmp(a, b); }

/* ---------------------------------------------------------------- connections and paths */
typedef struct { unsigned char path[16]; int len; const char *node, *port, *addr; int up; } conn_t;
static conn_t C[254];
static int NC;
static pthread_mutex_t lk = PTHREAD_MUTEX_INITIALIZER;
static const unsigned char local_path[1] = { 0 };

static int plen(const unsigned char *p) { int n = 0; while (p[n]) n++; return n + 1; }

static const char *node_of_path(const unsigned char *p)
{
	if (p[0] == 0) return "local";
	for (int i = 0; i < NC; i++)
		if (C[i].up && C[i].len == plen(p) && !memcmp(C[i].path, p, C[i].len)) return C[i].node;
	return NULL;
}

static conn_t *conn_of_node(const char *node)
{
	for (int i = 0; i < NC; i++)
		if (C[i].up && eq(C[i].node, node)) return &C[i];
	return NULL;
}

static const unsigned char *path_of_node(const char *node)
{
	if (eq(node, "local")) return local_path;
	conn_t *c = conn_of_node(node);
	return c ? c->path : NULL;
}

static const char *address_of(const char *node)
{
	for (int i = 0; i < NL; i++)
		if (is(i, "node", 3) && eq(L[i].t[1], node)) return L[i].t[2];
	return NULL;
}

static long long filetime_now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	return ((long long)ts.tv_sec + 11644473600LL) * 10000000LL + ts.tv_nsec / 100;
}

/* ---------------------------------------------------------------- callbacks kept */
static log_cb_t log_cb;
static elog_cb_t elog_cb;
static event_cb_t event_cb;
static par_change_cb_t par_cb;
static sig_change_cb_t sig_cb;
static unsigned sub_rate = 1000;

typedef struct { int code; char fmt[64]; mcast_cb_t cb; unsigned char *buf; int size; void *cookie; } mcast_sub_t;
static mcast_sub_t M[32];
static int NM;

typedef struct { unsigned char root; char devpath[256]; unsigned short handle; } handle_t;
static handle_t H[256];
static int NH;

typedef struct { unsigned char root; unsigned short handle; unsigned signo; } sub_t;
static sub_t S[1024];
static int NS;

/* ---------------------------------------------------------------- values in a format */
/* Writes the tokens into buf in fmt order (b w u i f d s; what follows '+' repeats). */
static int write_values(const char *fmt, char **tok, int ntok, unsigned char *buf, int cap)
{
	const char *rep = strchr(fmt, '+');
	const char *f = fmt;
	int pos = 0;
	for (int k = 0; k < ntok; k++) {
		if (*f == '+') f++;
		if (!*f) { if (!rep || !rep[1]) break; f = rep + 1; }
		const char *v = tok[k];
		int need = *f == 'b' ? 1 : *f == 'w' ? 2 : *f == 'd' ? 8 : *f == 's' ? (int)strlen(v) + 1 : 4;
		if (pos + need > cap) break;
		union { unsigned char b; unsigned short w; unsigned u; int i; float f; double d; } x;
		switch (*f) {
		case 'b': x.b = (unsigned char)strtoul(v, 0, 0); break;
		case 'w': x.w = (unsigned short)strtoul(v, 0, 0); break;
		case 'u': x.u = (unsigned)strtoul(v, 0, 0); break;
		case 'i': x.i = eq(v, "true") ? 1 : eq(v, "false") ? 0 : (int)strtol(v, 0, 0); break;
		case 'f': x.f = strtof(v, 0); break;
		case 'd': x.d = strtod(v, 0); break;
		}
		memcpy(buf + pos, *f == 's' ? (const void *)v : (const void *)&x, need);
		pos += need;
		f++;
	}
	return pos;
}

/* Request values as text, one per letter of cmd_fmt. */
static int read_request(const char *fmt, void **argv, char vals[][256])
{
	int n = 0;
	for (; fmt && *fmt && n < 16; fmt++, n++) {
		long long w = (long long)(intptr_t)argv[n];
		switch (*fmt) {
		case 'b': snprintf(vals[n], 256, "%u", (unsigned)(w & 0xff)); break;
		case 'w': snprintf(vals[n], 256, "%u", (unsigned)(w & 0xffff)); break;
		case 'u': snprintf(vals[n], 256, "%u", (unsigned)w); break;
		case 'i': snprintf(vals[n], 256, "%d", (int)w); break;
		case 'f': snprintf(vals[n], 256, "%g", *(float *)argv[n]); break;
		case 'd': snprintf(vals[n], 256, "%g", *(double *)argv[n]); break;
		case 's': snprintf(vals[n], 256, "%s", (const char *)argv[n]); break;
		}
	}
	return n;
}

static int value_matches(const char *pattern, const char *value)
{
	if (eq(pattern, "*") || eq(pattern, value)) return 1;
	char *e1, *e2;
	double a = strtod(pattern, &e1), b = strtod(value, &e2);
	return *pattern && *value && !*e1 && !*e2 && a == b;
}

/* Replaces $N by request value N and evaluates "a|b" as a bitwise or. */
static const char *subst(const char *tok, char vals[][256], int nvals, char *out)
{
	if (strchr(tok, '|')) {
		char tmp[256], sub[256];
		unsigned long r = 0;
		snprintf(tmp, sizeof tmp, "%s", tok);
		for (char *p = strtok(tmp, "|"); p; p = strtok(NULL, "|"))
			r |= strtoul(subst(p, vals, nvals, sub), 0, 0);
		snprintf(out, 256, "%lu", r);
		return out;
	}
	if (tok[0] == '$') {
		int k = atoi(tok + 1);
		return k >= 1 && k <= nvals ? vals[k - 1] : "";
	}
	return tok;
}

/* ---------------------------------------------------------------- signals */
static int find_signal(const char *node, const char *dev, unsigned signo)
{
	for (int i = 0; i < NL; i++)
		if (signo == 0 && is(i, "device", 5) && eq(L[i].t[1], node) && eq(L[i].t[2], dev)) return i;
		else if (is(i, "signal", 8) && eq(L[i].t[1], node) && eq(L[i].t[2], dev)) {
			unsigned no = strtoul(L[i].t[5], 0, 0);
			if (!eq(L[i].t[4], "sig")) no |= 0x80;
			if (no == signo) return i;
		}
	return -1;
}

static void devpath_of(const unsigned char *path, const char *dev, char *out)
{
	char tmp[256];
	out[0] = 0;
	unsigned char p[16];
	int n = plen(path);
	for (int k = 2; k < n; k++) {
		memcpy(p, path, k);
		p[k] = 0;
		conn_t *c = NULL;
		for (int i = 0; i < NC; i++)
			if (C[i].up && C[i].len == k + 1 && !memcmp(C[i].path, p, k + 1)) c = &C[i];
		if (c) { snprintf(tmp, sizeof tmp, "%s%s/%s/", out, c->port, c->addr); strcpy(out, tmp); }
	}
	snprintf(tmp, sizeof tmp, "%s%s", out, dev);
	strcpy(out, tmp);
}

static unsigned short handle_of(unsigned char root, const char *devpath, int create)
{
	for (int i = 0; i < NH; i++)
		if (H[i].root == root && !strcmp(H[i].devpath, devpath)) return H[i].handle;
	if (!create || NH == 255) return 0;
	H[NH].root = root;
	snprintf(H[NH].devpath, sizeof H[NH].devpath, "%s", devpath);
	H[NH].handle = (unsigned short)(256 * (NH + 1));
	return H[NH++].handle;
}

/* Stores a value and tells the client: a parameter through par_change_cb, a subscribed signal
 * through sig_change_cb. */
static int store_signal(const unsigned char *path, const char *dev, unsigned signo, double value)
{
	pthread_mutex_lock(&lk);
	const char *node = node_of_path(path);
	int i = node ? find_signal(node, dev, signo) : -1;
	int subscribed = 0;
	struct { unsigned char server; unsigned short handle; double value; long long ftime; } rec;
	if (i >= 0) {
		L[i].val = value;
		char devpath[256];
		devpath_of(path, dev, devpath);
		unsigned short h = handle_of(path[0], devpath, 0);
		for (int k = 0; h && k < NS; k++)
			if (S[k].root == path[0] && S[k].handle == h && S[k].signo == signo) subscribed = 1;
		memset(&rec, 0, sizeof rec);
		rec.server = path[0];
		rec.handle = (unsigned short)(h + signo);
		rec.value = value;
		rec.ftime = filetime_now();
	}
	pthread_mutex_unlock(&lk);
	if (i < 0) return 0;
	if (signo & 0x80) { if (par_cb) par_cb(path, dev, signo & ~0x80u, value, filetime_now()); }
	else if (subscribed && sig_cb) sig_cb(&rec, 1);
	return 1;
}

/* ---------------------------------------------------------------- notifications */

/* The client decodes every multicast from one shared buffer, so they go out one at a time. */
static pthread_mutex_t mcast_lk = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

static void send_mcast(const unsigned char *path, int code, char **tok, int ntok)
{
	pthread_mutex_lock(&mcast_lk);
	for (int k = 0; k < NM; k++)
		if (M[k].code == code) {
			int size = write_values(M[k].fmt, tok, ntok, M[k].buf, M[k].size);
			M[k].cb(path, size, M[k].cookie);
		}
	pthread_mutex_unlock(&mcast_lk);
}

static void run_action(line_t *a, char vals[][256], int nvals)
{
	char s[MAXT][256];
	char *t[MAXT];
	for (int k = 0; k < a->n; k++) t[k] = (char *)subst(a->t[k], vals, nvals, s[k]);
	const unsigned char *path = a->n > 1 ? path_of_node(t[1]) : NULL;
	if (!path) return;
	unsigned char p[16];
	memcpy(p, path, plen(path));
	if (eq(t[0], "log") && a->n >= 5 && log_cb)
		log_cb(p, filetime_now(), atoi(t[2]), t[3], t[4]);
	else if (eq(t[0], "elog") && a->n >= 5 && elog_cb) {
		struct { char tag; union { int l; double f; const char *s; } v; } args[MAXT];
		int argc = 0;
		for (int k = 5; k < a->n; k++, argc++) {
			args[argc].tag = t[k][0];
			if (t[k][0] == 'i') args[argc].tag = 'd', args[argc].v.l = atoi(t[k] + 2);
			else if (t[k][0] == 'f') args[argc].v.f = atof(t[k] + 2);
			else if (t[k][0] == 's') args[argc].v.s = t[k] + 2;
		}
		elog_cb(p, filetime_now(), atoi(t[2]), atoi(t[3]), atoi(t[4]), argc, args);
	} else if (eq(t[0], "mcast") && a->n >= 3)
		send_mcast(p, atoi(t[2]), t + 3, a->n - 3);
	else if (eq(t[0], "param") && a->n >= 5 && par_cb)
		par_cb(p, t[2], strtoul(t[3], 0, 0), atof(t[4]), filetime_now());
	else if (eq(t[0], "set") && a->n >= 5)
		store_signal(p, t[2], strtoul(t[3], 0, 0), atof(t[4]));
	else if (eq(t[0], "state") && a->n >= 3 && event_cb)
		event_cb(p, atoi(t[2]));
}

static int is_action(int i)
{
	const char *k = L[i].t[0];
	return eq(k, "log") || eq(k, "elog") || eq(k, "mcast") || eq(k, "param") || eq(k, "set") || eq(k, "state");
}

static void run_actions(int first, char vals[][256], int nvals)
{
	for (int i = first; i < NL && is_action(i); i++)
		run_action(&L[i], vals, nvals);
}

/* Runs the blocks "when connect <node>" or "when subscribe <code>". */
static void run_when(const char *moment, const char *key)
{
	for (int i = 0; i < NL; i++)
		if (is(i, "when", 3) && eq(L[i].t[1], moment) && eq(L[i].t[2], key))
			run_actions(i + 1, NULL, 0);
}

static void *subscribe_thread(void *arg)
{
	char code[16];
	snprintf(code, sizeof code, "%d", (int)(intptr_t)arg);
	usleep(300000);
	run_when("subscribe", code);
	return NULL;
}

/* ---------------------------------------------------------------- initialization */
int ici_initialize(log_cb_t l, elog_cb_t e, event_cb_t ev)
{
	log_cb = l; elog_cb = e; event_cb = ev;
	if (!L) load_network();
	return L != NULL;
}

int ici_ips_initialize(dev_create_cb_t creat_cb, par_change_cb_t p, sig_change_cb_t s)
{
	(void)creat_cb;
	par_cb = p; sig_cb = s;
	return 1;
}

unsigned ici_subscription_rate(unsigned ms)
{
	if (ms != 0xFFFFFFFFu) sub_rate = ms;
	return sub_rate;
}

/* ---------------------------------------------------------------- connections */
static unsigned char connect_node(const unsigned char *server, const char *port_name, const char *address)
{
	pthread_mutex_lock(&lk);
	const char *host = node_of_path(server);
	const char *node = NULL, *port = NULL;
	for (int i = 0; host && !node && i < NL; i++)
		if (is(i, "peer", 4) && eq(L[i].t[1], host) && (!*port_name || eq(L[i].t[2], port_name))
		    && eq(address_of(L[i].t[3]), address))
			node = L[i].t[3], port = L[i].t[2];
	int ids = 0;
	for (int i = 0; i < NC; i++)
		if (C[i].len == plen(server) + 1 && !memcmp(C[i].path, server, plen(server) - 1)) ids++;
	if (!node || conn_of_node(node) || ids >= 254 || NC >= 254 || plen(server) >= 15) {
		pthread_mutex_unlock(&lk);
		return 255;
	}
	conn_t *c = &C[NC++];
	c->len = plen(server) + 1;
	memcpy(c->path, server, c->len - 2);
	c->path[c->len - 2] = (unsigned char)(ids + 1);
	c->path[c->len - 1] = 0;
	c->node = node; c->port = port; c->addr = address_of(node); c->up = 1;
	unsigned char path[16];
	memcpy(path, c->path, c->len);
	pthread_mutex_unlock(&lk);

	if (event_cb) event_cb(path, 1);
	for (int i = 0; i < NL; i++)
		if (is(i, "sub", 4) && eq(L[i].t[1], node))
			connect_node(path, L[i].t[2], address_of(L[i].t[3]));
	run_when("connect", node);
	return path[plen(path) - 2];
}

unsigned char ici_create_connection(const unsigned char *server, const char *port_name, const char *address)
{
	return connect_node(server, port_name ? port_name : "", address ? address : "");
}

const char *ici_remove_connection(const unsigned char *server, unsigned char id)
{
	unsigned char path[16];
	int n = plen(server);
	memcpy(path, server, n - 1);
	path[n - 1] = id;
	path[n] = 0;
	int removed = 0;
	pthread_mutex_lock(&lk);
	for (int i = 0; i < NC; i++)
		if (C[i].up && C[i].len >= n + 1 && !memcmp(C[i].path, path, n)) C[i].up = 0, removed = 1;
	pthread_mutex_unlock(&lk);
	if (!removed) return "no such connection";
	if (event_cb) event_cb(path, 3);
	return NULL;
}

typedef void (*client_list_cb_t)(unsigned char, const char *, const char *, int, void *);
const char *ici_client_list(const unsigned char *server, client_list_cb_t cb, void *cookie)
{
	conn_t list[254];
	int n = 0, len = plen(server);
	pthread_mutex_lock(&lk);
	for (int i = 0; i < NC; i++)
		if (C[i].up && C[i].len == len + 1 && !memcmp(C[i].path, server, len - 1)) list[n++] = C[i];
	pthread_mutex_unlock(&lk);
	for (int i = 0; i < n; i++)
		cb(list[i].path[len - 1], list[i].port, list[i].addr, 1, cookie);
	return NULL;
}

typedef void (*port_list_cb_t)(const char *, const char *, const char *, const char *, void *);
const char *ici_port_list(const unsigned char *server, int do_who, port_list_cb_t cb, void *cookie)
{
	const char *node = node_of_path(server);
	if (!node) return "node not connected";
	for (int i = 0; i < NL; i++) {
		if (!is(i, "port", 5) || !eq(L[i].t[1], node)) continue;
		if (!do_who) { cb(L[i].t[2], L[i].t[3], L[i].t[4], NULL, cookie); continue; }
		for (int k = 0; k < NL; k++)
			if (is(k, "peer", 4) && eq(L[k].t[1], node) && eq(L[k].t[2], L[i].t[3]))
				cb(L[i].t[2], L[i].t[3], L[i].t[4], address_of(L[k].t[3]), cookie);
	}
	return NULL;
}

/* ---------------------------------------------------------------- node information */
typedef void (*modinfo_cb_t)(const char *, int, unsigned short, unsigned short, unsigned short, unsigned short, void *);
const char *ici_module_info(const unsigned char *server, modinfo_cb_t cb, void *cookie)
{
	const char *node = node_of_path(server);
	if (!node) return "node not connected";
	for (int i = 0; i < NL; i++)
		if (is(i, "module", 5) && eq(L[i].t[1], node)) {
			unsigned v[4] = { 0xFFFF, 0, 0, 0 };
			if (!eq(L[i].t[4], "-")) sscanf(L[i].t[4], "%u.%u.%u.%u", &v[0], &v[1], &v[2], &v[3]);
			cb(L[i].t[3], atoi(L[i].t[2]), v[0], v[1], v[2], v[3], cookie);
		}
	return NULL;
}

typedef void (*flist_cb_t)(const char *, unsigned short, unsigned short, unsigned short, void *);
const char *ici_flist_info(const unsigned char *server, flist_cb_t cb, void *cookie)
{
	const char *node = node_of_path(server);
	if (!node) return "node not connected";
	for (int i = 0; i < NL; i++)
		if (is(i, "flist", 6) && eq(L[i].t[1], node))
			cb(L[i].t[2], atoi(L[i].t[3]), atoi(L[i].t[4]), atoi(L[i].t[5]), cookie);
	return NULL;
}

typedef struct {
	unsigned short files_loaded, files_failed, items_loaded, curfile_linenumber, curfile_itemcount, load_complete;
	const char *curfile_filename, *curfile_waiting4;
} config_info_t;

/* Each config line of a node is one stage of its loading; every call moves on by one stage. */
const char *ici_config_info(const unsigned char *server, config_info_t *info)
{
	memset(info, 0, sizeof *info);
	pthread_mutex_lock(&lk);
	const char *node = node_of_path(server);
	int first = -1, n = 0;
	for (int i = 0; node && i < NL; i++)
		if (is(i, "config", 10) && eq(L[i].t[1], node)) { if (first < 0) first = i; n++; }
	if (first < 0) {
		pthread_mutex_unlock(&lk);
		info->load_complete = 1;
		return node ? NULL : "node not connected";
	}
	int want = L[first].stage < n ? L[first].stage : n - 1, seen = 0;
	if (L[first].stage < n - 1) L[first].stage++;
	for (int i = first; i < NL; i++)
		if (is(i, "config", 10) && eq(L[i].t[1], node) && seen++ == want) {
			info->files_loaded = atoi(L[i].t[2]);
			info->files_failed = atoi(L[i].t[3]);
			info->items_loaded = atoi(L[i].t[4]);
			info->curfile_linenumber = atoi(L[i].t[5]);
			info->curfile_itemcount = atoi(L[i].t[6]);
			info->load_complete = atoi(L[i].t[7]);
			info->curfile_filename = eq(L[i].t[8], "-") ? NULL : L[i].t[8];
			info->curfile_waiting4 = eq(L[i].t[9], "-") ? NULL : L[i].t[9];
			break;
		}
	pthread_mutex_unlock(&lk);
	return NULL;
}

/* ---------------------------------------------------------------- devices and signals */
typedef void (*device_list_cb_t)(const char *, int, unsigned, void *);
const char *ici_device_list(const unsigned char *server, device_list_cb_t cb, void *cookie)
{
	const char *node = node_of_path(server);
	if (!node) return "node not connected";
	for (int i = 0; i < NL; i++)
		if (is(i, "device", 5) && eq(L[i].t[1], node))
			cb(L[i].t[2], atoi(L[i].t[3]), (unsigned)(L[i].val * 4096.0 + 0.5), cookie);
	return NULL;
}

typedef struct { int type; unsigned signo, unit; double value, dflt, min, max; } signal_info_t;
typedef void (*signal_list_cb_t)(const char *, signal_info_t *, void *);
const char *ici_signal_list(const unsigned char *server, const char *dev, signal_list_cb_t cb, void *cookie)
{
	const char *node = node_of_path(server);
	if (!node) return "node not connected";
	for (int i = 0; i < NL; i++)
		if (is(i, "signal", 8) && eq(L[i].t[1], node) && eq(L[i].t[2], dev)) {
			signal_info_t s;
			s.type = eq(L[i].t[4], "ro") ? 128 : eq(L[i].t[4], "rw") ? 64 : 0;
			s.signo = strtoul(L[i].t[5], 0, 0);
			s.unit = strtoul(L[i].t[6], 0, 0);
			s.value = L[i].val;
			s.dflt = L[i].n > 8 ? atof(L[i].t[8]) : 0;
			s.min = L[i].n > 9 ? atof(L[i].t[9]) : 0;
			s.max = L[i].n > 10 ? atof(L[i].t[10]) : 0;
			cb(L[i].t[3], &s, cookie);
		}
	return NULL;
}

typedef void (*unit_list_cb_t)(unsigned, const char *, int, void *);
void ici_unit_list(unit_list_cb_t cb, void *cookie)
{
	for (int i = 0; i < NL; i++)
		if (is(i, "unit", 4))
			cb(strtoul(L[i].t[1], 0, 0), L[i].t[2], eq(L[i].t[3], "bool") ? 2 : eq(L[i].t[3], "long") ? 1 : 0, cookie);
}

unsigned short ici_find_or_create_device(unsigned char root, const char *devpath)
{
	pthread_mutex_lock(&lk);
	unsigned short h = handle_of(root, devpath, 1);
	pthread_mutex_unlock(&lk);
	return h;
}

const char *ici_signal_subscribe(unsigned char root, unsigned short handle, unsigned signo, int on)
{
	pthread_mutex_lock(&lk);
	int k = 0;
	while (k < NS && !(S[k].root == root && S[k].handle == handle && S[k].signo == signo)) k++;
	if (on && k == NS && NS < 1024) S[NS].root = root, S[NS].handle = handle, S[NS++].signo = signo;
	if (!on && k < NS) S[k] = S[--NS];
	pthread_mutex_unlock(&lk);
	return NULL;
}

int ici_read_signal(const unsigned char *server, const char *dev, unsigned signo, double *value)
{
	pthread_mutex_lock(&lk);
	const char *node = node_of_path(server);
	int i = node ? find_signal(node, dev, signo) : -1;
	*value = i >= 0 ? L[i].val : 0.0 / 0.0;
	pthread_mutex_unlock(&lk);
	return i >= 0;
}

int ici_write_signal(const unsigned char *server, const char *dev, unsigned signo, double *value, long long *trig)
{
	(void)trig;
	return store_signal(server, dev, signo, *value);
}

typedef void (*conn_list_cb_t)(const char *, const char *, unsigned, void *);
const char *ici_conn_list(const unsigned char *server, const char *dev, conn_list_cb_t cb, void *cookie)
{
	const char *node = node_of_path(server);
	if (!node) return "node not connected";
	for (int i = 0; i < NL; i++)
		if (is(i, "conn", 6) && eq(L[i].t[1], node) && eq(L[i].t[2], dev))
			cb(L[i].t[3], L[i].t[4], strtoul(L[i].t[5], 0, 0), cookie);
	return NULL;
}

/* ---------------------------------------------------------------- commands and multicasts */
void ici_misc_mcast_subscribe(int code, const char *fmt, mcast_cb_t cb, unsigned char *buf, int size, void *cookie)
{
	if (NM == 32) return;
	M[NM].code = code;
	snprintf(M[NM].fmt, sizeof M[NM].fmt, "%s", fmt);
	M[NM].cb = cb; M[NM].buf = buf; M[NM].size = size; M[NM].cookie = cookie;
	NM++;
	pthread_t t;
	if (pthread_create(&t, NULL, subscribe_thread, (void *)(intptr_t)code) == 0) pthread_detach(t);
}

static int request_matches(int i, int from, int to, const char *node, int code, char vals[][256], int nvals)
{
	if (!eq(L[i].t[from], "*") && !eq(L[i].t[from], node)) return 0;
	if (atoi(L[i].t[from + 1]) != code || to - (from + 2) != nvals) return 0;
	for (int k = 0; k < nvals; k++)
		if (!value_matches(L[i].t[from + 2 + k], vals[k])) return 0;
	return 1;
}

const char *ici_execute(const unsigned char *server, int code, const char *cmd_fmt, void **argv,
                        const char *rsp_fmt, unsigned char *rsp_buf, int *rsp_size)
{
	static __thread char err[256];
	char vals[16][256];
	int nvals = read_request(cmd_fmt, argv, vals);
	const char *node = node_of_path(server);
	int cap = rsp_size ? *rsp_size : 0;
	if (rsp_size) *rsp_size = 0;
	if (!node) return "node not connected";

	int answer = -1, arrow = 0;
	for (int i = 0; answer < 0 && i < NL; i++) {
		if (!is(i, "answer", 4)) continue;
		int a = 1;
		while (a < L[i].n && !eq(L[i].t[a], "=>")) a++;
		if (request_matches(i, 1, a, node, code, vals, nvals)) answer = i, arrow = a;
	}
	for (int i = 0; i < NL; i++) {
		if (!is(i, "when", 4) || !eq(L[i].t[1], "command")) continue;
		if (request_matches(i, 2, L[i].n, node, code, vals, nvals))
			run_actions(i + 1, vals, nvals);
	}
	if (answer < 0) return "cmd not found";
	line_t *a = &L[answer];
	if (arrow + 1 < a->n && eq(a->t[arrow + 1], "!")) {
		snprintf(err, sizeof err, "%s", arrow + 2 < a->n ? a->t[arrow + 2] : "error");
		return err;
	}
	if (rsp_buf && rsp_fmt && *rsp_fmt) {
		char s[MAXT][256];
		char *t[MAXT];
		int n = 0;
		for (int k = arrow + 1; k < a->n; k++, n++) t[n] = (char *)subst(a->t[k], vals, nvals, s[n]);
		*rsp_size = write_values(rsp_fmt, t, n, rsp_buf, cap);
	}
	return NULL;
}
