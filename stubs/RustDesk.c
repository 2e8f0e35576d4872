/*
 * Stand-in for the RustDesk client, a host program that this machine lacks. It is not RustDesk:
 * built as RustDesk.exe so that Mono lists it under the process name "RustDesk", it only says
 * that it started, with the rendezvous_server line of RustDesk2.toml, and then waits until it is
 * stopped. The line goes to standard output and to stand-in.log beside RustDesk2.toml.
 *
 * Build: cc -o stubs/RustDesk.exe stubs/RustDesk.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(void)
{
    const char *xdg = getenv("XDG_CONFIG_HOME");
    char folder[4096], path[4200], line[1024], server[1024] = "";

    if (xdg && *xdg)
        snprintf(folder, sizeof folder, "%s/RustDesk/config", xdg);
    else
        snprintf(folder, sizeof folder, "%s/.config/RustDesk/config", getenv("HOME") ? getenv("HOME") : "");

    snprintf(path, sizeof path, "%s/RustDesk2.toml", folder);
    FILE *toml = fopen(path, "r");

    /* The top-level key comes before the first section. */
    while (toml && fgets(line, sizeof line, toml) && line[0] != '[')
    {
        if (strncmp(line, "rendezvous_server", 17) == 0)
        {
            line[strcspn(line, "\r\n")] = '\0';
            snprintf(server, sizeof server, "%s", line);
        }
    }

    if (toml)
        fclose(toml);

    char message[2200];
    snprintf(message, sizeof message, "RustDesk stand-in started (pid %d): %s\n", (int)getpid(),
             *server ? server : "no rendezvous_server");
    fputs(message, stdout);
    fflush(stdout);

    snprintf(path, sizeof path, "%s/stand-in.log", folder);
    FILE *log = fopen(path, "a");

    if (log)
    {
        fputs(message, log);
        fclose(log);
    }

    for (;;)
        pause();
}
