/*
 * Exercises Utils and FrmLimpandoTudo directly in the test process against the working folder
 * prepared by Ambiente. Each constructor calls Ambiente.Iniciar, which does its work only once.
 * The tests cover a correction-letter result reaching the Servidor process as a JSON transaction,
 * QR code rewriting in an NFC-e file, log zipping and the cleanup of old files.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using SyraRio.Forms;
using Xunit;

namespace SyraRio.Testes
{
    /// <summary>
    /// Sharing the "Emissor" collection makes xUnit run these classes one after another over the
    /// same static Ambiente.
    /// </summary>
    [Collection("Emissor")]
    public class ArquivosTestes
    {
        public ArquivosTestes()
        {
            Ambiente.Iniciar();
        }

        [Fact]
        public void TransacaoGravadaEEntregueAoErpPelaThreadDePendencias()
        {
            string chave = Emissor.Chave("55", 900);

            // The key passed is chave + "-01", and EsperarTransacao matches dados.chaveAcesso
            // against the same string.
            Utils.ProcessaResultadoCCE(chave + "-01", "135", "Evento registrado e vinculado a NF-e", "<procEventoNFe/>");

            // Uses the default wait of 240 s.
            var dados = Ambiente.EsperarTransacao("ProcessaResultadoCCE", chave + "-01");
            Assert.Equal("18", dados["situacao"]);
            Assert.Equal("135", dados["status"]);
            Assert.Equal("Evento registrado e vinculado a NF-e", dados["motivo"]);
            Assert.Equal("<procEventoNFe/>", dados["xml"]);
            Assert.Equal(Ambiente.EMPRESA, dados["idEmpresa"]);
        }

        [Fact]
        public void QrCodeDaNFCeRecebeDigValEmHexaEONovoHash()
        {
            string url = "chNFe=" + Emissor.Chave("65", 901) + "&nVersao=100&tpAmb=2&digVal=";
            string caminho = Path.Combine(Ambiente.Raiz, "nfce-qrcode.xml");
            // The digVal placeholder is 56 zeros, and cHashQRCode initially holds the same CSC
            // code written in empresa.xml.
            Ambiente.Gravar(caminho, "<NFe><infNFeSupl><qrCode><![CDATA[http://qr.example/?" + url + new string('0', 56) +
                "&cIdToken=000001&cHashQRCode=CSC0001]]></qrCode></infNFeSupl><Signature><DigestValue>MTIzNDU2Nzg5MDEyMzQ1Njc4OTA=</DigestValue></Signature></NFe>");

            Utils.gerarQRCODE(caminho);

            // The DigestValue text has 28 characters, so its per-character hex form has 56, the
            // same length as the placeholder.
            string digVal = Utils.ConvertStringToHex("MTIzNDU2Nzg5MDEyMzQ1Njc4OTA=");
            Assert.Equal("4d54497a4e4455324e7a67354d4445794d7a51314e6a63344f54413d", digVal);
            // The expected URL keeps cIdToken, and only cHashQRCode is replaced by the computed
            // hash.
            string esperado = url + digVal + "&cIdToken=000001";
            Assert.Contains("<qrCode><![CDATA[http://qr.example/?" + esperado + "&cHashQRCode=60a3644cfb39d62a8652653412cee4f8c57d629a]]></qrCode>",
                File.ReadAllText(caminho));

            // A URL without the chNFe/digVal parameters must leave the file byte-for-byte
            // unchanged.
            string semHash = "<NFe><infNFeSupl><qrCode><![CDATA[http://qr.example/?p=" + Emissor.Chave("65", 902) + "|2|2|1|ABCDEF]]></qrCode></infNFeSupl><Signature><DigestValue>MTIz</DigestValue></Signature></NFe>";
            Ambiente.Gravar(caminho, semHash);
            Utils.gerarQRCODE(caminho);
            Assert.Equal(semHash, File.ReadAllText(caminho));
        }

        [Fact]
        public void LogsSaoCompactadosNoZip()
        {
            Utils.gravaLogs("linha de teste do zip");
            string zip = Path.Combine(Ambiente.Raiz, "logs.zip");

            Assert.True(Utils.zipArqs(zip));

            using (ZipFile arquivo = new ZipFile(zip))
            {
                // The entry name is built from today's local date, e.g. Log_2024_01_31.gat.
                ZipEntry entrada = arquivo.GetEntry("Log_" + DateTime.Now.ToString("yyyy_MM_dd") + ".gat");
                using (StreamReader leitor = new StreamReader(arquivo.GetInputStream(entrada)))
                {
                    Assert.Contains("linha de teste do zip", leitor.ReadToEnd());
                }
            }
        }

        [Fact]
        public void LimpezaApagaArquivosParadosHaMaisDeUmDiaEOsAuxiliaresDoEmissor()
        {
            string antigo = Emissor.Retorno("antigo-nfe.err");
            string novo = Emissor.Retorno("novo-nfe.err");
            Ambiente.Gravar(antigo, "x");
            Ambiente.Gravar(novo, "x");
            // Only antigo is backdated, by three days; novo keeps the current time and must
            // survive.
            File.SetLastWriteTime(antigo, DateTime.Now.AddDays(-3));
            string lote = Path.Combine(Ambiente.Pasta, Ambiente.CNPJ, "UniNfeLote.xml");
            Ambiente.Gravar(lote, "<DadosLote/>");

            // The form is created and limpando is called directly, without showing the window.
            FrmLimpandoTudo janela = new FrmLimpandoTudo();
            janela.limpando();
            janela.Close();

            Assert.False(File.Exists(antigo));
            Assert.True(File.Exists(novo));
            Assert.False(File.Exists(lote));
            // Removed by hand because the cleanup keeps recent files.
            File.Delete(novo);
        }
    }
}
