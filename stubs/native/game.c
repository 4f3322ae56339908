/* Stand-in for the game client's main.exe: a native program that stays running until it is closed
   (SIGTERM, SIGINT or SIGHUP, e.g. pkill -x main.exe). */
#include <signal.h>
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
