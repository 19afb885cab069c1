/*
 * Stand-in: Windows' DPAPI for Mono. crypt32 (CryptProtectData, CryptUnprotectData) and kernel32
 * (LocalFree), with the signatures that Dpapi.cs imports, built as libcrypt32.so and
 * libkernel32.so. It really protects: a key from a random secret of this user (~/.brirenex-dpapi,
 * 0600), the uid and the entropy; SHA-256 in counter mode encrypts, HMAC-SHA-256 seals. Another
 * entropy, another user or altered bytes make Unprotect return FALSE (error 13, invalid data).
 */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t cbData; unsigned char *pbData; } DATA_BLOB;

/* ------------------------------------------------------------------ SHA-256 */
typedef struct { uint32_t h[8]; unsigned char b[64]; uint64_t n; } sha;
static const uint32_t K[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,
    0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
    0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
    0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
    0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
    0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
    0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,
    0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};
#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void bloque(sha *s)
{
    uint32_t w[64], a[8];
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)s->b[4*i] << 24 | (uint32_t)s->b[4*i+1] << 16 | (uint32_t)s->b[4*i+2] << 8 | s->b[4*i+3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i-16] + (ROR(w[i-15], 7) ^ ROR(w[i-15], 18) ^ (w[i-15] >> 3)) + w[i-7]
             + (ROR(w[i-2], 17) ^ ROR(w[i-2], 19) ^ (w[i-2] >> 10));
    memcpy(a, s->h, sizeof a);
    for (int i = 0; i < 64; i++) {
        uint32_t t1 = a[7] + (ROR(a[4], 6) ^ ROR(a[4], 11) ^ ROR(a[4], 25)) + ((a[4] & a[5]) ^ (~a[4] & a[6])) + K[i] + w[i];
        uint32_t t2 = (ROR(a[0], 2) ^ ROR(a[0], 13) ^ ROR(a[0], 22)) + ((a[0] & a[1]) ^ (a[0] & a[2]) ^ (a[1] & a[2]));
        memmove(a + 1, a, 7 * sizeof *a);
        a[4] += t1;
        a[0] = t1 + t2;
    }
    for (int i = 0; i < 8; i++) s->h[i] += a[i];
}

