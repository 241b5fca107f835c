/*
 * Checks NF-e and NFC-e results as the processing thread turns issuer answers into
 * ProcessaResultadoNFe transactions: authorized, denied, rejected, failing schema validation,
 * duplicated and still in process. Most tests write lot and protocol answers, register the pending
 * NF-e and wait for the transaction keyed by the chave. The duplicity tests also wait for the
 * situation request the code writes to the send folder and answer it. The last test calls
 * Utils.precessaXMLNFeSincrono directly.
 */
using System.IO;
using NFe.Components;
using Xunit;

namespace SyraRio.Testes
{
    /// <summary>
    /// Resultados de NF-e e NFC-e lidos pela thread de processamento (a empresa é assíncrona: NF-e modelo 55
    /// segue precessaXMLNFe e NFC-e, sempre síncrona, precessaXMLNFeSincrono).
    /// </summary>
    [Collection("Emissor")]
    public class ResultadosNFeTestes
    {
        public ResultadosNFeTestes()
        {
            Ambiente.Iniciar();
        }

        /// <summary>
        /// Stages the direct lot path: a -num-lot.xml naming the lot, and a -pro-rec.xml for that
        /// lot with lot status 104 around the given protocol element. For lot 12 the second file is
        /// 000000000000012-pro-rec.xml, the number padded to 15 digits.
        /// </summary>
        private static void loteSincrono(string chave, int lote, string protocolo)
        {
            Ambiente.Gravar(Emissor.Retorno(chave + "-num-lot.xml"), "<DadosLote><NumeroLoteGerado>" + lote + "</NumeroLoteGerado></DadosLote>");
            Ambiente.Gravar(Emissor.Retorno(lote.ToString("000000000000000") + "-pro-rec.xml"), Emissor.Resposta("retEnviNFe", "104", "Lote processado", protocolo));
        }

