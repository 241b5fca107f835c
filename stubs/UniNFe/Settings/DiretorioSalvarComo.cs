// Stand-in (stub) for UniNFe's NFe.Settings.DiretorioSalvarComo: a subpasta por data ("AM": ano e mês) dos XML enviados.
using System;

namespace NFe.Settings
{
    /// <summary>Subpasta por ano e mês onde o emissor guarda os XML enviados.</summary>
    public class DiretorioSalvarComo
    {
        /// <summary>Nome da subpasta para a data, terminado por barra invertida (ex.: 11/12/2026 dá "202612\").</summary>
        public string ToString(DateTime data)
        {
            return data.ToString("yyyyMM") + "\\";
        }
    }
}
