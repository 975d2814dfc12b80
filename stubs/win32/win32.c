/*
 * Stand-in for the Windows calls that the program imports from kernel32.dll and ntdll.dll, for
 * running under Mono on Linux (mapped by <dllmap> in AppVolumes.exe.config and
 * AppVolumes.Direct.PowerShell.dll.config). Signatures follow the DllImports in the C# files.
 * Under Mono, Marshal.GetLastWin32Error reads errno.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <wctype.h>
#include <sys/syscall.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

/* ---- Logger ---- */

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* ---- ConsoleUtils: a plain stand-in for the Windows console ---- */

/* A handle is the file descriptor plus one, so that no standard handle is the null handle. */
void *GetStdHandle(int32_t nStdHandle)
{
    return (void *)(intptr_t)(-10 - nStdHandle + 1);
}

/* Succeeds on a terminal; a file or pipe is not a console. */
int32_t GetConsoleMode(void *hConsoleHandle, uint32_t *lpMode)
{
    if (isatty((int)(intptr_t)hConsoleHandle - 1))
    {
        *lpMode = 3;
        return 1;
    }
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

/* The process already writes to the terminal it was started from. */
int32_t AttachConsole(int32_t dwProcessId)
{
    (void)dwProcessId;
    return 1;
}

int32_t FreeConsole(void)
{
    return 1;
}

/* Only "CONIN$" is opened: the terminal, or INVALID_HANDLE_VALUE when there is none. */
void *CreateFileW(const uint16_t *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode, void *lpSecurityAttributes,
                  uint32_t dwCreationDisposition, uint32_t dwFlagsAndAttributes, void *hTemplateFile)
{
    (void)lpFileName; (void)dwDesiredAccess; (void)dwShareMode; (void)lpSecurityAttributes;
    (void)dwCreationDisposition; (void)dwFlagsAndAttributes; (void)hTemplateFile;
    return (void *)(intptr_t)open("/dev/tty", O_WRONLY);
}

/* A terminal's shell prompts again by itself, so the key events are taken and dropped. */
int32_t WriteConsoleInputW(void *hConsoleInput, const void *lpBuffer, uint32_t nLength, uint32_t *lpNumberOfEventsWritten)
{
    (void)hConsoleInput; (void)lpBuffer;
    *lpNumberOfEventsWritten = nLength;
    return 1;
}

/* ---- Utils.GetPackageFamilyName ---- */

/*
 * "Name_Version_Arch_ResourceId_PublisherId" gives "Name_PublisherId". Lengths count the
 * terminating null; a buffer that is too small gives ERROR_INSUFFICIENT_BUFFER and the length
 * needed.
 */
int32_t PackageFamilyNameFromFullName(const uint16_t *packageFullName, uint32_t *packageFamilyNameLength, uint16_t *packageFamilyName)
{
    const uint16_t *parts[5];
    int count = 1;
    size_t len = 0;
    uint32_t nameLen, publisherLen, needed;

    if (packageFullName == NULL || packageFamilyNameLength == NULL)
    {
        return ERROR_INVALID_PARAMETER;
    }
    parts[0] = packageFullName;
    for (; packageFullName[len] != 0; len++)
    {
        if (packageFullName[len] == '_')
        {
            if (count == 5)
            {
                return ERROR_INVALID_PARAMETER;
            }
            parts[count++] = packageFullName + len + 1;
        }
    }
    if (count != 5)
    {
        return ERROR_INVALID_PARAMETER;
    }
    nameLen = (uint32_t)(parts[1] - parts[0] - 1);
    publisherLen = (uint32_t)(packageFullName + len - parts[4]);
    if (nameLen == 0 || publisherLen == 0)
    {
        return ERROR_INVALID_PARAMETER;
    }

    needed = nameLen + 1 + publisherLen + 1;
    if (packageFamilyName == NULL || *packageFamilyNameLength < needed)
    {
        *packageFamilyNameLength = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(packageFamilyName, parts[0], nameLen * sizeof(uint16_t));
    packageFamilyName[nameLen] = '_';
    memcpy(packageFamilyName + nameLen + 1, parts[4], publisherLen * sizeof(uint16_t));
    packageFamilyName[needed - 1] = 0;
    *packageFamilyNameLength = needed;
    return 0;
}

/* ---- HashGenerator ---- */

typedef struct
{
    uint16_t Length;
    uint16_t MaximumLength;
    const uint16_t *Buffer;
} UNICODE_STRING;

/* Buffer points at the source string; the lengths are in bytes. */
void RtlInitUnicodeString(UNICODE_STRING *DestinationString, const uint16_t *SourceString)
{
    size_t len = 0;
    while (SourceString != NULL && SourceString[len] != 0)
    {
        len++;
    }
    DestinationString->Length = (uint16_t)(len * sizeof(uint16_t));
    DestinationString->MaximumLength = (uint16_t)((len + 1) * sizeof(uint16_t));
    DestinationString->Buffer = SourceString;
}

/* HASH_STRING_ALGORITHM_X65599 (0): h = h * 65599 + c over the UTF-16 units, in 32 bits. */
uint32_t RtlHashUnicodeString(const UNICODE_STRING *String, int32_t CaseInSensitive, uint32_t HashAlgorithm, uint32_t *HashValue)
{
    uint32_t hash = 0;
    size_t i;

    if (String == NULL || HashValue == NULL || HashAlgorithm != 0)
    {
        return 0xC000000Du; /* STATUS_INVALID_PARAMETER */
    }
    for (i = 0; i < String->Length / sizeof(uint16_t); i++)
    {
        uint32_t c = String->Buffer[i];
        if (CaseInSensitive)
        {
            c = (uint32_t)towupper((wint_t)c);
        }
        hash = hash * 65599u + c;
    }
    *HashValue = hash;
    return 0;
}