        [Fact]
        public void NFeAssincronaENFCeSincronaAutorizadasVoltamComProtocoloEProcNFe()
        {
            string nfe = Emissor.Chave("55", 1);
            // The model 55 note takes the receipt chain instead. Lot 11 gives
            // 000000000000011-rec.xml with receipt 311000000000011, which names the -pro-rec.xml
            // holding the protocol.
            Ambiente.Gravar(Emissor.Retorno(nfe + "-num-lot.xml"), "<DadosLote><NumeroLoteGerado>11</NumeroLoteGerado></DadosLote>");
            Ambiente.Gravar(Emissor.Retorno("000000000000011-rec.xml"), Emissor.Resposta("retEnviNFe", "103", "Lote recebido com sucesso", "<infRec><nRec>311000000000011</nRec></infRec>"));
            Ambiente.Gravar(Emissor.Retorno("311000000000011-pro-rec.xml"), Emissor.Resposta("retConsReciNFe", "104", "Lote processado", Emissor.Prot("NFe", nfe, "100", "131260000000011", "ZGlnMTE=")));
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, nfe + "-procNFe.xml"), "<nfeProc>" + nfe + "</nfeProc>");
            string nfce = Emissor.Chave("65", 2);
            loteSincrono(nfce, 12, Emissor.Prot("NFe", nfce, "100", "131260000000012", "ZGlnMTI="));
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, nfce + "-procNFe.xml"), "<nfeProc>" + nfce + "</nfeProc>");

            Emissor.Pendente(nfe + "-nfe.xml", Emissor.DocNFe(nfe, "55"));
            Emissor.Pendente(nfce + "-nfe.xml", Emissor.DocNFe(nfce, "65"));

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", nfe);
            Assert.Equal("13", dados["situacao"]);
            Assert.Equal("100", dados["status"]);
            Assert.Equal("131260000000011", dados["protocolo"]);
            Assert.Equal("ZGlnMTE=", dados["digVal"]);
            Assert.Equal("<nfeProc>" + nfe + "</nfeProc>", dados["xml"]);
            dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", nfce);
            Assert.Equal("13", dados["situacao"]);
            Assert.Equal("131260000000012", dados["protocolo"]);
            Assert.Equal("<nfeProc>" + nfce + "</nfeProc>", dados["xml"]);
            // After success the pending XML and the num-lot file must disappear. This is checked
            // by waiting rather than at once.
            Ambiente.Esperar(() => !Emissor.ExistePendente(nfe + "-nfe.xml") && !File.Exists(Emissor.Retorno(nfe + "-num-lot.xml")), 30, "a limpeza dos arquivos");
        }

        [Fact]
        public void NFCeDenegadaRejeitadaEInconsistente()
        {
            string denegada = Emissor.Chave("65", 3);
            // Status 110 pairs with a copy in the Denegados sent folder named -den.xml, which is
            // what the transaction returns as xml.
            loteSincrono(denegada, 13, Emissor.Prot("NFe", denegada, "110", "131260000000013", "ZGlnMTM="));
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Denegados, denegada + "-den.xml"), "<nfeProc>denegada</nfeProc>");
            string rejeitada = Emissor.Chave("65", 4);
            // The rejected protocol has an empty protocol number and digest, and only its status
            // 539 is asserted.
            loteSincrono(rejeitada, 14, Emissor.Prot("NFe", rejeitada, "539", "", ""));
            string inconsistente = Emissor.Chave("65", 5);
            // The inconsistent note has no lot at all, only a -nfe.err file, and the text after
            // Mensagem: becomes descricaoCompleta.
            Ambiente.Gravar(Emissor.Retorno(inconsistente + "-nfe.err"), "Arquivo: " + inconsistente + "-nfe.xml\nMensagem: Falha na validação do schema\n");

            Emissor.Pendente(denegada + "-nfe.xml", Emissor.DocNFe(denegada, "65"));
            Emissor.Pendente(rejeitada + "-nfe.xml", Emissor.DocNFe(rejeitada, "65"));
            Emissor.Pendente(inconsistente + "-nfe.xml", Emissor.DocNFe(inconsistente, "65"));

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", denegada);
            Assert.Equal("62", dados["situacao"]);
            Assert.Equal("<nfeProc>denegada</nfeProc>", dados["xml"]);
            dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", rejeitada);
            Assert.Equal("14", dados["situacao"]);
            Assert.Equal("539", dados["status"]);
            dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", inconsistente);
            Assert.Equal("92", dados["situacao"]);
            Assert.Equal("Falha na validação do schema", dados["descricaoCompleta"]);
        }

        [Fact]
        public void DuplicidadeConsultaASituacaoEVoltaAutorizada()
        {
            string chave = Emissor.Chave("65", 6);
            loteSincrono(chave, 16, Emissor.Prot("NFe", chave, "204", "", ""));
            Emissor.Pendente(chave + "-nfe.xml", Emissor.DocNFe(chave, "65"));

            // Status 204 makes the code write a situation request into the send folder. The test
            // checks that it names the key, deletes it, then supplies the Autorizados copy and the
            // -sit.xml answer.
            Ambiente.Esperar(() => File.Exists(Emissor.Envio(chave + "-ped-sit.xml")), 240, "o pedido de situação");
            Assert.Contains("<chNFe>" + chave + "</chNFe>", File.ReadAllText(Emissor.Envio(chave + "-ped-sit.xml")));
            File.Delete(Emissor.Envio(chave + "-ped-sit.xml"));
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, chave + "-procNFe.xml"), "<nfeProc>duplicada</nfeProc>");
            Ambiente.Gravar(Emissor.Retorno(chave + "-sit.xml"), Emissor.Resposta("retConsSitNFe", "100", "Autorizado o uso da NF-e", Emissor.Prot("NFe", chave, "100", "131260000000016", "ZGlnMTY=")));

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", chave);
            Assert.Equal("13", dados["situacao"]);
            Assert.Equal("131260000000016", dados["protocolo"]);
            Assert.Equal("<nfeProc>duplicada</nfeProc>", dados["xml"]);
        }

        [Fact]
        public void DuplicidadeComSituacaoCanceladaSemEventoAchadaPorOutraChaveDaMesmaNota()
        {
            string chave = Emissor.Chave("65", 7);
            // A second key for the same note keeps the first 38 characters of chave and replaces
            // the rest with 000171, so only the tail differs.
            string outra = chave.Substring(0, 38) + "000171";
            // Its situation answer, status 101 carrying only the chNFe, is written before the lot,
            // so it is already in place when the 204 is handled.
            Ambiente.Gravar(Emissor.Retorno(outra + "-sit.xml"), Emissor.Resposta("retConsSitNFe", "101", "Cancelamento de NF-e homologado", "<chNFe>" + outra + "</chNFe>"));
            loteSincrono(chave, 17, Emissor.Prot("NFe", chave, "204", "", ""));
            Emissor.Pendente(chave + "-nfe.xml", Emissor.DocNFe(chave, "65"));

            // The transaction comes back keyed by the other key, not the one sent, and the
            // original pending XML must still be cleaned up.
            var dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", outra);
            Assert.Equal("16", dados["situacao"]);
            Ambiente.Esperar(() => !Emissor.ExistePendente(chave + "-nfe.xml"), 30, "a limpeza do XML pendente");
        }

        [Fact]
        public void LoteEmProcessamentoNaoEncerraANota()
        {
            string chave = Emissor.Chave("65", 8);
            string protocolo = Emissor.Retorno("000000000000018-pro-rec.xml");
            Ambiente.Gravar(Emissor.Retorno(chave + "-num-lot.xml"), "<DadosLote><NumeroLoteGerado>18</NumeroLoteGerado></DadosLote>");
            // Lot status 105 with no protocol inside.
            Ambiente.Gravar(protocolo, Emissor.Resposta("retEnviNFe", "105", "Lote em processamento", ""));

            // A false result means the note is not finished, and the -pro-rec.xml must be left in
            // place.
            Assert.False(Utils.precessaXMLNFeSincrono(Emissor.Emp, chave, 0, 0));
            Assert.True(File.Exists(protocolo));
            // Both files are removed here so they do not stay in the shared return folder for
            // later tests in the collection.
            File.Delete(protocolo);
            File.Delete(Emissor.Retorno(chave + "-num-lot.xml"));
        }
    }
}
