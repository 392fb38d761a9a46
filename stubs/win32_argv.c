/* Stand-in, for Mono on Linux, of two Windows calls that AppUsageProbe makes: shell32's
   CommandLineToArgvW and kernel32's LocalFree. The build compiles this file into libshell32.so and
   libkernel32.so beside AppUsageProbe.exe, where Mono looks for shell32.dll and kernel32.dll.
   Windows itself uses its own DLLs. Strings are UTF-16, as .NET passes them. */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t wchar16;

static int blank(wchar16 c) { return c == ' ' || c == '\t'; }

/* Splits line into arguments. With buffer and argv set, writes each argument, NUL-terminated, into
   buffer and its start into argv; either way returns the count and puts the characters used in
   *used. */
static int split(const wchar16 *p, wchar16 *buffer, wchar16 **argv, size_t *used) {
  size_t n = 0, k, i;
  int count = 0, quoted;
#define PUT(c) do { if (buffer) buffer[n] = (c); n++; } while (0)
  /* The program name runs up to white space, or within quotes, with no escapes. */
  if (argv) argv[count] = buffer + n;
  count++;
  if (*p == '"') { for (p++; *p && *p != '"'; p++) PUT(*p); if (*p) p++; }
  else for (; *p && !blank(*p); p++) PUT(*p);
  PUT(0);
  for (;;) {
    while (blank(*p)) p++;
    if (!*p) break;
    if (argv) argv[count] = buffer + n;
    count++;
    for (quoted = 0; *p && (quoted || !blank(*p));) {
      if (*p == '\\') {
        for (k = 0; *p == '\\'; p++) k++;
        /* 2n backslashes before a quote give n and leave the quote to toggle quoting; 2n+1 give n
           and a literal quote; other backslashes stay as they are. */
        if (*p == '"') { for (i = 0; i < k / 2; i++) PUT('\\'); if (k % 2) { PUT('"'); p++; } }
        else for (i = 0; i < k; i++) PUT('\\');
      } else if (*p == '"') { quoted = !quoted; p++; }
      else { PUT(*p); p++; }
    }
    PUT(0);
  }
#undef PUT
  *used = n;
  return count;
}

/* Returns one block, freed with LocalFree: the argv pointers, then the strings they point to. */
wchar16 **CommandLineToArgvW(const wchar16 *line, int *count) {
  size_t used;
  int n = split(line, NULL, NULL, &used);
  wchar16 **argv = malloc((n + 1) * sizeof *argv + used * sizeof(wchar16));
  if (!argv) return NULL;
  split(line, (wchar16 *)(argv + n + 1), argv, &used);
  argv[n] = NULL;
  *count = n;
  return argv;
}

void *LocalFree(void *memory) {
  free(memory);
  return NULL;
}
