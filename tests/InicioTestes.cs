/*
 * Checks the state left by Ambiente.Iniciar: the conf.gat file in CalteNor with no conexao.gat
 * beside it, and the options and company settings read through Utils. It also checks the company
 * list in UniNfeEmpresa.xml and the issuer's company configuration with its folders and
 * certificate. Finally it runs the server connection test against a reachable and an unreachable
 * address.
 */
using System.IO;
using System.Xml;
using NFe.Components;
using NFe.Settings;
using Xunit;

namespace SyraRio.Testes
{
    [Collection("Emissor")]
    public class InicioTestes
    {
        public InicioTestes()
        {
            Ambiente.Iniciar();
        }

        [Fact]
        public void InicioImportaConexaoAntigaBuscaEmpresaEGravaConfiguracaoDoEmissor()
        {
            Assert.True(File.Exists(Path.Combine(Ambiente.Pasta, "CalteNor", "conf.gat")));
            Assert.False(File.Exists(Path.Combine(Ambiente.Pasta, "CalteNor", "conexao.gat")));
            // The options are refreshed first, so getOpcoesLocais returns the values just written.
            Utils.updateOpcoesLocais();
            OpcoesLocais opcoes = Utils.getOpcoesLocais();
            Assert.Equal(Ambiente.Endereco, opcoes.enderecoServidor);
            Assert.Equal("usuario1", opcoes.usuario);
            Assert.Equal("2", opcoes.timeEnviaXml);

            Assert.Equal(Ambiente.CNPJ, Utils.getCNPJ());
            Assert.Equal("31", Utils.getUF());
            Assert.False(Utils.getSincrono());
            Assert.True(Utils.getSincronoNFCe());
            Assert.Equal("000001", Utils.getIdToken());
            Assert.Equal("CSC0001", Utils.getCsc());

            XmlDocument lista = new XmlDocument();
            lista.Load(Path.Combine(Ambiente.Pasta, "UniNfeEmpresa.xml"));
            // Only the first child of the list's root is checked, so the configured CNPJ must be
            // the first company written there.
            Assert.Equal(Ambiente.CNPJ, ((XmlElement)lista.DocumentElement.FirstChild).GetAttribute("CNPJ"));

            Empresa emp = Empresas.FindConfEmpresa(Ambiente.CNPJ, TipoAplicativo.Envioxmlgdata);
            Assert.Equal(Path.Combine(Ambiente.Pasta, Ambiente.CNPJ, "Envio"), emp.PastaXmlEnvio);
            Assert.True(Directory.Exists(emp.PastaXmlRetorno));
            Assert.Equal(31, emp.UnidadeFederativaCodigo);
            Assert.Equal(2, emp.AmbienteCodigo);
            Assert.False(emp.IndSinc);
            Assert.Equal("000001", emp.IdentificadorCSC);
            Assert.Equal("CSC0001", emp.TokenCSC);
            Assert.Equal(Path.Combine(Ambiente.Pasta, "certificado.pfx"), emp.CertificadoArquivo);
            Assert.NotNull(emp.X509Certificado);
        }

        [Fact]
        public void TesteDeConexaoRespondeVerdadeiroNoErpEFalsoSemServidor()
        {
            Assert.True(Utils.testaConexaoServidor(Utils.getOpcoesLocais()));

            OpcoesLocais semServidor = new OpcoesLocais();
            // Port 1 on the loopback address gives a connection that cannot succeed, so
            // testaConexaoServidor must return false. User and company match the working options,
            // which leaves the address as the point that changes the result.
            semServidor.enderecoServidor = "http://127.0.0.1:1";
            semServidor.usuario = "usuario1";
            semServidor.senha = "senha1";
            semServidor.empresa = Ambiente.EMPRESA;
            Assert.False(Utils.testaConexaoServidor(semServidor));

        }
    }
}
