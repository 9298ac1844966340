/* Stand-in for Windows' shell32.dll: only SHGetFolderPath, and of its folders only 5 (Documents),
   answered as $HOME/Documents. Built by src/Program.csproj as shell32.dll.so beside the program. */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_PERSONAL 5
#define MAX_PATH 260
#define E_INVALIDARG ((int)0x80070057)

int SHGetFolderPath(void *hwndOwner, int nFolder, void *hToken, unsigned int dwFlags, char *pszPath)
{
    const char *home = getenv("HOME");
    if (nFolder != CSIDL_PERSONAL || home == NULL)
        return E_INVALIDARG;
    snprintf(pszPath, MAX_PATH, "%s/Documents", home);
    return 0;
}
