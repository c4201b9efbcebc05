/* Stand-in for Windows' kernel32.dll, for the tests off Windows only; built into the test output
   by tests/Finder.Tests.csproj and loaded through stubs/NativeStandIns.cs. It holds the four calls
   that LocalFiles and Volumes make. No Windows volume exists off Windows, so each answers as
   Windows does for a path or volume that is not connected, and saved locations resolve as
   offline. Strings are UTF-16, as the declarations' CharSet.Unicode passes them. */
#include <stdint.h>

#define DRIVE_NO_ROOT_DIR 1

uint32_t GetDriveType(const uint16_t *root) { (void)root; return DRIVE_NO_ROOT_DIR; }

int32_t GetVolumePathName(const uint16_t *path, uint16_t *root, int32_t size)
{ (void)path; (void)root; (void)size; return 0; }

int32_t GetVolumeNameForVolumeMountPoint(const uint16_t *root, uint16_t *name, int32_t size)
{ (void)root; (void)name; (void)size; return 0; }

int32_t GetVolumePathNamesForVolumeName(const uint16_t *volume, uint16_t *paths, uint32_t length, uint32_t *needed)
{ (void)volume; (void)paths; (void)length; *needed = 0; return 0; }
