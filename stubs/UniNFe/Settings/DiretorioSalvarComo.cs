// Stand-in (stub) for UniNFe's NFe.Settings.DiretorioSalvarComo: o modelo da subpasta por data onde os XML enviados são guardados.
using System;
using System.Text;

namespace NFe.Settings
{
    /// <summary>
    /// Modelo de subpasta por data: cada letra vira uma parte da data (A = ano com 4 dígitos, M = mês, D = dia);
    /// outros caracteres são ignorados. Vazio equivale a "AM".
    /// </summary>
    public class DiretorioSalvarComo
    {
        /// <summary>Modelo como está na configuração (ex.: "AM").</summary>
        public string Modelo { get; private set; }

        /// <summary>Cria o modelo a partir do texto da configuração.</summary>
        public DiretorioSalvarComo(string modelo)
        {
            Modelo = string.IsNullOrWhiteSpace(modelo) ? "AM" : modelo.Trim();
        }

        /// <summary>Nome da subpasta para a data, terminado por barra invertida (ex.: "AM" e 11/12/2026 dão "202612\").</summary>
        public string ToString(DateTime data)
        {
            StringBuilder pasta = new StringBuilder();
            foreach (char letra in Modelo.ToUpperInvariant())
            {
                switch (letra)
                {
                    case 'A': pasta.Append(data.ToString("yyyy")); break;
                    case 'M': pasta.Append(data.ToString("MM")); break;
                    case 'D': pasta.Append(data.ToString("dd")); break;
                }
            }
            return pasta.Append('\\').ToString();
        }

        /// <summary>O próprio modelo.</summary>
        public override string ToString()
        {
            return Modelo;
        }
    }
}
