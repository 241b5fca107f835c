/*
 * Drives the status check made before the ERP queue is taken. Each test puts an NF-e in the
 * company's fila/nfe folder and answers the status request. It then checks whether the note went
 * on to the issuer or came back to the ERP with the reason.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SyraRio.Testes
{
    /// <summary>
    /// A thread de busca de XMLs consulta o status da SEFAZ no emissor antes de trazer a fila do ERP:
    /// com 107 entrega o XML ao emissor; com rejeição devolve a fila ao ERP com o motivo.
    /// </summary>
    [Collection("Emissor")]
    public class StatusSefazTestes
    {
        public StatusSefazTestes()
        {
            Ambiente.Iniciar();
        }

        /// <summary>
        /// Finds the first -ped-sta.xml in the send folder, checks that it asks for tpAmb 2,
        /// deletes it and writes the answer under the same prefix. So X-ped-sta.xml is answered by
        /// X-sta.xml in the return folder.
        /// </summary>
        private static void responderStatus(string cStat, string xMotivo)
        {
            string pedido = null;
            Ambiente.Esperar(() => (pedido = Directory.GetFiles(Emissor.Emp.PastaXmlEnvio, "*-ped-sta.xml").FirstOrDefault()) != null, 240, "o pedido de status");
            Assert.Contains("<tpAmb>2</tpAmb>", File.ReadAllText(pedido));
            File.Delete(pedido);
            Ambiente.Gravar(Emissor.Retorno(Path.GetFileName(pedido).Replace("-ped-sta.xml", "-sta.xml")),
                Emissor.Resposta("retConsStatServ", cStat, xMotivo, ""));
        }

        private static string enfileirar(string chave)
        {
            // The queue file sits under the ERP data folder for Ambiente.EMPRESA. The path is
            // returned so the test can check that the file was taken.
            string fila = Path.Combine(Ambiente.Dados, "empresas", Ambiente.EMPRESA, "fila", "nfe", chave + "-nfe.xml");
            Ambiente.Gravar(fila, Emissor.DocNFe(chave, "55"));
            return fila;
        }

        [Fact]
        public void StatusEmOperacaoEntregaAFilaDoErpAoEmissor()
        {
            string chave = Emissor.Chave("55", 50);
            string fila = enfileirar(chave);

            responderStatus("107", "Serviço em Operação");

            var dados = Ambiente.EsperarTransacao("ConfirmaRecebimentoNFe", chave);
            Assert.Equal(Ambiente.EMPRESA, dados["idEmpresa"]);
            Assert.False(File.Exists(fila));
            // After status 107 the queued XML appears unchanged in the send folder and also as a
            // pending copy.
            Assert.Equal(Emissor.DocNFe(chave, "55"), File.ReadAllText(Emissor.Envio(chave + "-nfe.xml")));
            Assert.True(Emissor.ExistePendente(chave + "-nfe.xml"));
            // Both copies are removed by hand at the end of the test.
            File.Delete(Path.Combine(Ambiente.Pasta, "CalteNor", Ambiente.CNPJ, "XmlPendente", chave + "-nfe.xml"));
            File.Delete(Emissor.Envio(chave + "-nfe.xml"));
        }

        [Fact]
        public void StatusRejeitadoDevolveAFilaAoErpComOMotivo()
        {
            string chave = Emissor.Chave("55", 51);
            string fila = enfileirar(chave);

            responderStatus("280", "Rejeição: Certificado Transmissor inválido");

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", chave);
            // Status 280 stops the note, and its xMotivo comes back as motivo while the queue file
            // is still consumed.
            Assert.Equal("14", dados["situacao"]);
            Assert.Equal("Rejeição: Certificado Transmissor inválido", dados["motivo"]);
            Assert.False(File.Exists(fila));
        }
    }
}
