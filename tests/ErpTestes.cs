/*
 * Calls the ERP-facing Utils methods against the Servidor process started by Ambiente. The tests
 * check the version link, the technical-responsible data written by PrepararDados, and downloads
 * served from Dados/downloads through the links returned.
 */
using System.IO;
using Xunit;

namespace SyraRio.Testes
{
    [Collection("Emissor")]
    public class ErpTestes
    {
        public ErpTestes()
        {
            Ambiente.Iniciar();
        }

        [Fact]
        public void VersaoAceitaTrazOLinkDeDownload()
        {
            DadosVersao versao = Utils.verificaVersaoLink();
            Assert.True(versao.valido);
            // The link is Endereco plus the downloads/ path that Servidor serves from the
            // downloads folder under Dados.
            Assert.Equal(Ambiente.Endereco + "/downloads/EmissorNFe.zip", versao.link);
        }

        [Fact]
        public void ResponsavelTecnicoVemDoErp()
        {
            ResponsavelTecnico rt = Utils.getResponsavelTecnico();
            Assert.Equal("99888777000166", rt.cnpj);
            Assert.Equal("Maria", rt.xcontato);
            Assert.Equal("CSRT01", rt.csrt);
        }

        [Fact]
        public void CertificadoDoErpEBaixadoPeloLinkEImportacaoEInformada()
        {
            string original = Path.Combine(Ambiente.Pasta, "certificado.pfx");
            // The generated PFX is copied, overwriting any earlier copy, into the folder Servidor
            // serves downloads from.
            File.Copy(original, Path.Combine(Ambiente.Dados, "downloads", "certificado.pfx"), true);

            var dados = Utils.getDadosCertificado(false);
            string baixado = Path.Combine(Ambiente.Raiz, "baixado.pfx");
            // Downloads from the address the ERP returned, not from a path built here.
            Utils.baixaArqCertificado(dados.endereco_download, baixado);
            Utils.importadoCertificadoSucesso();

            Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(baixado));
            // A marker file under the company's data folder shows the import notice arrived.
            Assert.True(File.Exists(Path.Combine(Ambiente.Dados, "empresas", Ambiente.EMPRESA, "certificado_importado")));
        }

        [Fact]
        public void ProgramaDeSuporteRemotoEBaixadoDoLink()
        {
            // The fixed text lets the download be compared exactly after it is fetched.
            Ambiente.Gravar(Path.Combine(Ambiente.Dados, "downloads", "Suporte_Remoto.exe"), "programa de suporte");
            string destino = Path.Combine(Ambiente.Raiz, "Suporte_Remoto.exe");

            Utils.baixaArqAcessoRemoto(Ambiente.Endereco + "/downloads/Suporte_Remoto.exe", destino);

            Assert.Equal("programa de suporte", File.ReadAllText(destino));
        }
    }
}
