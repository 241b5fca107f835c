/*
 * Drops an unsigned NFC-e into CalteNor/Contigencias and waits up to 120 s for the running Emissor
 * to rewrite it with an enviNFe wrapper. It then checks that the NFe element carries an XML-DSig
 * signature that references the infNFe Id and verifies against the company's certificate.
 */
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace SyraRio.Testes
{
    [Collection("Emissor")]
    public class ContingenciaTestes
    {
        public ContingenciaTestes()
        {
            Ambiente.Iniciar();
        }

        [Fact]
        public void NFCeEmContingenciaEAssinadaDeNovoComOCertificadoDaEmpresa()
        {
            string chave = Emissor.Chave("65", 70);
            string caminho = Path.Combine(Ambiente.Pasta, "CalteNor", "Contigencias", chave + "-nfe.xml");
            Ambiente.Gravar(caminho, Emissor.DocNFe(chave, "65"));

            Ambiente.Esperar(() => File.ReadAllText(caminho).Contains("<enviNFe"), 120, "a NFC-e assinada");

            XmlDocument documento = new XmlDocument();
            // Keeping whitespace leaves the signed content as written; altered whitespace would
            // change the digest.
            documento.PreserveWhitespace = true;
            documento.Load(caminho);
            // Deleted right after loading, so the file is removed whatever the assertions below
            // decide.
            File.Delete(caminho);
            XmlElement nfe = (XmlElement)documento.GetElementsByTagName("NFe", Emissor.NS_NFE)[0];
            SignedXml assinatura = new SignedXml(nfe);
            assinatura.LoadXml((XmlElement)nfe.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // Must match the Id attribute DocNFe writes, "NFe" followed by the 44-digit key.
            Assert.Equal("#NFe" + chave, ((Reference)assinatura.SignedInfo.References[0]).Uri);
            // With verifySignatureOnly set to true, only the signature value is checked, not the
            // certificate chain, which the self-signed test certificate would fail.
            Assert.True(assinatura.CheckSignature(Emissor.Emp.X509Certificado, true));
        }
    }
}
