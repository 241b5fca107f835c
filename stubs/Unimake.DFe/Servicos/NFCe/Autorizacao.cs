// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Servicos.NFCe.Autorizacao: monta o enviNFe e assina cada NFC-e (sem enviar).
using System.Xml;
using Unimake.Business.DFe.Security;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.NFe;

namespace Unimake.Business.DFe.Servicos.NFCe
{
    /// <summary>Autorização de NFC-e: prepara o lote enviNFe assinado com o certificado da configuração.</summary>
    public class Autorizacao
    {
        /// <summary>O enviNFe, com a infNFe de cada NFe assinada.</summary>
        public XmlDocument ConteudoXMLAssinado;

        /// <summary>
        /// Signs only; the library also sends via Executar.
        /// </summary>
        public Autorizacao(EnviNFe enviNFe, Configuracao configuracao)
        {
            ConteudoXMLAssinado = XMLUtility.Serializar(enviNFe);
            AssinaturaDigital.Assinar(ConteudoXMLAssinado, configuracao.CertificadoDigital);
        }
    }
}
