/* Stand-in for Windows wintrust.dll: WinVerifyTrust (Generic Verify V2 with StateVerify and
 * StateClose), WTHelperProvDataFromStateData and WTHelperGetProvSignerFromChain, with the struct
 * layouts of WinTrustNative and CmsNative (64-bit).
 * The verdict comes from `osslsigncode verify`; the signer certificate, the signer info's
 * unauthenticated attributes and the timestamp (as the countersigner: its time and the TSA
 * certificate) come from `osslsigncode extract-signature`, read with OpenSSL. Both run without a
 * shell (posix_spawnp), quietly: their output is read or discarded.
 * Trust anchors: the CA file named by WINTRUST_CA_FILE (for signers and TSAs), else the system
 * bundle. It is read with getenv, so it must be in the native environment of the process
 * (setenv), not only in .NET's Environment.
 * Revocation is NOT checked (no CRL or OCSP), whatever fdwRevocationChecks asks for.
 * Only what SignatureVerifier reads is filled: one signer whose chain holds just its own
 * certificate, of its signer info only the unauthenticated attributes, and at most one
 * countersigner (RFC 3161 token or Authenticode countersignature). */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <spawn.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <openssl/pkcs7.h>
#include <openssl/ts.h>
#include <openssl/x509.h>

extern char **environ;

typedef struct { uint32_t cbData; uint8_t *pbData; } Blob;
typedef struct { char *pszObjId; uint32_t cValue; Blob *rgValue; } Attribute;
typedef struct { uint32_t cAttr; Attribute *rgAttr; } Attributes;
typedef struct { char *pszObjId; Blob Parameters; } Algorithm;
typedef struct {
    uint32_t dwVersion; Blob Issuer, SerialNumber; Algorithm HashAlgorithm, HashEncryptionAlgorithm;
    Blob EncryptedHash; Attributes AuthAttrs, UnauthAttrs;
} SignerInfo;
typedef struct {
    uint32_t dwCertEncodingType; uint8_t *pbCertEncoded; uint32_t cbCertEncoded;
    void *pCertInfo, *hCertStore;
} CertificateContext;
typedef struct { uint32_t cbStruct; CertificateContext *pCert; } ProviderCertHeader;
typedef struct ProviderSigner {
    uint32_t cbStruct, ftLow, ftHigh, csCertChain; ProviderCertHeader *pasCertChain;
    uint32_t dwSignerType; SignerInfo *psSigner; uint32_t dwError, csCounterSigners;
    struct ProviderSigner *pasCounterSigners; void *pChainContext;
} ProviderSigner;
typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile, *pgKnownSubject; } TrustFileInfo;
typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice; TrustFileInfo *pFile;
    uint32_t dwStateAction; void *hWVTStateData; uint16_t *pwszURLReference;
    uint32_t dwProvFlags, dwUIContext; void *pSignatureSettings;
} TrustData;

/* State behind hWVTStateData; every block it points to is on the blocks list. */
typedef union Block { union Block *next; max_align_t align; } Block;
typedef struct { Block *blocks; int hasSigner; ProviderSigner signer, counter; } State;

static void *take(State *s, size_t n)
{
    Block *b = calloc(1, sizeof *b + n);
    b->next = s->blocks;
    s->blocks = b;
    return b + 1;
}

static void *copy(State *s, const void *p, size_t n) { return memcpy(take(s, n), p, n); }

/* Runs argv without a shell; its stdout and stderr go to *out when given, else to /dev/null.
 * Returns the exit code, or -1. */
static int run(const char **argv, char **out)
{
    int fds[2], status = -1;
    size_t len = 0;
    pid_t pid;
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    if (out && pipe2(fds, O_CLOEXEC) == 0) posix_spawn_file_actions_adddup2(&fa, fds[1], 1);
    else out = NULL, posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&fa, 1, 2);
    int started = posix_spawnp(&pid, argv[0], &fa, NULL, (char **)argv, environ) == 0;
    posix_spawn_file_actions_destroy(&fa);
    if (out) {
        close(fds[1]);
        *out = malloc(4097);
        for (ssize_t n; (n = read(fds[0], *out + len, 4096)) != 0;)
            if (n > 0) *out = realloc(*out, (len += n) + 4097);
            else if (errno != EINTR) break;
        (*out)[len] = 0;
        close(fds[0]);
    }
    if (!started) return -1;
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR) return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

