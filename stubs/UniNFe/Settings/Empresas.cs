// Stand-in (stub) for UniNFe's NFe.Settings.Empresas: a lista das empresas configuradas, lida da pasta de trabalho atual
// (UniNfeEmpresa.xml e <cnpj>/prjConfigurado.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using NFe.Components;

namespace NFe.Settings
{
    /// <summary>Empresas configuradas no emissor.</summary>
    public static class Empresas
    {
        /// <summary>Nome do arquivo com a lista de empresas.</summary>
        public const string ArquivoEmpresas = "UniNfeEmpresa.xml";
        /// <summary>Nome do arquivo de configuração de cada empresa, na pasta com o CNPJ dela.</summary>
        public const string ArquivoConfiguracao = "prjConfigurado.xml";

        private static readonly object trava = new object();
        private static List<Empresa> configuracoes = new List<Empresa>();

        /// <summary>Empresas lidas na última carga, na ordem de UniNfeEmpresa.xml.</summary>
        public static List<Empresa> Configuracoes
        {
            get { return configuracoes; }
        }

        /// <summary>
        /// Relê os arquivos e devolve a empresa com o CNPJ dado, registrada para o serviço (ou para "Todos"); null se não houver.
        /// Registra o índice achado para Functions._FindEmpresaByThread() desta thread.
        /// </summary>
        public static Empresa FindConfEmpresa(string cnpj, TipoAplicativo tipo)
        {
            Functions.DefinirEmpresaDaThread(-1);
            List<Empresa> lista;
            lock (trava)
            {
                try
                {
                    configuracoes = CarregarEmpresas(Directory.GetCurrentDirectory());
                }
                catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
                {
                    // Arquivo sendo gravado ou inválido agora: fica a carga anterior.
                }
                lista = configuracoes;
            }
            string procurado = SoDigitos(cnpj);
            for (int i = 0; i < lista.Count; i++)
            {
                Empresa empresa = lista[i];
                if (procurado.Length > 0 && SoDigitos(empresa.CNPJ) == procurado &&
                    (empresa.Servico == TipoAplicativo.Todos || empresa.Servico == tipo))
                {
                    Functions.DefinirEmpresaDaThread(i);
                    return empresa;
                }
            }
            return null;
        }

        /// <summary>Lê UniNfeEmpresa.xml da pasta dada e a configuração de cada empresa listada.</summary>
        public static List<Empresa> CarregarEmpresas(string pasta)
        {
            List<Empresa> lista = new List<Empresa>();
            string arquivo = Path.Combine(pasta, ArquivoEmpresas);
            if (!File.Exists(arquivo))
            {
                return lista;
            }
            XmlDocument documento = new XmlDocument();
            documento.Load(arquivo);
            foreach (XmlNode no in documento.DocumentElement.ChildNodes)
            {
                XmlElement registro = no as XmlElement;
                if (registro == null || registro.LocalName != "Registro")
                {
                    continue;
                }
                string cnpj = registro.GetAttribute("CNPJ").Trim();
                string nomeServico = registro.GetAttribute("Servico").Trim();
                TipoAplicativo tipo;
                TipoAplicativo? servico = nomeServico.Length == 0 ? TipoAplicativo.Todos
                    : Enum.TryParse(nomeServico, true, out tipo) ? tipo : (TipoAplicativo?)null;
                lista.Add(Empresa.Carregar(cnpj, servico, Path.Combine(pasta, cnpj, ArquivoConfiguracao)));
            }
            return lista;
        }

        private static string SoDigitos(string texto)
        {
            if (texto == null)
            {
                return "";
            }
            char[] digitos = Array.FindAll(texto.ToCharArray(), char.IsDigit);
            return new string(digitos);
        }
    }
}
