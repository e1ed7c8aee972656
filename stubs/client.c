/* Stand-in for the desktop client that starts the updater; the real client is not part of this
   project. Built as Client.exe, it appends a line with its process id to Client.exe.log beside
   its own executable, then waits until it is ended. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(void)
{
    char path[4096];
    ssize_t length = readlink("/proc/self/exe", path, sizeof path - 5);
    if (length < 0) return 1;
    strcpy(path + length, ".log");
    FILE *log = fopen(path, "a");
    if (!log) return 1;
    fprintf(log, "%d\n", (int)getpid());
    fclose(log);
    for (;;) pause();
}
