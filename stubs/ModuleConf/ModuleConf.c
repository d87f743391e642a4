/*
 * ModuleConf: a stand-in for ModuleConf.dll, the native library that configures the
 * serial-to-Ethernet server (the "Neport") in front of a reader module, which cannot be had here.
 * It has the eight functions that SerialOverTcpByteStream calls: open a management link to the
 * server at an address, log in, read and write its network settings, set it up for the reader,
 * reboot it, log out and close. It keeps each server's settings (by the address it was opened at)
 * for as long as the process runs: what SetIp writes, GetIp reads back. Each call returns 0 on
 * success and nonzero on failure; the timeouts are not used.
 * The build compiles it with gcc into ModuleConf.dll.so, the first name .NET looks up on Linux for
 * DllImport("ModuleConf.dll"), beside the test binaries.
 */
#include <arpa/inet.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>

#define MAX_SERVERS 16
#define MAX_LINKS 16
#define ADDR_LEN 16
/* The serial speed the reader module talks at behind the server (Neportm5eCommands uses 9600). */
#define READER_BAUD 9600

struct server
{
    char addr[ADDR_LEN];
    char user[16], passwd[16];
    char ip[ADDR_LEN], subnet[ADDR_LEN], gateway[ADDR_LEN];
    int baud;
};

struct link
{
    int open;
    int login;
    struct server *server;
};

static struct server servers[MAX_SERVERS];
static int nservers;
static struct link links[MAX_LINKS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int parse(const char *s, unsigned int *v)
{
    struct in_addr a;
    if (s == NULL || inet_pton(AF_INET, s, &a) != 1)
        return 0;
    *v = ntohl(a.s_addr);
    return 1;
}

static void format(unsigned int v, char *out)
{
    snprintf(out, ADDR_LEN, "%u.%u.%u.%u", v >> 24, (v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
}

/* A server first seen at addr: its factory settings, a /24 network with the gateway at .1. */
static struct server *find_server(const char *addr, unsigned int v)
{
    for (int i = 0; i < nservers; i++)
        if (strcmp(servers[i].addr, addr) == 0)
            return &servers[i];
    if (nservers == MAX_SERVERS)
        return NULL;
    struct server *s = &servers[nservers++];
    snprintf(s->addr, ADDR_LEN, "%s", addr);
    strcpy(s->user, "admin");
    strcpy(s->passwd, "admin");
    format(v, s->ip);
    format(0xFFFFFF00u, s->subnet);
    format((v & 0xFFFFFF00u) | 1, s->gateway);
    s->baud = 115200;
    return s;
}

/* The link h when it is open (and logged in, when login is asked for), else NULL. */
static struct link *get_link(int h, int login)
{
    if (h < 0 || h >= MAX_LINKS || !links[h].open || (login && !links[h].login))
        return NULL;
    return &links[h];
}

int OpenNeport(const char *ip, int *hdev, int timeout)
{
    unsigned int v;
    int r = -1;
    if (!parse(ip, &v) || hdev == NULL)
        return -1;
    pthread_mutex_lock(&lock);
    struct server *s = find_server(ip, v);
    for (int h = 0; s != NULL && h < MAX_LINKS; h++)
        if (!links[h].open)
        {
            links[h].open = 1;
            links[h].login = 0;
            links[h].server = s;
            *hdev = h;
            r = 0;
            break;
        }
    pthread_mutex_unlock(&lock);
    return r;
}

int LoginDM(int hNeport, const char *user, const char *passwd, int timeout)
{
    int r = -1;
    pthread_mutex_lock(&lock);
    struct link *l = get_link(hNeport, 0);
    if (l != NULL && user != NULL && passwd != NULL
        && strcmp(user, l->server->user) == 0 && strcmp(passwd, l->server->passwd) == 0)
    {
        l->login = 1;
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

int LogoutDM(int hNeport, int timeout)
{
    int r = -1;
    pthread_mutex_lock(&lock);
    struct link *l = get_link(hNeport, 1);
    if (l != NULL)
    {
        l->login = 0;
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

int CloseNeport(int hNeport)
{
    int r = -1;
    pthread_mutex_lock(&lock);
    struct link *l = get_link(hNeport, 0);
    if (l != NULL)
    {
        l->open = 0;
        l->login = 0;
        l->server = NULL;
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

/* The server restarts: every login to it ends; the links stay open until closed. */
int Reboot(int hNeport, int timeout)
{
    int r = -1;
    pthread_mutex_lock(&lock);
    struct link *l = get_link(hNeport, 1);
    if (l != NULL)
    {
        for (int h = 0; h < MAX_LINKS; h++)
            if (links[h].open && links[h].server == l->server)
                links[h].login = 0;
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

int GetIp(int hNeport, char *ip, char *subnet, char *gateway, int timeout)
{
    int r = -1;
    pthread_mutex_lock(&lock);
    struct link *l = get_link(hNeport, 1);
    if (l != NULL && ip != NULL && subnet != NULL && gateway != NULL)
    {
        strcpy(ip, l->server->ip);
        strcpy(subnet, l->server->subnet);
        strcpy(gateway, l->server->gateway);
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

/* Refuses a malformed address, a mask whose ones are not contiguous, or a gateway off the network. */
int SetIp(int hNeport, const char *ip, const char *subnet, const char *gateway, int timeout)
{
    unsigned int vip, vmask, vgw;
    int r = -1;
    if (!parse(ip, &vip) || !parse(subnet, &vmask) || !parse(gateway, &vgw))
        return -1;
    if (vmask == 0 || (~vmask & (~vmask + 1)) != 0 || (vip & vmask) != (vgw & vmask))
        return -1;
    pthread_mutex_lock(&lock);
    struct link *l = get_link(hNeport, 1);
    if (l != NULL)
    {
        format(vip, l->server->ip);
        format(vmask, l->server->subnet);
        format(vgw, l->server->gateway);
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

/* Sets the server's serial port to the reader's speed; a change needs a reboot to take effect. */
int SetReaderConf(int hNeport, int *isReboot, int timeout)
{
    int r = -1;
    pthread_mutex_lock(&lock);
    struct link *l = get_link(hNeport, 1);
    if (l != NULL && isReboot != NULL)
    {
        *isReboot = l->server->baud != READER_BAUD;
        l->server->baud = READER_BAUD;
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}
