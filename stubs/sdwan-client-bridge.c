/* Stand-in for the vendor's sdwan-client-bridge library (its service and controller), reading
   the controller from the file named by SDWAN_BRIDGE_CONTROLLER (format: stubs/controller.txt)
   anew at each login, connect and update check. */
#define _POSIX_C_SOURCE 200809L
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef const char *str;
typedef struct { char kind[16], id[37], parentId[37], name[513], purpose[16]; int32_t smart, global, networkOnly, online; } Entry;
typedef struct { uint8_t platformId[16]; size_t count; Entry entries[128]; } Catalog;
typedef struct { char host[254]; uint16_t port; char projectId[37], tenantId[37], networkId[37]; } Profile;
typedef struct {
  int32_t operationStatus; uint32_t state, unused[6];
  uint64_t lastStateChangeMs, connectivityChecks, outboundBytes, inboundBytes; int32_t statuses[3]; uint32_t platformError;
  char popId[37], remoteError[64], networkSummary[8192];
} Status;
typedef struct { uint32_t build; char version[32], url[1024]; uint64_t size; uint8_t sha256[32]; } Update;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
#define LOCK pthread_mutex_lock(&mu)
#define UNLOCK pthread_mutex_unlock(&mu)
#define IS(k) !strcmp(v[0], k)
#define F(field, i) put(field, sizeof field, v[i])
static struct { char host[254], user[64], pass[64]; unsigned port; Catalog cat; Profile prof; Update upd; } c;
static uint32_t state; static uint64_t changeMs, connectMs; static char popId[37], summary[8192];
static struct { unsigned long long ms; char event[16], detail[256]; } lg[64]; static int head, count;

static uint64_t now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000ull + t.tv_nsec / 1000000; }
/* Copies text into a field, cutting no UTF-8 character in half. */
static void put(char *dst, size_t cap, str src) {
  size_t k = strlen(src);
  if (k >= cap) for (k = cap - 1; k && (src[k] & 0xC0) == 0x80; k--);
  memmove(dst, src, k); dst[k] = 0;
}
static void hex(uint8_t *out, str s, int n) { for (int i = 0; i < n && s[2*i] && s[2*i+1]; i++) sscanf(s + 2*i, "%2hhx", out + i); }
static void note(str event, str fmt, ...) {
  char d[1024]; va_list a; va_start(a, fmt); vsnprintf(d, sizeof d, fmt, a); va_end(a);
  int i = (head + count) % 64; if (count < 64) count++; else head = (head + 1) % 64;
  lg[i].ms = now(); put(lg[i].event, 16, event); put(lg[i].detail, 256, d);
}

static int load(void) {
  memset(&c, 0, sizeof c);
  str path = getenv("SDWAN_BRIDGE_CONTROLLER"); FILE *f = path ? fopen(path, "r") : NULL;
  if (!f) return 0;
  char line[2048], *v[10];
  while (fgets(line, sizeof line, f)) {
    line[strcspn(line, "\r\n")] = 0;
    char *p = line; int n = 0;
    for (int i = 0; i < 10; i++) v[i] = "";
    while (p && n < 10) { v[n++] = p; if ((p = strchr(p, '|'))) *p++ = 0; }
    if (IS("controller")) { F(c.host, 1); c.port = atoi(v[2]); }
    else if (IS("account")) { F(c.user, 1); F(c.pass, 2); }
    else if (IS("platform")) hex(c.cat.platformId, v[1], 16);
    else if (IS("profile")) {
      Profile *r = &c.prof; F(r->host, 1); r->port = atoi(v[2]);
      F(r->projectId, 3); F(r->tenantId, 4); F(r->networkId, 5);
    } else if (IS("entry") && c.cat.count < 128) {
      Entry *e = &c.cat.entries[c.cat.count++];
      F(e->kind, 1); F(e->id, 2); F(e->parentId, 3); F(e->name, 4); F(e->purpose, 5);
      e->smart = atoi(v[6]); e->global = atoi(v[7]); e->networkOnly = atoi(v[8]); e->online = atoi(v[9]);
    } else if (IS("update")) {
      Update *u = &c.upd; u->build = atoi(v[1]); F(u->version, 2); F(u->url, 3);
      u->size = strtoull(v[4], NULL, 10); hex(u->sha256, v[5], 32);
    }
  }
  fclose(f); return 1;
}
static int reach(str host, unsigned port) { return load() && !strcmp(host, c.host) && port == c.port; }
static int account(str user, const uint8_t *pw, uint32_t n) {
  return !strcmp(user, c.user) && strlen(c.pass) == n && (!n || !memcmp(c.pass, pw, n));
}
static int offers(const Entry *e, uint32_t mode) { return mode == 0 ? e->smart : mode == 1 ? e->global : e->networkOnly; }
/* The entry of kind and parent with id, or with id "" the first online one offering mode. */
static Entry *find(str kind, str id, str parent, uint32_t mode) {
  for (size_t i = 0; i < c.cat.count; i++) {
    Entry *e = &c.cat.entries[i];
    if (!strcmp(e->kind, kind) && !strcmp(e->parentId, parent) && (*id ? !strcmp(e->id, id) : e->online && offers(e, mode))) return e;
  }
  return NULL;
}
static void fill(Status *s, str err) {
  memset(s, 0, sizeof *s);
  s->state = state; s->lastStateChangeMs = changeMs; put(s->remoteError, 64, err);
  if (state != 2) return;
  uint64_t d = now() - connectMs;
  s->outboundBytes = 25 * d; s->inboundBytes = 90 * d; s->connectivityChecks = d / 1000 + 1;
  strcpy(s->popId, popId); strcpy(s->networkSummary, summary);
}

