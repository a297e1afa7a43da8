/*
 * Stand-in for the cabinet client process, a host program that cannot run here. It only waits
 * until it is killed, so that DocabDbControl can stop it (by its name, DocodemoCabinet) and start
 * it again. Built as DocodemoCabinet.exe beside DocabDbControl.exe.
 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
