/*
 * Runs EmissorNFe.exe as a separate process for a second company, with its own data and work
 * folder, after placing an empty reiniciar file in that company's data folder. The process must
 * exit by itself within 240000 ms with code 0, and the reiniciar file must be gone afterwards.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyraRio.Testes
{
    /// <summary>
    /// O Emissor como processo (EmissorNFe.exe), com outra empresa: a ordem de reinício do ERP encerra o programa.
    /// </summary>
    [Collection("Reinicio")]
    public class ReinicioTestes
    {
        [Fact]
        public void OrdemDeReinicioDoErpEncerraOEmissor()
        {
            Ambiente.Iniciar();
            const string empresa = "2", cnpj = "98765432000110";
            string pasta = Path.Combine(Ambiente.Raiz, "reinicio");
            Ambiente.PrepararDados(empresa, cnpj);
            Ambiente.PrepararPastaTrabalho(pasta, empresa, cnpj);
            string ordem = Path.Combine(Ambiente.Dados, "empresas", empresa, "reiniciar");
            Ambiente.Gravar(ordem, "");

            using (Process emissor = Ambiente.iniciarMono(Path.Combine(Ambiente.Binarios, "EmissorNFe.exe"), "", pasta, false))
            {
                Assert.True(emissor.WaitForExit(240000));
                Assert.Equal(0, emissor.ExitCode);
            }
            Assert.False(File.Exists(ordem));
        }
    }
}
