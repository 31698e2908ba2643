/* Stand-in for the game, not the game: a process that runs from the installed path until it is
 * closed (SIGTERM, or Ctrl+C), or for as many seconds as its first argument says. */
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    int seconds = argc > 1 ? atoi(argv[1]) : 0;
    if (seconds > 0)
        sleep(seconds);
    else
        for (;;)
            pause();
    return 0;
}
