/*
 * Stand-in for the Adel encoder library AdelDll\MainDll.dll, the driver of a card encoder that
 * can't be had here. It holds only the three functions SuhAdelCardInterface calls: it checks what
 * it is handed, prints the card instead of encoding it and returns the codes getFailReason knows.
 * The build compiles it into the service's folder as libMainDll.so; App.config maps the DLL to it.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

static int session = 0;
static int64_t next_card = 1;

/* 0 for a lock software number 1..10, else 21 (version not supported). Opens a session. */
int Init(int software, const char *server, const char *username, int port, int encoders, int tmencoder)
{
    if (software < 1 || software > 10)
        return 21;
    session = 1;
    return 0;
}

/* 20 without a session, 29 for an empty room, 30 unless stime is 24 digits (start and end as
   yyyyMMddHHmm) that end after they start; else prints the card and returns its number. */
int NewKey(const char *room, const char *gate, const char *stime, const char *guestname,
           const char *guestid, int overflag, int64_t *cardno, const char *track1,
           const char *track2, int breakfast)
{
    if (!session)
        return 20;
    if (room[0] == '\0')
        return 29;
    if (strlen(stime) != 24 || strspn(stime, "0123456789") != 24 || strncmp(stime + 12, stime, 12) <= 0)
        return 30;
    *cardno = next_card++;
    printf("Adel card %lld: room %s, gates %s, guest %s (%s), valid %.12s to %.12s\n",
           (long long)*cardno, room, gate, guestname, guestid, stime, stime + 12);
    fflush(stdout);
    return 0;
}

int endsession(void)
{
    session = 0;
    return 0;
}
