// Stand-in (stub) for Unimake.DFe's Unimake.Business.DFe.Security (assinatura XML): assinatura XML-DSig envelopada, RSA-SHA1 + C14N.
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Unimake.Business.DFe.Security
{
    /// <summary>Assina documentos fiscais (XML-DSig envelopada, como exige a SEFAZ).</summary>
    public static class AssinaturaDigital
    {
        /// <summary>
        /// Assina a infNFe de cada NFe do documento (referência "#" + Id): remove a assinatura anterior
        /// e acrescenta a nova Signature como último filho da NFe.
        /// </summary>
        public static void Assinar(XmlDocument documento, X509Certificate2 certificado)
        {
            foreach (XmlElement nfe in documento.GetElementsByTagName("NFe", documento.DocumentElement.NamespaceURI))
            {
                XmlNode antiga = nfe["Signature", SignedXml.XmlDsigNamespaceUrl];
                if (antiga != null)
                {
                    nfe.RemoveChild(antiga);
                }

                SignedXml assinado = new SignedXml(documento);
                assinado.SigningKey = certificado.GetRSAPrivateKey();
                assinado.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;
                assinado.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + nfe["infNFe", nfe.NamespaceURI].GetAttribute("Id"));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinado.AddReference(referencia);
                assinado.KeyInfo = new KeyInfo();
                assinado.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinado.ComputeSignature();
                nfe.AppendChild(documento.ImportNode(assinado.GetXml(), true));
            }
        }
    }
}
