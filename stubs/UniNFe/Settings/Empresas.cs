// Stand-in (stub) for UniNFe's NFe.Settings.Empresas: a lista das empresas configuradas, lida da pasta de trabalho atual
// (UniNfeEmpresa.xml e <cnpj>/prjConfigurado.xml, gravados pelo Emissor).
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
        private static readonly object trava = new object();

        /// <summary>Empresas lidas na última carga, na ordem de UniNfeEmpresa.xml.</summary>
        public static List<Empresa> Configuracoes = new List<Empresa>();

        /// <summary>
        /// Relê os arquivos e devolve a empresa com o CNPJ dado, registrada para o serviço (ou para "Todos"); null se não houver.
        /// Registra o índice achado para Functions._FindEmpresaByThread() desta thread.
        /// </summary>
        public static Empresa FindConfEmpresa(string cnpj, TipoAplicativo tipo)
        {
            List<Empresa> lista = Carregar();
            Functions.empresaDaThread = lista.FindIndex(e => e.CNPJ.Equals(cnpj) && (e.Servico.Equals("Todos") || e.Servico.Equals(tipo.ToString())));
            return Functions.empresaDaThread < 0 ? null : lista[Functions.empresaDaThread];
        }

        /// <summary>
        /// Relê os arquivos de configuração para Configuracoes e devolve a lista lida (a anterior se um arquivo estiver sendo gravado).
        /// </summary>
        public static List<Empresa> Carregar()
        {
            lock (trava)
            {
                try
                {
                    Configuracoes = carregarEmpresas();
                }
                catch (Exception ex) when (ex is IOException || ex is XmlException)
                {
                    // Arquivo sendo gravado agora: fica a carga anterior.
                }
                return Configuracoes;
            }
        }

        private static List<Empresa> carregarEmpresas()
        {
            List<Empresa> lista = new List<Empresa>();
            if (!File.Exists("UniNfeEmpresa.xml"))
            {
                return lista;
            }
            XmlDocument documento = new XmlDocument();
            documento.Load("UniNfeEmpresa.xml");
            foreach (XmlElement registro in documento.DocumentElement.GetElementsByTagName("Registro"))
            {
                string cnpj = registro.GetAttribute("CNPJ");
                lista.Add(Empresa.Carregar(cnpj, registro.GetAttribute("Servico"), Path.Combine(cnpj, "prjConfigurado.xml")));
            }
            return lista;
        }
    }
}
