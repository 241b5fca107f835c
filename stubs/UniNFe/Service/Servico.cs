// Stand-in (stub) for the UniNFe emitter program, with SEFAZ behind it (a host program: not rebuilt). Run in the
// Emissor's working folder, it finds the companies through NFe.Settings, polls their Envio and Validar folders and
// answers each request file with the answer file(s) UniNFe would write (see Sefaz.cs). It neither signs nor validates schemas.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using NFe.Settings;

namespace NFe.Service
{
    /// <summary>
    /// O programa emissor: a cada segundo relê as empresas configuradas e atende os pedidos que pararam de mudar.
    /// </summary>
    public static class Servico
    {
        #region Pedidos

        /// <summary>
        /// Sufixo do pedido na pasta Envio, sufixo da resposta e sufixo do .err gravados na pasta Retorno com o mesmo prefixo.
        /// </summary>
        private static readonly string[][] Pedidos =
        {
            new[] { "-ped-sta.xml", "-sta.xml", "-sta.err" },
            new[] { "-ped-sit.xml", "-sit.xml", "-sit.err" },
            new[] { "-nfe.xml", "-num-lot.xml", "-nfe.err" },
            new[] { "-env-canc.xml", "-ret-env-canc.xml", "-ret-env-canc.err" },
            new[] { "-env-cce.xml", "-ret-env-cce.xml", "-ret-env-cce.err" },
            new[] { "-env-manif.xml", "-ret-env-manif.xml", "-ret-env-manif.err" },
            new[] { "-ped-inu.xml", "-inu.xml", "-inu.err" },
            new[] { "-con-dist-dfe.xml", "-dist-dfe.xml", "-con-dist-dfe.err" },
            new[] { "-mdfe.xml", "-pro-rec.xml", "-mdfe.err" },
            new[] { "-ped-cons-mdfe-naoenc.xml", "-ret-cons-mdfe-naoenc.xml", "-ret-cons-mdfe-naoenc.err" },
            new[] { "-ped-eve.xml", "-eve.xml", "-eve.err" }
        };

        /// <summary>
        /// Tamanho e data de gravação de cada arquivo visto na passada anterior.
        /// </summary>
        private static Dictionary<string, string> vistos = new Dictionary<string, string>();

        #endregion

        public static void Main(string[] args)
        {
            Console.WriteLine("Emissor (stand-in do UniNFe) atendendo " + Directory.GetCurrentDirectory());
            while (true)
            {
                Dictionary<string, string> atuais = new Dictionary<string, string>();
                foreach (Empresa emp in Empresas.Carregar())
                {
                    foreach (string arquivo in prontos(emp.PastaXmlEnvio, atuais))
                    {
                        atender(emp, arquivo, () => atenderEnvio(emp, arquivo));
                    }
                    foreach (string arquivo in prontos(emp.PastaValidar, atuais))
                    {
                        atender(emp, arquivo, () => Sefaz.validar(emp, arquivo));
                    }
                }
                vistos = atuais;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Arquivos .xml da pasta que já estavam lá, com o mesmo tamanho e data, na passada anterior.
        /// </summary>
        private static List<string> prontos(string pasta, Dictionary<string, string> atuais)
        {
            List<string> lista = new List<string>();
            if (pasta.Equals("") || !Directory.Exists(pasta))
            {
                return lista;
            }
            foreach (string arquivo in Directory.GetFiles(pasta).Where(a => a.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                FileInfo info = new FileInfo(arquivo);
                string assinatura = info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                string anterior;
                if (vistos.TryGetValue(arquivo, out anterior) && anterior.Equals(assinatura))
                {
                    lista.Add(arquivo);
                }
                atuais[arquivo] = assinatura;
            }
            return lista;
        }

        /// <summary>
        /// Atende um arquivo (false se não for um pedido); um erro de leitura ou gravação o deixa para a próxima passada.
        /// </summary>
        private static void atender(Empresa emp, string arquivo, Func<bool> atendimento)
        {
            try
            {
                if (atendimento())
                {
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + emp.CNPJ + " atendido: " + Path.GetFileName(arquivo));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + Path.GetFileName(arquivo) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Responde o pedido da pasta Envio pelo sufixo do nome e o retira da pasta. Um XML mal formado
        /// recebe o .err que quem o gravou procura e vai para a pasta de erros.
        /// </summary>
        private static bool atenderEnvio(Empresa emp, string arquivo)
        {
            string nome = Path.GetFileName(arquivo);
            string[] tipo = Pedidos.FirstOrDefault(p => nome.EndsWith(p[0], StringComparison.OrdinalIgnoreCase));
            if (tipo == null)
            {
                return false;
            }
            string id = nome.Substring(0, nome.Length - tipo[0].Length);
            XElement resposta;
            try
            {
                resposta = responder(emp, tipo[0], id, XElement.Load(arquivo));
            }
            catch (XmlException ex)
            {
                Sefaz.gravar(Path.Combine(emp.PastaXmlRetorno, id + tipo[2]), "Arquivo: " + nome + "\nMensagem: " + ex.Message + "\n");
                Directory.CreateDirectory(emp.PastaXmlErro);
                File.Copy(arquivo, Path.Combine(emp.PastaXmlErro, nome), true);
                File.Delete(arquivo);
                return true;
            }
            if (resposta != null)
            {
                Sefaz.gravar(Path.Combine(emp.PastaXmlRetorno, id + tipo[1]), resposta);
            }
            File.Delete(arquivo);
            return true;
        }

        /// <summary>
        /// A resposta ao pedido do tipo dado; null quando o atendimento já gravou suas respostas (NF-e).
        /// </summary>
        private static XElement responder(Empresa emp, string sufixo, string id, XElement pedido)
        {
            switch (sufixo)
            {
                case "-ped-sta.xml":
                    return Sefaz.status(emp, pedido);
                case "-ped-sit.xml":
                    return Sefaz.situacao(emp, pedido);
                case "-nfe.xml":
                    Sefaz.autorizarNFe(emp, id, pedido);
                    return null;
                case "-ped-inu.xml":
                    return Sefaz.inutilizar(emp, id, pedido);
                case "-con-dist-dfe.xml":
                    return Sefaz.distribuicao(emp, pedido);
                case "-mdfe.xml":
                    return Sefaz.autorizarMDFe(emp, pedido);
                case "-ped-cons-mdfe-naoenc.xml":
                    return Sefaz.naoEncerrados(emp);
                case "-ped-eve.xml":
                    return Sefaz.registrarEvento(emp, pedido, Sefaz.Mdfe);
                default:
                    return Sefaz.eventosNFe(emp, pedido);
            }
        }
    }
}
