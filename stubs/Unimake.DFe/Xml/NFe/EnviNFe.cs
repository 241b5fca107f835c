// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Xml.NFe.EnviNFe e NFe: o lote de envio e a NF-e (conteúdo mantido como XML).
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Unimake.Business.DFe.Xml.NFe
{
    /// <summary>Lote de envio de NF-e/NFC-e (enviNFe).</summary>
    [XmlRoot("enviNFe", Namespace = Xml.NFe.NFe.Namespace)]
    public class EnviNFe
    {
        /// <summary>Versão do leiaute (ex.: "4.00").</summary>
        [XmlAttribute("versao")]
        public string Versao { get; set; } = "4.00";

        /// <summary>Número do lote (até 15 dígitos).</summary>
        [XmlElement("idLote")]
        public string IdLote { get; set; }

        /// <summary>Processamento síncrono (1) ou assíncrono (0).</summary>
        [XmlElement("indSinc")]
        public int IndSinc { get; set; } = 1;

        /// <summary>Documentos do lote.</summary>
        [XmlElement("NFe")]
        public List<NFe> NFe { get; set; } = new List<NFe>();
    }

    /// <summary>Uma NF-e/NFC-e; o conteúdo (infNFe, infNFeSupl, Signature) é guardado como XML, sem interpretar.</summary>
    [XmlRoot("NFe", Namespace = Namespace)]
    public class NFe
    {
        /// <summary>Namespace do portal fiscal.</summary>
        public const string Namespace = "http://www.portalfiscal.inf.br/nfe";

        /// <summary>Elementos filhos de NFe, na ordem original.</summary>
        [XmlAnyElement]
        public XmlElement[] Elementos { get; set; }

        /// <summary>Atributos de NFe (além das declarações de namespace).</summary>
        [XmlAnyAttribute]
        public XmlAttribute[] Atributos { get; set; }
    }
}
