// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Utility.XMLUtility: (de)serialização de objetos com XmlSerializer.
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Unimake.Business.DFe.Utility
{
    /// <summary>Utilitários de XML.</summary>
    public static class XMLUtility
    {
        /// <summary>Converte o documento em um objeto do tipo T (XmlSerializer).</summary>
        public static T Deserializar<T>(XmlDocument documento)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new XmlNodeReader(documento.DocumentElement));
        }

        /// <summary>Converte o objeto em documento XML, sem espaços entre as tags.</summary>
        public static XmlDocument Serializar<T>(T objeto)
        {
            StringWriter texto = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(texto, objeto);
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(texto.ToString());
            ((XmlDeclaration)documento.FirstChild).Encoding = "utf-8";
            return documento;
        }
    }
}
