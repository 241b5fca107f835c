// Stand-in (stub) for UniNFe's NFe.Settings.Empresa: a configuração de uma empresa, lida de <cnpj>/prjConfigurado.xml.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using NFe.Components;

namespace NFe.Settings
{
    /// <summary>Configuração de uma empresa (pastas, ambiente, UF, certificado, CSC).</summary>
    public class Empresa
    {
        /// <summary>CNPJ da empresa (do registro em UniNfeEmpresa.xml).</summary>
        public string CNPJ { get; set; } = "";
        /// <summary>Serviço para o qual a empresa está registrada; null se o registro traz um serviço desconhecido.</summary>
        public TipoAplicativo? Servico { get; set; } = TipoAplicativo.Todos;

        /// <summary>Pasta onde o emissor pega os XML a enviar.</summary>
        public string PastaXmlEnvio { get; set; } = "";
        /// <summary>Pasta onde o emissor grava os retornos.</summary>
        public string PastaXmlRetorno { get; set; } = "";
        /// <summary>Pasta dos XML já enviados (com subpastas Autorizados, Denegados...).</summary>
        public string PastaXmlEnviado { get; set; } = "";
        /// <summary>Pasta dos XML com erro.</summary>
        public string PastaXmlErro { get; set; } = "";
        /// <summary>Pasta dos XML a validar.</summary>
        public string PastaValidar { get; set; } = "";
        /// <summary>Pasta dos XML validados.</summary>
        public string PastaValidado { get; set; } = "";
        /// <summary>Certificado do repositório do sistema (assunto ou impressão digital); vazio se não houver.</summary>
        public string Certificado { get; set; } = "";
        /// <summary>Caminho do arquivo PFX do certificado; vazio se não houver.</summary>
        public string CertificadoArquivo { get; set; } = "";
        /// <summary>Senha do arquivo PFX.</summary>
        public string CertificadoSenha { get; set; } = "";
        /// <summary>Identificador do CSC (NFC-e).</summary>
        public string IdentificadorCSC { get; set; } = "";
        /// <summary>Token (id) do CSC (NFC-e).</summary>
        public string TokenCSC { get; set; } = "";
        /// <summary>Ambiente: 1 = produção, 2 = homologação.</summary>
        public int AmbienteCodigo { get; set; }
        /// <summary>Código IBGE da UF.</summary>
        public int UnidadeFederativaCodigo { get; set; }
        /// <summary>Tipo de emissão (1 = normal, 6/7 = contingência SVC...).</summary>
        public int tpEmis { get; set; }
        /// <summary>Envio síncrono da NF-e.</summary>
        public bool IndSinc { get; set; }
        /// <summary>Modelo da subpasta por data dos XML enviados.</summary>
        public DiretorioSalvarComo DiretorioSalvarComo { get; set; } = new DiretorioSalvarComo("AM");

        private X509Certificate2 certificadoCarregado;
        private string chaveCertificadoCarregado;

        /// <summary>
        /// O certificado digital: o PFX de CertificadoArquivo aberto com CertificadoSenha (chave exportável) ou,
        /// sem arquivo, o do repositório do usuário indicado em Certificado; null se não houver.
        /// </summary>
        public X509Certificate2 X509Certificado
        {
            get
            {
                string chave = CertificadoArquivo + "|" + CertificadoSenha + "|" + Certificado;
                if (certificadoCarregado == null || chave != chaveCertificadoCarregado)
                {
                    certificadoCarregado = CarregarCertificado();
                    chaveCertificadoCarregado = chave;
                }
                return certificadoCarregado;
            }
        }

        private X509Certificate2 CarregarCertificado()
        {
            if (!string.IsNullOrEmpty(CertificadoArquivo))
            {
                if (!File.Exists(CertificadoArquivo))
                {
                    return null;
                }
                return new X509Certificate2(File.ReadAllBytes(CertificadoArquivo), CertificadoSenha ?? "", X509KeyStorageFlags.Exportable);
            }
            if (string.IsNullOrEmpty(Certificado))
            {
                return null;
            }
            X509Store repositorio = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                repositorio.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 cert in repositorio.Certificates)
                {
                    if (string.Equals(cert.Thumbprint, Certificado.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(cert.Subject, Certificado, StringComparison.OrdinalIgnoreCase))
                    {
                        return cert;
                    }
                }
            }
            catch (Exception)
            {
                // Repositório inexistente ou ilegível: sem certificado.
            }
            finally
            {
                repositorio.Close();
            }
            return null;
        }

        /// <summary>Lê a configuração de um prjConfigurado.xml (um elemento por ajuste); ajustes ausentes ficam no padrão.</summary>
        public static Empresa Carregar(string cnpj, TipoAplicativo? servico, string arquivoConfiguracao)
        {
            Empresa empresa = new Empresa { CNPJ = cnpj ?? "", Servico = servico };
            if (!File.Exists(arquivoConfiguracao))
            {
                return empresa;
            }
            XmlDocument documento = new XmlDocument();
            documento.Load(arquivoConfiguracao);
            foreach (XmlNode no in documento.DocumentElement.ChildNodes)
            {
                if (no.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                string valor = no.InnerText.Trim();
                switch (no.LocalName)
                {
                    case "PastaXmlEnvio": empresa.PastaXmlEnvio = valor; break;
                    case "PastaXmlRetorno": empresa.PastaXmlRetorno = valor; break;
                    case "PastaXmlEnviado": empresa.PastaXmlEnviado = valor; break;
                    case "PastaXmlErro": empresa.PastaXmlErro = valor; break;
                    case "PastaValidar": empresa.PastaValidar = valor; break;
                    case "PastaValidado": empresa.PastaValidado = valor; break;
                    case "Certificado": empresa.Certificado = valor; break;
                    case "CertificadoArquivo": empresa.CertificadoArquivo = valor; break;
                    case "CertificadoSenha": empresa.CertificadoSenha = no.InnerText; break;
                    case "IdentificadorCSC": empresa.IdentificadorCSC = valor; break;
                    case "TokenCSC": empresa.TokenCSC = valor; break;
                    case "AmbienteCodigo": empresa.AmbienteCodigo = LerInteiro(valor); break;
                    case "UnidadeFederativaCodigo": empresa.UnidadeFederativaCodigo = LerInteiro(valor); break;
                    case "tpEmis": empresa.tpEmis = LerInteiro(valor); break;
                    case "IndSinc": empresa.IndSinc = valor == "1" || valor.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "DiretorioSalvarComo": empresa.DiretorioSalvarComo = new DiretorioSalvarComo(valor); break;
                }
            }
            return empresa;
        }

        private static int LerInteiro(string valor)
        {
            int numero;
            return int.TryParse(valor, out numero) ? numero : 0;
        }
    }
}
