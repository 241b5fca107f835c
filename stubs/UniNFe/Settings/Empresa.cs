// Stand-in (stub) for UniNFe's NFe.Settings.Empresa: a configuração de uma empresa, lida de <cnpj>/prjConfigurado.xml.
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace NFe.Settings
{
    /// <summary>Configuração de uma empresa (pastas, ambiente, UF, certificado, CSC).</summary>
    public class Empresa
    {
        public string CNPJ = "";
        public string Servico = "";
        public string PastaXmlEnvio = "";
        public string PastaXmlRetorno = "";
        public string PastaXmlEnviado = "";
        public string PastaXmlErro = "";
        public string PastaValidar = "";
        public string PastaValidado = "";
        public string Certificado = "";
        public string CertificadoArquivo = "";
        public string CertificadoSenha = "";
        public string IdentificadorCSC = "";
        public string TokenCSC = "";
        public int AmbienteCodigo;
        public int UnidadeFederativaCodigo;
        public int tpEmis;
        public bool IndSinc;
        public DiretorioSalvarComo DiretorioSalvarComo = new DiretorioSalvarComo();

        /// <summary>
        /// O certificado digital: o PFX de CertificadoArquivo aberto com CertificadoSenha; null sem arquivo.
        /// </summary>
        public X509Certificate2 X509Certificado
        {
            get
            {
                if (!File.Exists(CertificadoArquivo))
                {
                    return null;
                }
                return new X509Certificate2(File.ReadAllBytes(CertificadoArquivo), CertificadoSenha, X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>Lê a configuração de um prjConfigurado.xml (um elemento por ajuste); ajustes ausentes ficam vazios.</summary>
        internal static Empresa Carregar(string cnpj, string servico, string arquivoConfiguracao)
        {
            Empresa empresa = new Empresa { CNPJ = cnpj, Servico = servico };
            if (!File.Exists(arquivoConfiguracao))
            {
                return empresa;
            }
            XmlDocument documento = new XmlDocument();
            documento.Load(arquivoConfiguracao);
            foreach (XmlElement ajuste in documento.DocumentElement.ChildNodes)
            {
                string valor = ajuste.InnerText;
                switch (ajuste.Name)
                {
                    case "PastaXmlEnvio": empresa.PastaXmlEnvio = valor; break;
                    case "PastaXmlRetorno": empresa.PastaXmlRetorno = valor; break;
                    case "PastaXmlEnviado": empresa.PastaXmlEnviado = valor; break;
                    case "PastaXmlErro": empresa.PastaXmlErro = valor; break;
                    case "PastaValidar": empresa.PastaValidar = valor; break;
                    case "PastaValidado": empresa.PastaValidado = valor; break;
                    case "Certificado": empresa.Certificado = valor; break;
                    case "CertificadoArquivo": empresa.CertificadoArquivo = valor; break;
                    case "CertificadoSenha": empresa.CertificadoSenha = valor; break;
                    case "IdentificadorCSC": empresa.IdentificadorCSC = valor; break;
                    case "TokenCSC": empresa.TokenCSC = valor; break;
                    case "AmbienteCodigo": empresa.AmbienteCodigo = int.Parse(valor); break;
                    case "UnidadeFederativaCodigo": empresa.UnidadeFederativaCodigo = int.Parse(valor); break;
                    case "tpEmis": empresa.tpEmis = int.Parse(valor); break;
                    case "IndSinc": empresa.IndSinc = bool.Parse(valor); break;
                }
            }
            return empresa;
        }
    }
}
