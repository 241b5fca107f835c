// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Servicos.Configuracao, TipoEmissao e TipoDFe: a configuração do serviço.
using System.Security.Cryptography.X509Certificates;

namespace Unimake.Business.DFe.Servicos
{
    /// <summary>Forma de emissão do documento (tpEmis).</summary>
    public enum TipoEmissao
    {
        Normal = 1,
        ContingenciaFSIA = 2,
        ContingenciaEPEC = 4,
        ContingenciaFSDA = 5,
        ContingenciaSVCAN = 6,
        ContingenciaSVCRS = 7,
        ContingenciaOffLine = 9
    }

    /// <summary>Tipo do documento fiscal eletrônico (valor = modelo).</summary>
    public enum TipoDFe
    {
        NFe = 55,
        CTe = 57,
        MDFe = 58,
        NFCe = 65
    }

    /// <summary>Configuração de um serviço: certificado, tipo de documento, forma de emissão e CSC.</summary>
    public class Configuracao
    {
        /// <summary>Forma de emissão.</summary>
        public TipoEmissao TipoEmissao { get; set; } = TipoEmissao.Normal;
        /// <summary>Certificado digital que assina os documentos (precisa ter a chave privada).</summary>
        public X509Certificate2 CertificadoDigital { get; set; }
        /// <summary>Tipo de documento.</summary>
        public TipoDFe TipoDFe { get; set; } = TipoDFe.NFe;
        /// <summary>Código de Segurança do Contribuinte (NFC-e).</summary>
        public string CSC { get; set; } = "";
        /// <summary>Identificador (id token) do CSC (NFC-e).</summary>
        public int CSCIDToken { get; set; }
    }
}
