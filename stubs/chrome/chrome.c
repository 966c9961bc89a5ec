/* Stand-in for Chromium's chrome.exe (Windows x64): Chromium is a host program and is not rebuilt.
   It appends the arguments it was started with, one per line in UTF-8, to
   calnodex-stub-chrome-args.txt inside the directory of its --user-data-dir= argument (created when
   missing), then exits 0 (1 without that argument or when the file cannot be written).
   Built by scripts/bundle.sh: x86_64-w64-mingw32-gcc -municode -mwindows. */
#include <windows.h>
#include <wchar.h>

static void put(HANDLE file, const wchar_t *text)
{
    static char buffer[3 * 32768];
    int length = WideCharToMultiByte(CP_UTF8, 0, text, -1, buffer, sizeof buffer, NULL, NULL);
    DWORD written;
    if (length <= 0) length = 1;
    buffer[length - 1] = '\n';
    WriteFile(file, buffer, (DWORD)length, &written, NULL);
}

int wmain(int argc, wchar_t **argv)
{
    static const wchar_t prefix[] = L"--user-data-dir=";
    wchar_t path[32768];
    const wchar_t *directory = NULL;
    for (int i = 1; i < argc && !directory; i++)
        if (wcsncmp(argv[i], prefix, wcslen(prefix)) == 0) directory = argv[i] + wcslen(prefix);
    if (!directory || !*directory) return 1;
    if (_snwprintf(path, 32767, L"%ls\\calnodex-stub-chrome-args.txt", directory) < 0) return 1;
    path[32767] = 0;
    for (wchar_t *p = path + 1; *p; p++)
        if ((*p == L'\\' || *p == L'/') && p[-1] != L':') { wchar_t c = *p; *p = 0; CreateDirectoryW(path, NULL); *p = c; }
    HANDLE file = CreateFileW(path, FILE_APPEND_DATA, FILE_SHARE_READ, NULL, OPEN_ALWAYS, FILE_ATTRIBUTE_NORMAL, NULL);
    if (file == INVALID_HANDLE_VALUE) return 1;
    for (int i = 1; i < argc; i++) put(file, argv[i]);
    CloseHandle(file);
    return 0;
}