static int32_t verdict(const char *path)
{
    const char *ca = getenv("WINTRUST_CA_FILE"), *argv[] = { "osslsigncode", "verify", "-ignore-crl",
        "-in", path, ca && *ca ? "-CAfile" : NULL, ca, "-TSA-CAfile", ca, NULL };
    char *out = NULL;
    int rc = run(argv, &out);
    int32_t hr = rc == 0 ? 0
        : !out ? (int32_t)0x800B010B /* TRUST_E_FAIL */
        : strstr(out, "No signature found") || strstr(out, "has no signature") ? (int32_t)0x800B0100
        : strstr(out, "Unrecognized file type") || strstr(out, "unsupported input file type")
            ? (int32_t)0x800B0003
        : strstr(out, "MISMATCH") ? (int32_t)0x80096010
        : strstr(out, "certificate has expired") ? (int32_t)0x800B0101
        : strstr(out, "Verify error") ? (int32_t)0x800B0109
        : strstr(out, "verification: failed") ? (int32_t)0x80096010
        : (int32_t)0x800B010B;
    free(out);
    return hr;
}

static void set_time(ProviderSigner *ps, const ASN1_TIME *t)
{
    struct tm tm;
    if (!ASN1_TIME_to_tm(t, &tm)) return; /* a null t means now */
    uint64_t ft = ((uint64_t)timegm(&tm) + 11644473600ULL) * 10000000ULL;
    ps->ftLow = (uint32_t)ft;
    ps->ftHigh = (uint32_t)(ft >> 32);
}

/* Fills ps with the certificate si names (by issuer and serial) as its only chain entry. */
static void set_signer(State *s, ProviderSigner *ps, STACK_OF(X509) *certs, PKCS7_SIGNER_INFO *si)
{
    X509 *cert = X509_find_by_issuer_and_serial(certs, si->issuer_and_serial->issuer,
                                                si->issuer_and_serial->serial);
    ps->cbStruct = sizeof *ps;
    if (!cert) return;
    unsigned char *der = NULL;
    int n = i2d_X509(cert, &der);
    CertificateContext *ctx = take(s, sizeof *ctx);
    ctx->dwCertEncodingType = 0x10001; /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
    ctx->pbCertEncoded = copy(s, der, n);
    ctx->cbCertEncoded = n;
    OPENSSL_free(der);
    ps->pasCertChain = take(s, sizeof *ps->pasCertChain);
    ps->pasCertChain->cbStruct = sizeof *ps->pasCertChain;
    ps->pasCertChain->pCert = ctx;
    ps->csCertChain = 1;
}

/* Makes the countersigner from an RFC 3161 token or an Authenticode countersignature. */
static void set_counter(State *s, STACK_OF(X509) *certs, const char *oid, const unsigned char *p, long n)
{
    PKCS7 *token = NULL;
    TS_TST_INFO *info = NULL;
    PKCS7_SIGNER_INFO *si = NULL, *own = NULL;
    ASN1_TYPE *t;
    if (!strcmp(oid, "1.3.6.1.4.1.311.3.3.1") && (token = d2i_PKCS7(NULL, &p, n))
        && PKCS7_type_is_signed(token) && (info = PKCS7_to_TS_TST_INFO(token))
        && (si = sk_PKCS7_SIGNER_INFO_value(PKCS7_get_signer_info(token), 0))) {
        set_signer(s, &s->counter, token->d.sign->cert, si);
        set_time(&s->counter, TS_TST_INFO_get_time(info));
    } else if (!strcmp(oid, "1.2.840.113549.1.9.6") && (own = d2i_PKCS7_SIGNER_INFO(NULL, &p, n))
               && (t = PKCS7_get_signed_attribute(own, NID_pkcs9_signingTime))) {
        set_signer(s, &s->counter, certs, si = own);
        set_time(&s->counter, t->value.asn1_string);
    }
    if (si) {
        s->signer.csCounterSigners = 1;
        s->signer.pasCounterSigners = &s->counter;
    }
    TS_TST_INFO_free(info);
    PKCS7_free(token);
    PKCS7_SIGNER_INFO_free(own);
}

