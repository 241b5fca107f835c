// Stand-in (stub) for UniNFe's NFe.Components.Functions: só _FindEmpresaByThread, o índice da empresa com que a thread atual trabalha.
using System;

namespace NFe.Components
{
    /// <summary>Funções auxiliares compartilhadas.</summary>
    public static class Functions
    {
        // Índice + 1 (0 = nenhum), pois campos [ThreadStatic] começam em zero em cada thread.
        [ThreadStatic]
        private static int indiceMaisUm;

        /// <summary>Índice, em Empresas.Configuracoes, da empresa achada pelo último FindConfEmpresa desta thread; -1 se nenhuma.</summary>
        public static int _FindEmpresaByThread()
        {
            return indiceMaisUm - 1;
        }

        /// <summary>Registra (por thread) o índice da empresa em uso; -1 limpa.</summary>
        internal static void DefinirEmpresaDaThread(int indice)
        {
            indiceMaisUm = indice < 0 ? 0 : indice + 1;
        }
    }
}
