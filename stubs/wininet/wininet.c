/* Stand-in (stub) for the Windows API wininet.dll: só InternetGetConnectedState, respondida com getifaddrs
   (conectado = alguma interface de rede não-loopback ativa e funcionando). */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define CONEXAO_LAN 0x02

/* Devolve 1 e *descricao = CONEXAO_LAN se alguma interface não-loopback está UP e RUNNING; senão 0 e *descricao = 0. */
int InternetGetConnectedState(int *descricao, int reservado)
{
    struct ifaddrs *interfaces = NULL;
    struct ifaddrs *atual;
    int conectado = 0;

    (void)reservado;
    if (getifaddrs(&interfaces) == 0)
    {
        for (atual = interfaces; atual != NULL; atual = atual->ifa_next)
        {
            unsigned int sinais = atual->ifa_flags;
            if ((sinais & IFF_UP) && (sinais & IFF_RUNNING) && !(sinais & IFF_LOOPBACK))
            {
                conectado = 1;
                break;
            }
        }
        freeifaddrs(interfaces);
    }
    if (descricao != NULL)
    {
        *descricao = conectado ? CONEXAO_LAN : 0;
    }
    return conectado;
}