static void read_signature(State *s, const char *path)
{
    char dir[] = "/tmp/wintrust-XXXXXX", file[64];
    if (!mkdtemp(dir)) return;
    snprintf(file, sizeof file, "%s/signature.der", dir);
    const char *argv[] = { "osslsigncode", "extract-signature", "-in", path, "-out", file, NULL };
    BIO *bio = run(argv, NULL) == 0 ? BIO_new_file(file, "rb") : NULL;
    PKCS7 *p7 = bio ? d2i_PKCS7_bio(bio, NULL) : NULL;
    BIO_free(bio);
    unlink(file);
    rmdir(dir);
    PKCS7_SIGNER_INFO *si = p7 && PKCS7_type_is_signed(p7)
        ? sk_PKCS7_SIGNER_INFO_value(PKCS7_get_signer_info(p7), 0) : NULL;
    if (si) {
        s->hasSigner = 1;
        set_signer(s, &s->signer, p7->d.sign->cert, si);
        SignerInfo *info = s->signer.psSigner = take(s, sizeof *info);
        info->dwVersion = (uint32_t)ASN1_INTEGER_get(si->version);
        int count = sk_X509_ATTRIBUTE_num(si->unauth_attr);
        if (count > 0) info->UnauthAttrs.rgAttr = take(s, count * sizeof(Attribute));
        for (int i = 0; i < count; i++) {
            X509_ATTRIBUTE *a = sk_X509_ATTRIBUTE_value(si->unauth_attr, i);
            Attribute *attr = &info->UnauthAttrs.rgAttr[info->UnauthAttrs.cAttr++];
            char oid[128];
            OBJ_obj2txt(oid, sizeof oid, X509_ATTRIBUTE_get0_object(a), 1);
            attr->pszObjId = copy(s, oid, strlen(oid) + 1);
            attr->cValue = X509_ATTRIBUTE_count(a);
            attr->rgValue = take(s, attr->cValue * sizeof(Blob));
            for (uint32_t j = 0; j < attr->cValue; j++) {
                unsigned char *der = NULL;
                int n = i2d_ASN1_TYPE(X509_ATTRIBUTE_get0_type(a, j), &der);
                attr->rgValue[j].cbData = n;
                attr->rgValue[j].pbData = copy(s, der, n);
                if (!s->signer.csCounterSigners) set_counter(s, p7->d.sign->cert, oid, der, n);
                OPENSSL_free(der);
            }
        }
        /* As on Windows, the signer is checked as of the timestamp, else as of now. */
        if (s->signer.csCounterSigners) s->signer.ftLow = s->counter.ftLow, s->signer.ftHigh = s->counter.ftHigh;
        else set_time(&s->signer, NULL);
    }
    PKCS7_free(p7);
}

int32_t WinVerifyTrust(void *hwnd, void *action, TrustData *data)
{
    (void)hwnd, (void)action;
    if (data->dwStateAction == 2) { /* StateClose */
        State *s = data->hWVTStateData;
        for (Block *b = s ? s->blocks : NULL, *next; b; b = next) next = b->next, free(b);
        free(s);
        data->hWVTStateData = NULL;
        return 0;
    }
    const uint16_t *wide = data->pFile->pcwszFilePath;
    size_t units = 0;
    while (wide[units]) units++;
    char *path = calloc(3 * units + 1, 1), *in = (char *)wide, *out = path;
    size_t inLeft = 2 * units, outLeft = 3 * units;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    int32_t hr = verdict(path);
    if (data->dwStateAction == 1) { /* StateVerify */
        State *s = calloc(1, sizeof *s);
        read_signature(s, path);
        data->hWVTStateData = s;
    }
    free(path);
    return hr;
}

void *WTHelperProvDataFromStateData(void *state) { return state; }

ProviderSigner *WTHelperGetProvSignerFromChain(State *s, uint32_t signer, int32_t counterSigner, uint32_t counter)
{
    if (!s || !s->hasSigner || signer != 0) return NULL;
    if (!counterSigner) return &s->signer;
    return counter < s->signer.csCounterSigners ? &s->signer.pasCounterSigners[counter] : NULL;
}
