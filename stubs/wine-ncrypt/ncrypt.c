/* Stand-in for the part of Windows' ncrypt.dll that Wine lacks: Wine 8 imports only RSA keys in
 * NCryptImportKey, while .NET's ECDsa imports P-256 public keys through it to verify AlriVan's
 * signed releases. This replacement holds only the calls that path makes and hands the real work
 * on to Wine's bcrypt.dll. stubs/start-setup.sh builds it with MinGW and loads it in place of
 * Wine's ncrypt.dll for the Setup alone. */
#include <windows.h>
#include <bcrypt.h>
#include <ncrypt.h>

struct object
{
    BOOL key;
    BCRYPT_ALG_HANDLE algorithm;
    BCRYPT_KEY_HANDLE handle;
};

static SECURITY_STATUS status(NTSTATUS value)
{
    if (value == 0) return ERROR_SUCCESS;
    return value == (NTSTATUS)0xC000A000 /* STATUS_INVALID_SIGNATURE */ ? NTE_BAD_SIGNATURE : NTE_INVALID_PARAMETER;
}

__declspec(dllexport) SECURITY_STATUS WINAPI NCryptOpenStorageProvider(NCRYPT_PROV_HANDLE *provider, LPCWSTR name, DWORD flags)
{
    struct object *object = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, sizeof(*object));
    if (!object) return NTE_NO_MEMORY;
    *provider = (NCRYPT_PROV_HANDLE)object;
    return ERROR_SUCCESS;
}

/* Only P-256 ECDSA public keys, which .NET hands over in the blob that names P-256 by its magic. */
__declspec(dllexport) SECURITY_STATUS WINAPI NCryptImportKey(NCRYPT_PROV_HANDLE provider, NCRYPT_KEY_HANDLE decrypt,
    LPCWSTR type, NCryptBufferDesc *parameters, NCRYPT_KEY_HANDLE *key, BYTE *data, DWORD size, DWORD flags)
{
    BCRYPT_ECCKEY_BLOB *header = (BCRYPT_ECCKEY_BLOB *)data;
    struct object *object;
    NTSTATUS result;

    if (decrypt || lstrcmpW(type, BCRYPT_ECCPUBLIC_BLOB) || size != sizeof(*header) + 64
        || header->dwMagic != BCRYPT_ECDSA_PUBLIC_P256_MAGIC) return NTE_NOT_SUPPORTED;

    if (!(object = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, sizeof(*object)))) return NTE_NO_MEMORY;
    object->key = TRUE;
    result = BCryptOpenAlgorithmProvider(&object->algorithm, BCRYPT_ECDSA_P256_ALGORITHM, NULL, 0);
    if (!result) result = BCryptImportKeyPair(object->algorithm, NULL, BCRYPT_ECCPUBLIC_BLOB, &object->handle, data, size, 0);
    if (result)
    {
        if (object->algorithm) BCryptCloseAlgorithmProvider(object->algorithm, 0);
        HeapFree(GetProcessHeap(), 0, object);
        return status(result);
    }
    *key = (NCRYPT_KEY_HANDLE)object;
    return ERROR_SUCCESS;
}

__declspec(dllexport) SECURITY_STATUS WINAPI NCryptGetProperty(NCRYPT_HANDLE handle, LPCWSTR property, BYTE *output,
    DWORD size, DWORD *result, DWORD flags)
{
    const void *value;
    DWORD length, number;

    if (!lstrcmpW(property, NCRYPT_ALGORITHM_GROUP_PROPERTY)) value = NCRYPT_ECDSA_ALGORITHM_GROUP;
    else if (!lstrcmpW(property, NCRYPT_ALGORITHM_PROPERTY)) value = BCRYPT_ECDSA_P256_ALGORITHM;
    else if (!lstrcmpW(property, NCRYPT_LENGTH_PROPERTY)) number = 256, value = &number;
    else if (!lstrcmpW(property, NCRYPT_EXPORT_POLICY_PROPERTY)) number = NCRYPT_ALLOW_EXPORT_FLAG | NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG, value = &number;
    else return NTE_NOT_SUPPORTED;
    length = value == &number ? sizeof(number) : (lstrlenW(value) + 1) * sizeof(WCHAR);
    *result = length;
    if (!output) return ERROR_SUCCESS;
    if (size < length) return NTE_BUFFER_TOO_SMALL;
    memcpy(output, value, length);
    return ERROR_SUCCESS;
}

__declspec(dllexport) SECURITY_STATUS WINAPI NCryptSetProperty(NCRYPT_HANDLE handle, LPCWSTR property, BYTE *input,
    DWORD size, DWORD flags)
{
    return ERROR_SUCCESS;
}

__declspec(dllexport) SECURITY_STATUS WINAPI NCryptVerifySignature(NCRYPT_KEY_HANDLE key, void *padding, BYTE *hash,
    DWORD hashSize, BYTE *signature, DWORD signatureSize, DWORD flags)
{
    struct object *object = (struct object *)key;
    return status(BCryptVerifySignature(object->handle, NULL, hash, hashSize, signature, signatureSize, 0));
}

__declspec(dllexport) SECURITY_STATUS WINAPI NCryptFreeObject(NCRYPT_HANDLE handle)
{
    struct object *object = (struct object *)handle;
    if (object->key)
    {
        BCryptDestroyKey(object->handle);
        BCryptCloseAlgorithmProvider(object->algorithm, 0);
    }
    HeapFree(GetProcessHeap(), 0, object);
    return ERROR_SUCCESS;
}
