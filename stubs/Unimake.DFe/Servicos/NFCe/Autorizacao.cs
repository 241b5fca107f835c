// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Servicos.NFCe.Autorizacao: monta o enviNFe e assina cada NFC-e (sem enviar).
using System;
using System.Xml;
using Unimake.Business.DFe.Security;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.NFe;

namespace Unimake.Business.DFe.Servicos.NFCe
{
    /// <summary>Autorização de NFC-e: prepara o lote enviNFe assinado com o certificado da configuração.</summary>
    public class Autorizacao
    {
        /// <summary>Lote de origem.</summary>
        public EnviNFe EnviNFe { get; private set; }
        /// <summary>Configuração usada.</summary>
        public Configuracao Configuracao { get; private set; }
        /// <summary>O enviNFe, com a infNFe de cada NFe assinada (Signature como último filho de NFe).</summary>
        public XmlDocument ConteudoXMLAssinado { get; private set; }

        /// <summary>Monta o XML do lote e assina cada NFe.</summary>
        public Autorizacao(EnviNFe enviNFe, Configuracao configuracao)
        {
            if (enviNFe == null)
            {
                throw new ArgumentNullException("enviNFe");
            }
            if (configuracao == null)
            {
                throw new ArgumentNullException("configuracao");
            }
            EnviNFe = enviNFe;
            Configuracao = configuracao;
            XmlDocument documento = XMLUtility.Serializar(enviNFe, Xml.NFe.NFe.Namespace);
            AssinaturaDigital.Assinar(documento, configuracao.CertificadoDigital, "NFe", "infNFe", "Id");
            ConteudoXMLAssinado = documento;
        }
    }
}
