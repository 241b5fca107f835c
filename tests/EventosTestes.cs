/*
 * Drives the result-processing thread for NF-e events, number voiding and distribution queries by
 * staging the issuer's answer files and then waiting for the transaction the thread sends back.
 * Each test writes the return-folder answer and, where a document must be attached, the authorized
 * copy in the sent folder. Only then does it register the pending request with Emissor.Pendente.
 * Ambiente.EsperarTransacao waits for a named transaction keyed by the chave or file prefix and
 * returns its fields for the assertions. The constructor calls Ambiente.Iniciar, and xUnit builds
 * a new instance for each test.
 */
using System;
using System.IO;
using NFe.Components;
using Xunit;

namespace SyraRio.Testes
{
    /// <summary>
    /// Cancelamento, inutilização, CC-e, manifestação, NF-e destinadas e download de NF-e,
    /// processados pela thread de resultados a partir das respostas do emissor.
    /// </summary>
    [Collection("Emissor")]
    public class EventosTestes
    {
        public EventosTestes()
        {
            Ambiente.Iniciar();
        }

        [Fact]
        public void CancelamentoHomologadoVoltaComProcEvento()
        {
            string chave = Emissor.Chave("55", 20);
            // The answer is named by the key plus -ret-env-canc.xml, the counterpart of the
            // -env-canc.xml pending file registered below. Its lot status 128 wraps a retEvento
            // for event 110111 with protocol 131260000000020, which the assertions read back as
            // status and protocolo.
            Ambiente.Gravar(Emissor.Retorno(chave + "-ret-env-canc.xml"), Emissor.Resposta("retEnvEvento", "128", "Lote de evento processado", Emissor.RetEvento("retEvento", chave, "135", "110111", "131260000000020")));
            // The authorized procEventoNFe is named with key, event code and sequence 01, and its
            // content is what the transaction must carry as xml.
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, chave + "_110111_01-procEventoNFe.xml"), "<procEventoNFe>cancelamento</procEventoNFe>");
            // The pending request is registered last, so both answer files already exist when it
            // appears.
            Emissor.Pendente(chave + "-env-canc.xml", "<envEvento/>");

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoCancelamentoNFe", chave);
            Assert.Equal("16", dados["situacao"]);
            Assert.Equal("135", dados["status"]);
            Assert.Equal("131260000000020", dados["protocolo"]);
            Assert.Equal("<procEventoNFe>cancelamento</procEventoNFe>", dados["xml"]);
        }

        [Fact]
        public void InutilizacaoHomologadaVoltaComProcInut()
        {
            string id = "31261234567800019955001000000100000000010";
            // The voiding identifier is used as given, and its -inu.xml answer and
            // -procInutNFe.xml copy share this prefix with the -ped-inu.xml pending file.
            Ambiente.Gravar(Emissor.Retorno(id + "-inu.xml"), "<retInutNFe xmlns=\"" + Emissor.NS_NFE + "\" versao=\"4.00\"><infInut><tpAmb>2</tpAmb><cStat>102</cStat><xMotivo>Inutilização de número homologado</xMotivo><nProt>131260000000021</nProt></infInut></retInutNFe>");
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, id + "-procInutNFe.xml"), "<procInutNFe/>");
            Emissor.Pendente(id + "-ped-inu.xml", "<inutNFe/>");

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoPedidoInutilizacaoNFe", id);
            Assert.Equal("17", dados["situacao"]);
            Assert.Equal("131260000000021", dados["protocolo"]);
            Assert.Equal("<procInutNFe/>", dados["xml"]);

            //procInutNFe gravado pelo emissor na pasta do mês anterior
            string anterior = "31261234567800019955001000000110000000011";
            Ambiente.Gravar(Emissor.Retorno(anterior + "-inu.xml"), "<retInutNFe xmlns=\"" + Emissor.NS_NFE + "\" versao=\"4.00\"><infInut><tpAmb>2</tpAmb><cStat>102</cStat><xMotivo>Inutilização de número homologado</xMotivo><nProt>131260000000024</nProt></infInut></retInutNFe>");
            // This copy goes under the sent Autorizados folder in a subfolder named for the
            // previous month in yyyyMM form, and the assertion below expects the procInutNFe to be
            // found there too.
            Ambiente.Gravar(Path.Combine(Emissor.Emp.PastaXmlEnviado, PastaEnviados.Autorizados.ToString(), DateTime.Now.AddMonths(-1).ToString("yyyyMM"), anterior + "-procInutNFe.xml"), "<procInutNFe>anterior</procInutNFe>");
            Emissor.Pendente(anterior + "-ped-inu.xml", "<inutNFe/>");

            dados = Ambiente.EsperarTransacao("ProcessaResultadoPedidoInutilizacaoNFe", anterior);
            Assert.Equal("<procInutNFe>anterior</procInutNFe>", dados["xml"]);
        }

        [Fact]
        public void CartaDeCorrecaoEManifestacaoRegistradas()
        {
            string cce = Emissor.Chave("55", 22);
            // The correction letter and the manifestation are staged together. Their answer names
            // carry different suffixes, -01 for the letter and _210200 for the manifestation, and
            // those suffixes become part of the transaction keys waited on below.
            Ambiente.Gravar(Emissor.Retorno(cce + "-01-ret-env-cce.xml"), Emissor.Resposta("retEnvEvento", "128", "Lote de evento processado", Emissor.RetEvento("retEvento", cce, "135", "110110", "131260000000022")));
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, cce + "_01-procEventoNFe.xml"), "<procEventoNFe>cce</procEventoNFe>");
            string manif = Emissor.Chave("55", 23);
            Ambiente.Gravar(Emissor.Retorno(manif + "_210200-ret-env-manif.xml"), Emissor.Resposta("retEnvEvento", "128", "Lote de evento processado", Emissor.RetEvento("retEvento", manif, "135", "210200", "131260000000023")));

            Emissor.Pendente(cce + "-01-env-cce.xml", "<envEvento/>");
            Emissor.Pendente(manif + "_210200-env-manif.xml", "<envEvento/>");

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoCCE", cce + "-01");
            Assert.Equal("18", dados["situacao"]);
            Assert.Equal("<procEventoNFe>cce</procEventoNFe>", dados["xml"]);
            dados = Ambiente.EsperarTransacao("ProcessaResultadoManif", manif + "_210200");
            Assert.Equal("20", dados["situacao"]);
            Assert.Equal("135", dados["status"]);
        }

        [Fact]
        public void ConsultaDeDestinadasEDownloadDeNFe()
        {
            string consulta = "20261211000030";
            // The distribution answer carries ultNSU and maxNSU 000000000000031. A resNFe is
            // placed in a dfe subfolder of the return folder, named by the query prefix and that
            // NSU.
            Ambiente.Gravar(Emissor.Retorno(consulta + "-dist-dfe.xml"), Emissor.Resposta("retDistDFeInt", "138", "Documento localizado", "<dhResp>2026-12-11T10:00:00-03:00</dhResp><ultNSU>000000000000031</ultNSU><maxNSU>000000000000031</maxNSU>"));
            Ambiente.Gravar(Emissor.Retorno(Path.Combine("dfe", consulta + "-000000000000031-resNFe.xml")), "<resNFe><chNFe>" + Emissor.Chave("55", 31) + "</chNFe></resNFe>");
            Emissor.Pendente(consulta + "-con-dist-dfe.xml", "<distDFeInt/>");

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoConsNFeDest", consulta);
            Assert.Equal("19", dados["situacao"]);
            // The expected xml shows the NSU from the file name added as an NSU attribute of
            // resNFe, with an @ appended after the document.
            Assert.Equal("<resNFe NSU=\"000000000000031\"><chNFe>" + Emissor.Chave("55", 31) + "</chNFe></resNFe>@", dados["xml"]);

            string baixada = Emissor.Chave("55", 32);
            // The download uses a second query number, whose answer has ultNSU 32 below maxNSU 40.
            // The downloaded procNFe in the dfe folder is named by the key alone.
            Ambiente.Gravar(Emissor.Retorno("20261211000032-dist-dfe.xml"), Emissor.Resposta("retDistDFeInt", "138", "Documento localizado", "<ultNSU>000000000000032</ultNSU><maxNSU>000000000000040</maxNSU>"));
            Ambiente.Gravar(Emissor.Retorno(Path.Combine("dfe", baixada + "-procNFe.xml")), "<nfeProc>baixada</nfeProc>");
            // The pending name joins the key and the query number, which links the key the
            // transaction reports to the dist-dfe answer written above.
            Emissor.Pendente(baixada + "-20261211000032-nfe-down.xml", "<distDFeInt/>");

            dados = Ambiente.EsperarTransacao("ProcessaResultadoDownNFe", baixada);
            Assert.Equal("21", dados["situacao"]);
            Assert.Equal("<nfeProc>baixada</nfeProc>", dados["xml"]);
        }
    }
}
