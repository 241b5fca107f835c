// Stand-in (stub) for UniNFe's NFe.Components.Functions: só _FindEmpresaByThread, o índice da empresa com que a thread atual trabalha.
using System;

namespace NFe.Components
{
    /// <summary>Funções auxiliares compartilhadas.</summary>
    public static class Functions
    {
        /// <summary>Índice, em Empresas.Configuracoes, da empresa achada pelo último FindConfEmpresa desta thread.</summary>
        [ThreadStatic]
        internal static int empresaDaThread;

        public static int _FindEmpresaByThread()
        {
            return empresaDaThread;
        }
    }
}
