/*
 * Follows an unsigned NF-e dropped into the SemAssinatura folder. The test waits for it to reach
 * the company's Validar folder, then acts as the validator by writing the validated copy and a
 * -nfe-ret.xml with cStat 1. It answers the situation request that follows and expects a
 * ProcessaResultadoNfeApro transaction carrying the authorized procNFe.
 */
using System.IO;
using NFe.Components;
using Xunit;

namespace SyraRio.Testes
{
    [Collection("Emissor")]
    public class SemAssinaturaTestes
    {
        public SemAssinaturaTestes()
        {
            Ambiente.Iniciar();
        }

        [Fact]
        public void NFeSemAssinaturaEValidadaConsultadaEVoltaComOXmlAutorizado()
        {
            string chave = Emissor.Chave("55", 60);
            Ambiente.Gravar(Path.Combine(Ambiente.Pasta, "CalteNor", Ambiente.CNPJ, "SemAssinatura", chave + "-nfe.xml"), Emissor.DocNFe(chave, "55"));

            string validar = Path.Combine(Emissor.Emp.PastaValidar, chave + "-nfe.xml");
            Ambiente.Esperar(() => File.Exists(validar), 240, "o XML na pasta Validar");
            File.Delete(validar);
            Ambiente.Gravar(Path.Combine(Emissor.Emp.PastaValidado, chave + "-nfe.xml"), Emissor.DocNFe(chave, "55"));
            Ambiente.Gravar(Emissor.Retorno(chave + "-nfe-ret.xml"), "<Validacao><cStat>1</cStat><xMotivo>XML assinado e validado com sucesso</xMotivo></Validacao>");

            // The -ped-sit.xml appears only after the validation answer. It is deleted and
            // answered with status 100 plus the Autorizados copy.
            Ambiente.Esperar(() => File.Exists(Emissor.Envio(chave + "-ped-sit.xml")), 120, "o pedido de situação");
            File.Delete(Emissor.Envio(chave + "-ped-sit.xml"));
            Ambiente.Gravar(Emissor.Enviado(PastaEnviados.Autorizados, chave + "-procNFe.xml"), "<nfeProc>sem assinatura</nfeProc>");
            Ambiente.Gravar(Emissor.Retorno(chave + "-sit.xml"), Emissor.Resposta("retConsSitNFe", "100", "Autorizado o uso da NF-e", Emissor.Prot("NFe", chave, "100", "131260000000060", "ZGlnNjA=")));

            var dados = Ambiente.EsperarTransacao("ProcessaResultadoNfeApro", chave);
            Assert.Equal("13", dados["situacao"]);
            Assert.Equal("<nfeProc>sem assinatura</nfeProc>", dados["xml"]);
        }
    }
}
