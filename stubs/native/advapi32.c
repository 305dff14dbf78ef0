/* Stand-in for the Credential Manager part of Windows' advapi32.dll on Linux, built as advapi32.dll.so
 * so that DllImport("advapi32.dll") in CredentialStore.cs finds it. It holds only CredReadW and CredFree,
 * with the CREDENTIAL layout CredentialStore.cs declares (64-bit, sequential, UTF-16 strings).
 * The secret of the generic credential <target> is the content of the file ~/.credential-manager/<target>. */
#include <stdio.h>
#include <string.h>
#include "utf16.h"

#define CRED_TYPE_GENERIC 1

typedef struct {
    uint32_t Flags, Type;
    char16_t *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    unsigned char *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    char16_t *TargetAlias, *UserName;
} CREDENTIALW;

/* TRUE with one block, to be released with CredFree, holding the credential, its target name and its
 * blob; FALSE when no generic credential is stored for target. */
int32_t CredReadW(const char16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    if (type != CRED_TYPE_GENERIC) return 0;
    char *name = utf16_to_utf8(target), path[4096];
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.credential-manager/%s", home ? home : ".", name);
    free(name);
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    size_t target_bytes = (utf16_len(target) + 1) * sizeof(char16_t);
    CREDENTIALW *c = calloc(1, sizeof *c + target_bytes + (size > 0 ? size : 0));
    c->Type = type;
    c->TargetName = (char16_t *)(c + 1);
    memcpy(c->TargetName, target, target_bytes);
    c->CredentialBlob = (unsigned char *)c->TargetName + target_bytes;
    c->CredentialBlobSize = size > 0 ? fread(c->CredentialBlob, 1, size, file) : 0;
    fclose(file);
    *credential = c;
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