static void sha_ini(sha *s)
{
    static const uint32_t h0[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    memcpy(s->h, h0, sizeof h0);
    s->n = 0;
}

static void sha_mas(sha *s, const void *d, size_t n)
{
    const unsigned char *p = d;
    while (n--) { s->b[s->n++ % 64] = *p++; if (s->n % 64 == 0) bloque(s); }
}

static void sha_fin(sha *s, unsigned char out[32])
{
    uint64_t bits = s->n * 8;
    unsigned char uno = 0x80, cero = 0;
    sha_mas(s, &uno, 1);
    while (s->n % 64 != 56) sha_mas(s, &cero, 1);
    for (int i = 7; i >= 0; i--) { unsigned char c = (unsigned char)(bits >> (8 * i)); sha_mas(s, &c, 1); }
    for (int i = 0; i < 32; i++) out[i] = (unsigned char)(s->h[i / 4] >> (24 - 8 * (i % 4)));
}

static void hmac(const unsigned char key[32], const void *a, size_t na, const void *b, size_t nb, unsigned char out[32])
{
    unsigned char k[64] = {0}, in[32];
    sha s;
    memcpy(k, key, 32);
    for (int i = 0; i < 64; i++) k[i] ^= 0x36;
    sha_ini(&s); sha_mas(&s, k, 64); sha_mas(&s, a, na); sha_mas(&s, b, nb); sha_fin(&s, in);
    for (int i = 0; i < 64; i++) k[i] ^= 0x36 ^ 0x5c;
    sha_ini(&s); sha_mas(&s, k, 64); sha_mas(&s, in, 32); sha_fin(&s, out);
}

/* ------------------------------------------------------------------ la clave del usuario */
static int leer_todo(int fd, unsigned char *b, size_t n)
{
    size_t hecho = 0;
    while (hecho < n) { ssize_t r = read(fd, b + hecho, n - hecho); if (r <= 0) return -1; hecho += (size_t)r; }
    return 0;
}

/* clave = HMAC(secreto del usuario, uid || entropia) */
static int clave(const DATA_BLOB *entropia, unsigned char k[32])
{
    const char *casa = getenv("HOME");
    struct passwd *pw = getpwuid(getuid());
    char ruta[4096];
    unsigned char secreto[32];
    if ((casa == NULL || !*casa) && pw != NULL) casa = pw->pw_dir;
    if (casa == NULL) return -1;
    snprintf(ruta, sizeof ruta, "%s/.brirenex-dpapi", casa);
    int fd = open(ruta, O_RDONLY);
    if (fd < 0) {
        int azar = open("/dev/urandom", O_RDONLY);
        if (azar < 0 || leer_todo(azar, secreto, 32)) { if (azar >= 0) close(azar); return -1; }
        close(azar);
        fd = open(ruta, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd >= 0) { int ok = write(fd, secreto, 32) == 32; close(fd); if (!ok) return -1; }
        fd = open(ruta, O_RDONLY);
        if (fd < 0) return -1;
    }
    if (leer_todo(fd, secreto, 32)) { close(fd); return -1; }
    close(fd);
    uint32_t uid = (uint32_t)getuid();
    hmac(secreto, &uid, sizeof uid, entropia ? entropia->pbData : NULL, entropia ? entropia->cbData : 0, k);
    return 0;
}

static void cifrar(const unsigned char k[32], const unsigned char nonce[16], unsigned char *d, size_t n)
{
    unsigned char flujo[32];
    for (size_t i = 0; i < n; i++) {
        if (i % 32 == 0) { uint64_t c = i / 32; hmac(k, nonce, 16, &c, sizeof c, flujo); }
        d[i] ^= flujo[i % 32];
    }
}

#define CABECERA 4
#define NONCE 16
#define SELLO 32
static const unsigned char Magico[CABECERA] = {'B', 'R', 'X', '1'};

int CryptProtectData(DATA_BLOB *in, const void *desc, DATA_BLOB *entropia, void *r, void *aviso, int flags, DATA_BLOB *out)
{
    unsigned char k[32];
    (void)desc; (void)r; (void)aviso; (void)flags;
    out->cbData = 0; out->pbData = NULL;
    if (in == NULL || clave(entropia, k)) { errno = 13; return 0; }
    size_t n = CABECERA + NONCE + in->cbData + SELLO;
    unsigned char *b = malloc(n);
    int azar = open("/dev/urandom", O_RDONLY);
    if (b == NULL || azar < 0 || leer_todo(azar, b + CABECERA, NONCE)) { free(b); if (azar >= 0) close(azar); errno = 8; return 0; }
    close(azar);
    memcpy(b, Magico, CABECERA);
    memcpy(b + CABECERA + NONCE, in->pbData, in->cbData);
    cifrar(k, b + CABECERA, b + CABECERA + NONCE, in->cbData);
    hmac(k, b, CABECERA + NONCE + in->cbData, NULL, 0, b + n - SELLO);
    out->cbData = (uint32_t)n; out->pbData = b;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *desc, DATA_BLOB *entropia, void *r, void *aviso, int flags, DATA_BLOB *out)
{
    unsigned char k[32], sello[32];
    unsigned diferente = 0;
    (void)desc; (void)r; (void)aviso; (void)flags;
    out->cbData = 0; out->pbData = NULL;
    if (in == NULL || in->cbData < CABECERA + NONCE + SELLO || memcmp(in->pbData, Magico, CABECERA) || clave(entropia, k)) { errno = 13; return 0; }
    size_t n = in->cbData - CABECERA - NONCE - SELLO;
    hmac(k, in->pbData, CABECERA + NONCE + n, NULL, 0, sello);
    for (int i = 0; i < SELLO; i++) diferente |= sello[i] ^ in->pbData[in->cbData - SELLO + i];
    if (diferente) { errno = 13; return 0; }
    unsigned char *b = malloc(n ? n : 1);
    if (b == NULL) { errno = 8; return 0; }
    memcpy(b, in->pbData + CABECERA + NONCE, n);
    cifrar(k, in->pbData + CABECERA, b, n);
    out->cbData = (uint32_t)n; out->pbData = b;
    return 1;
}

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}
