// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Servicos.Configuracao, TipoEmissao e TipoDFe: a configuração do serviço.
using System.Security.Cryptography.X509Certificates;

namespace Unimake.Business.DFe.Servicos
{
    /// <summary>Forma de emissão do documento (tpEmis).</summary>
    public enum TipoEmissao
    {
        /// <summary>
        /// Unlike the library, contingency forms are missing.
        /// </summary>
        Normal = 1
    }

    /// <summary>Tipo do documento fiscal eletrônico (valor = modelo).</summary>
    public enum TipoDFe
    {
        NFCe = 65
    }

    /// <summary>Configuração de um serviço: certificado, tipo de documento, forma de emissão e CSC.</summary>
    public class Configuracao
    {
        public TipoEmissao TipoEmissao;
        public X509Certificate2 CertificadoDigital;
        public TipoDFe TipoDFe;
        public string CSC = "";
        public int CSCIDToken;
    }
}
