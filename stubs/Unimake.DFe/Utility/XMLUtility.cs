// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Utility.XMLUtility: (de)serialização de objetos com XmlSerializer.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Unimake.Business.DFe.Utility
{
    /// <summary>Utilitários de XML.</summary>
    public static class XMLUtility
    {
        /// <summary>Converte o documento em um objeto do tipo T (XmlSerializer).</summary>
        public static T Deserializar<T>(XmlDocument documento) where T : new()
        {
            using (XmlNodeReader leitor = new XmlNodeReader(documento.DocumentElement))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        /// <summary>Converte o objeto em documento XML (sem espaços entre tags), com o namespace dado como padrão.</summary>
        public static XmlDocument Serializar<T>(T objeto, string namespacePadrao)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", namespacePadrao ?? "");
            StringBuilder texto = new StringBuilder();
            XmlWriterSettings ajustes = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false };
            using (XmlWriter escritor = XmlWriter.Create(new StringWriter(texto), ajustes))
            {
                new XmlSerializer(typeof(T)).Serialize(escritor, objeto, namespaces);
            }
            XmlDocument documento = new XmlDocument { PreserveWhitespace = false };
            documento.LoadXml(texto.ToString());
            documento.InsertBefore(documento.CreateXmlDeclaration("1.0", "UTF-8", null), documento.DocumentElement);
            return documento;
        }
    }
}
