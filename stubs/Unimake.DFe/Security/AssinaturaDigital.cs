// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Security (assinatura XML): assinatura XML-DSig envelopada, RSA-SHA1 + C14N.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Unimake.Business.DFe.Security
{
    /// <summary>Assina documentos fiscais (XML-DSig envelopada, como exige a SEFAZ).</summary>
    public static class AssinaturaDigital
    {
        /// <summary>
        /// Assina, em cada elemento tagPai do documento (ex.: NFe), o filho tagAssinar (ex.: infNFe) referenciado por "#" + atributo Id:
        /// remove assinaturas anteriores desse pai e acrescenta a nova Signature como último filho dele.
        /// </summary>
        public static void Assinar(XmlDocument documento, X509Certificate2 certificado, string tagPai = "NFe", string tagAssinar = "infNFe", string atributoId = "Id")
        {
            if (certificado == null)
            {
                throw new ArgumentNullException("certificado", "Certificado digital não informado para assinar o XML.");
            }
            RSA chave = certificado.GetRSAPrivateKey();
            if (chave == null)
            {
                throw new CryptographicException("O certificado digital não tem chave privada RSA: não pode assinar.");
            }
            List<XmlElement> pais = new List<XmlElement>();
            foreach (XmlNode no in documento.GetElementsByTagName(tagPai, "*"))
            {
                pais.Add((XmlElement)no);
            }
            if (pais.Count == 0 && documento.DocumentElement != null && documento.DocumentElement.LocalName == tagPai)
            {
                pais.Add(documento.DocumentElement);
            }
            foreach (XmlElement pai in pais)
            {
                XmlElement assinar = null;
                List<XmlNode> assinaturasAntigas = new List<XmlNode>();
                foreach (XmlNode filho in pai.ChildNodes)
                {
                    if (filho.LocalName == "Signature" && filho.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
                    {
                        assinaturasAntigas.Add(filho);
                    }
                    else if (assinar == null && filho.LocalName == tagAssinar && filho is XmlElement)
                    {
                        assinar = (XmlElement)filho;
                    }
                }
                if (assinar == null)
                {
                    throw new XmlException("A tag " + tagAssinar + " a assinar não existe em " + tagPai + ".");
                }
                string id = assinar.GetAttribute(atributoId);
                if (string.IsNullOrEmpty(id))
                {
                    throw new XmlException("A tag " + tagAssinar + " não tem o atributo " + atributoId + ".");
                }
                foreach (XmlNode antiga in assinaturasAntigas)
                {
                    pai.RemoveChild(antiga);
                }
                pai.AppendChild(documento.ImportNode(GerarAssinatura(documento, id, certificado, chave), true));
            }
        }

        /// <summary>Verifica a Signature filha de pai com o certificado dado (assinatura e certificado).</summary>
        public static bool Verificar(XmlElement pai, X509Certificate2 certificado)
        {
            foreach (XmlNode filho in pai.ChildNodes)
            {
                if (filho.LocalName == "Signature" && filho.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
                {
                    SignedXml assinado = new SignedXml(pai);
                    assinado.LoadXml((XmlElement)filho);
                    return assinado.CheckSignature(certificado, true);
                }
            }
            return false;
        }

        private static XmlElement GerarAssinatura(XmlDocument documento, string id, X509Certificate2 certificado, RSA chave)
        {
            SignedXml assinado = new SignedXml(documento) { SigningKey = chave };
            assinado.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;
            assinado.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            Reference referencia = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinado.AddReference(referencia);

            KeyInfo informacaoChave = new KeyInfo();
            informacaoChave.AddClause(new KeyInfoX509Data(certificado));
            assinado.KeyInfo = informacaoChave;

            assinado.ComputeSignature();
            return assinado.GetXml();
        }
    }
}
