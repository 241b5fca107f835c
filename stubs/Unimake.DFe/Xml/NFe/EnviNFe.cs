// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Xml.NFe.EnviNFe e NFe: o lote de envio e a NF-e (conteúdo mantido como XML).
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Unimake.Business.DFe.Xml.NFe
{
    /// <summary>Lote de envio de NF-e/NFC-e (enviNFe).</summary>
    [XmlRoot("enviNFe", Namespace = "http://www.portalfiscal.inf.br/nfe")]
    public class EnviNFe
    {
        [XmlAttribute("versao")]
        public string Versao;

        [XmlElement("idLote")]
        public string IdLote;

        /// <summary>
        /// An int here; the library uses its SimNao enum.
        /// </summary>
        [XmlElement("indSinc")]
        public int IndSinc = 1;

        [XmlElement("NFe")]
        public List<NFe> NFe;
    }

    /// <summary>Uma NF-e/NFC-e; o conteúdo (infNFe, infNFeSupl, Signature) é guardado como XML, sem interpretar.</summary>
    [XmlRoot("NFe", Namespace = "http://www.portalfiscal.inf.br/nfe")]
    public class NFe
    {
        [XmlAnyElement]
        public XmlElement[] Elementos;

        [XmlAnyAttribute]
        public XmlAttribute[] Atributos;
    }
}
