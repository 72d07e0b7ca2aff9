/*
 * Stand-in for the one kernel32.dll call that Vanara.PInvoke.Shared makes here: FormatMessage,
 * behind Win32Error.ToString() and HRESULT.ToString(). This machine has no Windows message
 * tables, so it finds no text: it returns 0 with the last error ERROR_MR_MID_NOT_FOUND, and
 * Vanara prints the error by its name alone. Built by stubs/Vanara/Vanara.csproj on non-Windows.
 */
#include <errno.h>

#define ERROR_MR_MID_NOT_FOUND 317

unsigned int FormatMessage(unsigned int flags, const void *source, unsigned int messageId,
                           unsigned int languageId, void *buffer, unsigned int size, void *arguments)
{
    errno = ERROR_MR_MID_NOT_FOUND;
    return 0;
}