size_t sdwan_desktop_status_size(void) { return sizeof(Status); }
size_t sdwan_desktop_catalog_size(void) { return sizeof(Catalog); }
size_t sdwan_desktop_profile_size(void) { return sizeof(Profile); }
size_t sdwan_desktop_update_size(void) { return sizeof(Update); }
uint32_t sdwan_desktop_release_build(void) { return 1000; }
str sdwan_desktop_release_version(void) { return "1.0.0"; }

int sdwan_desktop_get_status(Status *s, uint32_t *error) { LOCK; fill(s, ""); *error = 0; UNLOCK; return 0; }
int sdwan_desktop_disconnect(Status *s, uint32_t *error) {
  LOCK; note("disconnect", state ? "pop %s" : "not connected", popId);
  state = 0; changeMs = now(); popId[0] = summary[0] = 0;
  fill(s, ""); *error = 0; UNLOCK; return 0;
}
int sdwan_desktop_login_profile(str host, uint16_t port, str caPath, str user, const uint8_t *pw, uint32_t n,
    Catalog *cat, Profile *prof, uint32_t *http) {
  (void)caPath; LOCK;
  *http = !reach(host, port) ? 0 : !account(user, pw, n) ? 401 : 200;
  if (*http == 200) { *cat = c.cat; *prof = c.prof; }
  note("login", "user %s status %u", user, *http);
  UNLOCK; return *http != 200;
}
int sdwan_desktop_connect(str host, uint16_t port, const uint8_t *platform, str tenant, str network, str pop,
    str user, const uint8_t *pw, uint32_t n, str device, uint32_t mode, uint32_t killSwitch,
    Status *s, uint32_t *error) {
  static str modes[] = { "smart", "global", "network only" };
  static str why[] = { "", "controller unreachable", "invalid credentials", "platform mismatch", "unknown tenant",
    "unknown network", "unsupported mode", "unknown pop", "pop is offline", "pop does not offer this mode",
    "no online pop offers this mode" };
  Entry *net = NULL, *p = NULL; uint32_t e = 0;
  LOCK;
  if (!reach(host, port)) e = 1;
  else if (!account(user, pw, n)) e = 2;
  else if (memcmp(platform, c.cat.platformId, 16)) e = 3;
  else if (strcmp(tenant, c.prof.tenantId) || !find("tenant", tenant, "", 0)) e = 4;
  else if (!*network || !(net = find("network", network, tenant, 0))) e = 5;
  else if (mode > 2) e = 6;
  else if (!(p = find("pop", pop, network, mode))) e = *pop ? 7 : 10;
  else e = !p->online ? 8 : !offers(p, mode) ? 9 : 0;
  *error = e;
  if (e) { note("connect", "refused %u: %s", e, why[e]); fill(s, why[e]); }
  else {
    state = 2; changeMs = connectMs = now(); put(popId, 37, p->id);
    snprintf(summary, sizeof summary, "network %s, pop %s, mode %s, kill switch %s, device %s",
      net->name, p->name, modes[mode], killSwitch ? "on" : "off", device);
    note("connect", "user %s network %s pop %s mode %s", user, network, p->id, modes[mode]);
    fill(s, "");
  }
  UNLOCK; return e != 0;
}

/* At worst each detail byte takes 6 (\u00XX); 100 covers the rest of an entry. */
static char js[100 + 64 * (255 * 6 + 100)];
static size_t json(void) {
  char *o = js + sprintf(js, "{\"build\":1000,\"version\":\"1.0.0\",\"state\":%u,\"log\":[", state);
  for (int i = 0; i < count; i++) {
    int j = (head + i) % 64;
    o += sprintf(o, "%s{\"ms\":%llu,\"event\":\"%s\",\"detail\":\"", i ? "," : "", lg[j].ms, lg[j].event);
    for (const unsigned char *d = (const unsigned char *)lg[j].detail; *d; d++)
      if (*d == '"' || *d == '\\') o += sprintf(o, "\\%c", *d);
      else if (*d < 0x20) o += sprintf(o, "\\u%04x", *d);
      else *o++ = *d;
    o += sprintf(o, "\"}");
  }
  return o + sprintf(o, "]}") + 1 - js;   /* bytes with the terminating NUL */
}
int sdwan_desktop_diagnostics(int clear, char *out, uint32_t capacity, uint32_t *error) {
  LOCK; size_t n = json(); int r = n > capacity;
  *error = r ? n : 0;
  if (!r) { memcpy(out, js, n); if (clear) head = count = 0; }
  UNLOCK; return r;
}
int sdwan_desktop_check_update(Update *u) {
  LOCK; int ok = load();
  if (ok) *u = c.upd;
  note("update", !ok ? "controller unreachable" : c.upd.build ? "offered build %u version %s" : "none offered",
    c.upd.build, c.upd.version);
  UNLOCK; return !ok;
}
int sdwan_desktop_launch_update(Update *u) {
  if (u->build <= 1000) return 1;
  LOCK; note("launch", "build %u version %.32s", u->build, u->version); UNLOCK; return 0;
}
