/*
 * Exercises MDF-e handling in two ways: by registering pending files for the result thread, and by
 * calling Utils.precessaXMLMDFe directly. The first test stages answers for an authorization, a
 * query of MDF-e not yet closed and a closing event, then reads the three transactions back by key
 * or query prefix. The second follows the num-lot, rec and pro-rec files from lot number to
 * receipt number. In one run the chain ends in an error file at the receipt query; in the other it
 * ends in an error file at lot sending, and a situation answer supplies the result instead.
 */
using System.IO;
using NFe.Components;
using Xunit;

namespace SyraRio.Testes
{
    /// <summary>
    /// MDF-e autorizado, consulta de não encerrados e evento de encerramento, pela thread de resultados.
    /// </summary>
    [Collection("Emissor")]
    public class MDFeTestes
    {
        public MDFeTestes()
        {
            Ambiente.Iniciar();
        }

        [Fact]
        public void MDFeAutorizadoNaoEncerradosEEncerramento()
        {
            string mdfe = Emissor.Chave("58", 40);
            // The MDF-e answers pass Emissor.NS_MDFE, so they are built in the MDF-e namespace
            // rather than the NF-e one used elsewhere.
            Ambiente.Gravar(Emissor.Retorno(mdfe + "-pro-rec.xml"), Emissor.Resposta("retMDFe", "104", "Arquivo processado", Emissor.Prot("MDFe", mdfe, "100", "931260000000040", "ZGlnNDA="), Emissor.NS_MDFE));
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, mdfe + "-procMDFe.xml"), "<mdfeProc>autorizado</mdfeProc>");
            // The query prefix ties the -ped-cons-mdfe-naoenc.xml pending file to this
            // -ret-cons-mdfe-naoenc.xml answer, whose two infMDFe entries are reported back below.
            string consulta = "20261211000041";
            Ambiente.Gravar(Emissor.Retorno(consulta + "-ret-cons-mdfe-naoenc.xml"), Emissor.Resposta("retConsMDFeNaoEnc", "111", "Consulta não encerrados localizou MDF-e",
                "<infMDFe><chMDFe>" + Emissor.Chave("58", 42) + "</chMDFe><nProt>931260000000042</nProt></infMDFe><infMDFe><chMDFe>" + Emissor.Chave("58", 43) + "</chMDFe><nProt>931260000000043</nProt></infMDFe>", Emissor.NS_MDFE));
            string encerrado = Emissor.Chave("58", 44);
            Ambiente.Gravar(Emissor.Retorno(encerrado + "-eve.xml"), "<retEventoMDFe xmlns=\"" + Emissor.NS_MDFE + "\" versao=\"3.00\"><infEvento><tpAmb>2</tpAmb><cStat>135</cStat><xMotivo>Evento registrado e vinculado a MDF-e</xMotivo><chMDFe>" + encerrado +
                "</chMDFe><tpEvento>110112</tpEvento><nSeqEvento>1</nSeqEvento><nProt>931260000000044</nProt></infEvento></retEventoMDFe>");
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, encerrado + "_110112_01-procEventoMDFe.xml"), "<procEventoMDFe>encerramento</procEventoMDFe>");

            Emissor.Pendente(mdfe + "-mdfe.xml", "<MDFe/>");
            Emissor.Pendente(consulta + "-ped-cons-mdfe-naoenc.xml", "<consMDFeNaoEnc/>");
            // The event request carries tpEvento 110112 and nSeqEvento 1, the same pair that
            // appears as _110112_01 in the procEventoMDFe file name written above.
            Emissor.Pendente(encerrado + "-ped-eve.xml", "<eventoMDFe><infEvento><tpEvento>110112</tpEvento><nSeqEvento>1</nSeqEvento></infEvento></eventoMDFe>");

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoMDFe", mdfe);
            Assert.Equal("200", dados["situacao"]);
            Assert.Equal("931260000000040", dados["protocolo"]);
            Assert.Equal("<mdfeProc>autorizado</mdfeProc>", dados["xml"]);
            dados = Ambiente.EsperarTransacao("ProcessaResultadoConsMDFeNaoEnc", consulta);
            Assert.Equal("199", dados["situacao"]);
            // The chMDFe of both infMDFe entries are joined with ; in document order.
            Assert.Equal(Emissor.Chave("58", 42) + ";" + Emissor.Chave("58", 43), dados["descricaoCompleta"]);
            dados = Ambiente.EsperarTransacao("ProcessaResultadoConsMDFeEvent", encerrado);
            Assert.Equal("213", dados["situacao"]);
            Assert.Equal("<procEventoMDFe>encerramento</procEventoMDFe>", dados["xml"]);
        }

        [Fact]
        public void MDFeAssincronoComErroNaConsultaDoReciboOuNoEnvioDoLote()
        {
            string consulta = Emissor.Chave("58", 50);
            // Lot 50 is padded to 000000000000050 for the -rec.xml answer, whose nRec
            // 931000000000050 names the -pro-rec.err file. The text after Mensagem: is what the
            // transaction reports as descricaoCompleta.
            Ambiente.Gravar(Emissor.Retorno(consulta + "-num-lot.xml"), "<DadosLote><NumeroLoteGerado>50</NumeroLoteGerado></DadosLote>");
            Ambiente.Gravar(Emissor.Retorno("000000000000050-rec.xml"), Emissor.Resposta("retEnviMDFe", "103", "Lote recebido com sucesso", "<infRec><nRec>931000000000050</nRec></infRec>", Emissor.NS_MDFE));
            Ambiente.Gravar(Emissor.Retorno("931000000000050-pro-rec.err"), "Arquivo: 931000000000050-ped-rec.xml\nMensagem: Falha na conexão com a SEFAZ\n");

            Utils.precessaXMLMDFe(Emissor.Emp, consulta, 2);

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoMDFe", consulta);
            Assert.Equal("72", dados["situacao"]);
            Assert.Equal("Falha na conexão com a SEFAZ", dados["descricaoCompleta"]);
            // The error file is expected to be removed once its message has been reported.
            Assert.False(File.Exists(Emissor.Retorno("931000000000050-pro-rec.err")));

            string envio = Emissor.Chave("58", 51);
            Ambiente.Gravar(Emissor.Retorno(envio + "-num-lot.xml"), "<DadosLote><NumeroLoteGerado>51</NumeroLoteGerado></DadosLote>");
            // Lot 51 fails at sending, so there is no -rec.xml and no receipt number. The -sit.xml
            // answer and the Autorizados copy supply the authorization, and the call must return
            // true.
            Ambiente.Gravar(Emissor.Retorno("000000000000051-rec.err"), "Mensagem: Falha no envio do lote\n");
            Ambiente.Gravar(Emissor.Retorno(envio + "-sit.xml"), Emissor.Resposta("retConsSitMDFe", "100", "Autorizado o uso do MDF-e", Emissor.Prot("MDFe", envio, "100", "931260000000051", "ZGlnNTE="), Emissor.NS_MDFE));
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, envio + "-procMDFe.xml"), "<mdfeProc>consultado</mdfeProc>");

            Assert.True(Utils.precessaXMLMDFe(Emissor.Emp, envio, 1));

            dados = Ambiente.EsperarTransacao("ProcessaResultadoMDFe", envio);
            Assert.Equal("200", dados["situacao"]);
            Assert.Equal("<mdfeProc>consultado</mdfeProc>", dados["xml"]);
        }
    }
}
