using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyraRio.Testes
{
    /// <summary>
    /// De ponta a ponta com os dois stand-ins, como o usuário inicia: o Emissor (EmissorNFe.exe) e o emissor UniNFe (UniNFe.exe)
    /// na pasta de outra empresa; a NF-e da fila do ERP volta ao ERP autorizada, com o procNFe.
    /// </summary>
    [Collection("UniNFe")]
    public class UniNFeTestes
    {
        [Fact]
        public void NFeDaFilaDoErpVoltaAutorizadaComProcNFe()
        {
            Ambiente.Iniciar();
            const string empresa = "3", cnpj = "11222333000181";
            string pasta = Path.Combine(Ambiente.Raiz, "uninfe");
            Ambiente.PrepararDados(empresa, cnpj);
            Ambiente.PrepararPastaTrabalho(pasta, empresa, cnpj);
            // The pieces add up to 44 characters, with this test's CNPJ at positions 7 to 20
            // followed by model 55.
            string chave = "312612" + cnpj + "55001000000070100000007" + "1";
            Ambiente.Gravar(Path.Combine(Ambiente.Dados, "empresas", empresa, "fila", "nfe", chave + "-nfe.xml"), Emissor.DocNFe(chave, "55"));

            Process uninfe = Ambiente.iniciarMono(Path.Combine(Ambiente.Binarios, "UniNFe.exe"), "", pasta, false);
            Process emissor = Ambiente.iniciarMono(Path.Combine(Ambiente.Binarios, "EmissorNFe.exe"), "", pasta, false);
            try
            {
                // Both processes run for real here, so the wait is longer and names company "3"
                // explicitly.
                var dados = Ambiente.EsperarTransacao("ProcessaResultadoNFe", chave, 420, empresa);
                Assert.Equal("13", dados["situacao"]);
                Assert.Equal("100", dados["status"]);
                Assert.Contains("<infNFe Id=\"NFe" + chave + "\"", (string)dados["xml"]);
                // The protocol reported to the ERP must be the one inside the returned procNFe.
                Assert.Contains("<nProt>" + dados["protocolo"] + "</nProt>", (string)dados["xml"]);
            }
            finally
            {
                // Runs even when the assertions fail, so neither process outlives the test; each
                // one is waited on after being killed.
                foreach (Process processo in new[] { emissor, uninfe })
                {
                    processo.Kill();
                    processo.WaitForExit();
                }
            }
        }
    }
}
