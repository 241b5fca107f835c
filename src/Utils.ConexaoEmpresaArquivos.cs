/*
 * Connects this client to a remote service and manages its local files. It loads connection
 * settings from a serialized file, or reads them from one of three older file formats. It builds a
 * WCF channel whose URL carries a time-based credential token and stores it in the shared
 * oSyraRioWS field. It caches the company data it fetches in the static dadosEmpresa and tpEmissao
 * fields, which the getter methods read with fixed fallbacks. It also stages, copies and deletes
 * XML files under a per-CNPJ folder, downloads files, and removes old files. The cached options in
 * opcaoLocais feed each channel, so they must be loaded before any remote call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using NFe.Settings;
using NFe.Components;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Text.RegularExpressions;
using System.ServiceModel;
using System.Text;
using SyraRio;
using SyraRio.GatNfesWS;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Policy;
using System.Xml.Serialization;

namespace SyraRio
{
    public static partial class Utils
    {
        public static bool IsConnected()
        {
            // The connection-state flags come back through this out value and are discarded; only
            // the boolean result from InternetGetConnectedState is returned.
            int Desc;
            return InternetGetConnectedState(out Desc, 0);
        }

        /// <summary>
        /// Returns null when no settings or server address exist, when getStatus is false, when the
        /// service sends no data, or when any call throws. Otherwise it copies the six fields of
        /// the service object into a local ResponsavelTecnico.
        /// </summary>
        public static ResponsavelTecnico getResponsavelTecnico()
        {
           ResponsavelTecnico retorno = null;
            // Loads or refreshes the cached static opcaoLocais before it is tested.
            getOpcoesLocais();
            if (opcaoLocais != null && !opcaoLocais.enderecoServidor.Equals(""))
            {
                try
                {
                    // Builds a fresh channel before the calls, because seedAdress puts a new
                    // timestamp token into the URL each time.
                    updateWebService();

                    if (oSyraRioWS.getStatus() == true)
                    {
                        dadosResponsavelTecnico oTrecnico = oSyraRioWS.getDadosResponsavelTecnico(opcaoLocais.empresa);
                        if (oTrecnico != null)
                        {
                            retorno = new ResponsavelTecnico();
                            retorno.cnpj = oTrecnico.cnpj;
                            retorno.xcontato = oTrecnico.xcontato;
                            retorno.email = oTrecnico.email;
                            retorno.fone = oTrecnico.fone;
                            retorno.idcsrt = oTrecnico.idcsrt;
                            retorno.csrt = oTrecnico.csrt;                            
                        }
                    }
                }
                catch (System.Exception)
                {

                }
            }
            
            return retorno;
        }

        /// <summary>
        /// Builds the channel from the options passed in, not the cache. On success it overwrites
        /// the shared dadosEmpresa and tpEmissao that later getters read. Exceptions from getStatus
        /// or getDadosEmpresa reach the caller; only getTipoEmissao is guarded.
        /// </summary>
        public static Boolean atualizaDadosEmpresa(OpcoesLocais opcaoLocais)
        {
            updateWebService(opcaoLocais);

            if (oSyraRioWS.getStatus() == true && opcaoLocais != null && !opcaoLocais.enderecoServidor.Equals(""))
            {
                dadosEmpresa = oSyraRioWS.getDadosEmpresa(opcaoLocais.empresa);
                try
                {
                    tpEmissao = oSyraRioWS.getTipoEmissao(opcaoLocais.empresa).ToString();
                }
                catch (System.Exception)
                {
                    // If the emission type cannot be fetched, it falls back to "1". getTpEmissao
                    // uses the same value.
                    tpEmissao = "1";
                }
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the cached opcaoLocais as it stands and does not load it. Unless getOpcoesLocais or
        /// updateOpcoesLocais ran first, a null cache makes this return false.
        /// </summary>
        public static Boolean atualizaDadosEmpresa()
        {
            if (opcaoLocais != null && !opcaoLocais.enderecoServidor.Equals(""))
            {
                updateWebService();

                if (oSyraRioWS.getStatus() == true)
                {
                    dadosEmpresa = oSyraRioWS.getDadosEmpresa(opcaoLocais.empresa);
                    try
                    {
                        tpEmissao = oSyraRioWS.getTipoEmissao(opcaoLocais.empresa).ToString();
                    }
                    catch (System.Exception)
                    {
                        tpEmissao = "1";
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Changes the caller's object: every "http:" in the address becomes "https:" unless the
        /// marker file sem_https.gat exists in the working directory. It then serializes the
        /// options to conf.gat. The cached opcaoLocais is not replaced here, so getOpcoesLocais
        /// keeps a non-blank old value until updateOpcoesLocais runs.
        /// </summary>
        public static Boolean salvaArquivoConexao(OpcoesLocais opcoes)
        {
            if (!File.Exists("sem_https.gat"))
            {
                opcoes.enderecoServidor = opcoes.enderecoServidor.Replace("http:", "https:");
            }

            // The CalteNor folder is relative to the working directory and is created on demand so
            // serialization has somewhere to write.
            if (!Directory.Exists(".\\CalteNor"))
                Directory.CreateDirectory(".\\CalteNor");

            Boolean salvo = ObjectSerializaDeserializa.serializarObjetos(opcoes, ".\\CalteNor//conf.gat");
            if (salvo == true)
            {
                limpa_arqs_aux();
            }
                

            return salvo;
        }

        /// <summary>
        /// Tries three formats in a fixed order: conexao.gat, then path_conect.gat, then
        /// conect.gat. Only the first file found is read. Any exception, or a path_conect.gat whose
        /// patterns do not match, yields a new empty OpcoesLocais.
        /// </summary>
        public static OpcoesLocais lerDadosWebService()
        {
            string path = ".\\CalteNor//conexao.gat";
            OpcoesLocais op = new OpcoesLocais();

            try
            {                
                if (File.Exists(path))
                {
                    #region Formato antigo GAT
                    // Line-based format: the first six lines are read in this order as address,
                    // user, password, company, and the two timing values. Missing lines come back
                    // as null.
                    StreamReader wr = new StreamReader(path);
                    op.enderecoServidor = wr.ReadLine();
                    op.usuario = wr.ReadLine();
                    op.senha = wr.ReadLine();
                    op.empresa = wr.ReadLine();

                    op.timeBuscaXml = wr.ReadLine();
                    op.timeEnviaXml = wr.ReadLine();
                    
                    wr.Close();
                    return op;
                    #endregion
                }
                else if (File.Exists("path_conect.gat"))
                {
                    #region Formato Novo GAT - Win 32

                    StreamReader wr = new StreamReader("path_conect.gat");
                    String caminho = wr.ReadLine();
                    wr.Close();

                    // Takes the first line of the file and captures the text after a double
                    // underscore, up to an optional " (n)" suffix or ".exe". That text is passed
                    // to BaseConverter.base64Decode.
                    Match m = Regex.Match(caminho, @"([_]{2})(.*?)([ ]*[(][0-9]{1,}[)]|.exe)", RegexOptions.IgnoreCase);

                    if (m.Success)
                    {
                        String segredo = BaseConverter.base64Decode(m.Groups[2].Value);
                        
                        // The decoded text must hold four parenthesised groups in a row. Groups 2,
                        // 5, 8 and 11 are their contents: address, user, password and company.
                        Match segredoMatch = Regex.Match(segredo, @"([(])(.*?)([)])([(])(.*?)([)])([(])(.*?)([)])([(])(.*?)([)])", RegexOptions.IgnoreCase);

                        if (segredoMatch.Success)
                        {
                            op.enderecoServidor = segredoMatch.Groups[2].Value;
                            op.usuario = segredoMatch.Groups[5].Value;
                            op.senha = segredoMatch.Groups[8].Value;
                            op.empresa = segredoMatch.Groups[11].Value;
                            return op;
                        }
                    }
                    #endregion
                }
                else if (File.Exists("conect.gat"))
                {
                    #region Formato Novo GAT - Win 64bit
                    StreamReader wr = new StreamReader("conect.gat");
                    String server = wr.ReadLine();
                    // Lines two and three are concatenated, so the user and password fields may
                    // span a line break in the file.
                    String conf = wr.ReadLine() + wr.ReadLine();
                    wr.Close();

                    // \042 is the octal regex escape for a double quote, so this captures the
                    // value of a "server" key on the first line.
                    Match mServer = Regex.Match(server, @"([\042]server[\042][:][\042])(.*?)([\042].*)", RegexOptions.IgnoreCase);
                    Match mConf = Regex.Match(conf, @"(info_empresa[\042][:][\042])(.*?)([\042][,][\042]info_ecf.*?)([\042]user_webservice[\042][:][\042])(.*?)([\042][,][\042]pass_webservice[\042][:][\042])(.*?)([\042][}].*?)", RegexOptions.IgnoreCase);                    

                    if (mServer.Success)
                    {
                        op.enderecoServidor = mServer.Groups[2].Value;
                    }

                    // Each pattern is applied independently. A missing server match still returns
                    // the user and password with a blank address, and the company is always set to
                    // "1".
                    if (mConf.Success)
                    {
                        op.usuario = mConf.Groups[5].Value;
                        op.senha = mConf.Groups[7].Value;
                        op.empresa = "1";
                    }
                    return op;
                    #endregion
                }                
            }
            catch (Exception)
            {                
                return new OpcoesLocais();
            }
            return new OpcoesLocais();
        }

        /// <summary>
        /// Always returns true. If the file content comes back empty, it logs a failure note in
        /// place of the XML.
        /// </summary>
        public static bool gravaLogsXML(string acao, string arquivo)
        {
            string xml = XMLNFeUtils.getConteudoArq(arquivo, Encoding.UTF8);

            if (!xml.Equals(""))
            {
                gravaLogs("[" + acao + "] -> " + xml);
            }
            else
            {
                gravaLogs("[" + acao + "] -> Falha ao ler conteudo XML.");
            }
            
            
            return true;
        }

        /// <summary>
        /// Lazy loader for the shared options. It deserializes conf.gat only when the cache is null
        /// or its address is blank, so a cached non-blank value is returned without touching disk.
        /// A null result or any exception leaves an empty OpcoesLocais in the cache.
        /// </summary>
        public static OpcoesLocais getOpcoesLocais()
        {
            try
            {
                if (opcaoLocais == null || opcaoLocais.enderecoServidor.Equals(""))
                {
                    opcaoLocais = (OpcoesLocais)ObjectSerializaDeserializa.deserializarObjetos(".\\CalteNor//conf.gat");

                    if (opcaoLocais == null)
                    {
                        opcaoLocais = new OpcoesLocais();
                    }
                }
            }
            catch(Exception)
            {
                opcaoLocais = new OpcoesLocais();
            }

            return opcaoLocais;
        }

        /// <summary>
        /// Returns false when the server address is blank or contains "gaterp" in any letter case,
        /// and true for any other address. The local variable shadows the static field but refers
        /// to the same cached object.
        /// </summary>
        public static bool getSistemaLorlaRia()
        {
            var opcaoLocais = Utils.getOpcoesLocais();
            string endServidor = opcaoLocais.enderecoServidor;
            Match matchEndereco = Regex.Match(endServidor, @"gaterp", RegexOptions.IgnoreCase);
            if ( endServidor.Equals("") ||matchEndereco.Success)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike getOpcoesLocais, this always rereads conf.gat and replaces the cache, so changes
        /// saved by salvaArquivoConexao are picked up.
        /// </summary>
        public static void updateOpcoesLocais()
        {
            try
            {
                opcaoLocais = (OpcoesLocais)ObjectSerializaDeserializa.deserializarObjetos(".\\CalteNor//conf.gat");

                if (opcaoLocais == null)
                {
                    opcaoLocais = new OpcoesLocais();
                }
            }
            catch (Exception)
            {
                opcaoLocais = new OpcoesLocais();
            }
        }

        /// <summary>
        /// Drops every non-digit character. For example, "NFe123-nfe.xml" becomes "123".
        /// </summary>
        private static string trataChaveAcessoXml(string nomeXml)
        {
            return System.Text.RegularExpressions.Regex.Replace(nomeXml, "[^0-9]", "");
        }

        /// <summary>
        /// Returns the whole match of the pattern, or the input unchanged when nothing matches.
        /// </summary>
        public static string trataChavePadrao(string nomeXML, string pattern)
        {
            Match m = Regex.Match(nomeXML, pattern, RegexOptions.IgnoreCase);

            if (m.Success)
            {
                return m.Groups[0].Value;
            }

            return nomeXML;
        }


        /// <summary>
        /// Creates a new channel for the given options and stores it in the shared oSyraRioWS
        /// field. Every later remote call uses that channel until the next rebuild.
        /// </summary>
        private static void updateWebService(OpcoesLocais opcaoLocal)
        {
            String servidor = seedAdress(opcaoLocal);
            BasicHttpBinding httpBind = new BasicHttpBinding();
            // 10485760 is 10 × 1024 × 1024 bytes. The message, buffer, array and string limits are
            // all raised to this size so that large XML payloads fit.
            httpBind.MaxReceivedMessageSize = 10485760;
            httpBind.MaxBufferSize = 10485760;
            httpBind.ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas()
            {
                MaxArrayLength = 10485760,
                MaxStringContentLength = 10485760
            };
                
            // The marker file sem_https.gat in the working directory switches to plain HTTP.
            // Otherwise transport-level security is required, matching the https rewrite in
            // salvaArquivoConexao.
            if (File.Exists("sem_https.gat"))
                httpBind.Security.Mode = BasicHttpSecurityMode.None;
            else
                httpBind.Security.Mode = BasicHttpSecurityMode.Transport;
            
            var epAdd = new EndpointAddress(servidor);
            var channelFactory = new ChannelFactory<SyraRioWSPortType>(httpBind, epAdd);

            oSyraRioWS = channelFactory.CreateChannel();
        }

        /// <summary>
        /// Same as the overload above, but takes its options from getOpcoesLocais, so the cached
        /// settings are loaded first if needed.
        /// </summary>
        private static void updateWebService()
        {
            String servidor = seedAdress(getOpcoesLocais());
            BasicHttpBinding httpBind = new BasicHttpBinding();
            httpBind.MaxReceivedMessageSize = 10485760;
            httpBind.MaxBufferSize = 10485760;
            httpBind.ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas()
            {
                MaxArrayLength = 10485760,
                MaxStringContentLength = 10485760
            };

            if (File.Exists("sem_https.gat"))
                httpBind.Security.Mode = BasicHttpSecurityMode.None;
            else
                httpBind.Security.Mode = BasicHttpSecurityMode.Transport;

            var epAdd = new EndpointAddress(servidor);
            var channelFactory = new ChannelFactory<SyraRioWSPortType>(httpBind, epAdd);

            oSyraRioWS = channelFactory.CreateChannel();
        }

        /// <summary>
        /// Builds its own local channel, which hides the static field, so testing a connection does
        /// not replace the shared oSyraRioWS. Any exception, including a failed getStatus call, is
        /// logged and gives false.
        /// </summary>
        public static bool testaConexaoServidor(OpcoesLocais opcoes)
        {
            try
            {
                String servidor = seedAdress(opcoes);
                BasicHttpBinding httpBind = new BasicHttpBinding();
                httpBind.MaxReceivedMessageSize = 10485760;
                httpBind.MaxBufferSize = 10485760;
                httpBind.ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas()
                {
                    MaxArrayLength = 10485760,
                    MaxStringContentLength = 10485760
                };
                if (File.Exists("sem_https.gat"))
                    httpBind.Security.Mode = BasicHttpSecurityMode.None;
                else
                    httpBind.Security.Mode = BasicHttpSecurityMode.Transport;
                var epAdd = new EndpointAddress(servidor);
                // Clears the system DNS cache and logs the resolved addresses of a fixed host
                // before the first request. These steps only log; their failures do not stop the
                // test.
                FlushDnsCache();
                ResolveDomainName("app.erpparceiro.example");

                var channelFactory = new ChannelFactory<SyraRioWSPortType>(httpBind, epAdd);
                var oSyraRioWS = channelFactory.CreateChannel();


                return oSyraRioWS.getStatus();
            }
            catch (System.Exception ex)
            {
                gravaLogs("testaConexaoServidor() -> " + ex.Message);
            }

            return false;
        }
        /// <summary>
        /// Runs ipconfig /flushdns with no window and redirected output, waits for it to end, then
        /// echoes the output to the console. Any failure is logged, not thrown.
        /// </summary>
        public static void FlushDnsCache()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("ipconfig", "/flushdns");
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                    Console.WriteLine(process.StandardOutput.ReadToEnd());
                }
                gravaLogs("Cache DNS limpo com sucesso.");
            }
            catch (Exception ex)
            {
                gravaLogs("Erro ao limpar o cache DNS: " + ex.Message);
            }
        }
        /// <summary>
        /// Logs each resolved address on its own line, and logs a specific message for each
        /// exception type. No exception leaves this method.
        /// </summary>
        public static void ResolveDomainName(string domainName)
        {
            try
            {
                // Resolve o nome de domínio para um endereço IP
                IPHostEntry ipHostInfo = Dns.GetHostEntry(domainName);

                // Exibe os endereços IP resolvidos
                Console.WriteLine("Endereços IP para " + domainName + ":");
                foreach (IPAddress ipAddress in ipHostInfo.AddressList)
                {
                    gravaLogs(ipAddress.ToString());
                }
            }
            catch (ArgumentNullException)
            {
                gravaLogs("O nome de domínio é nulo.");
            }
            catch (ArgumentOutOfRangeException)
            {
                gravaLogs("O nome de domínio é muito longo.");
            }
            catch (System.Net.Sockets.SocketException)
            {
                gravaLogs("Erro ao resolver o nome de domínio. Verifique sua conexão com a internet e o nome do domínio.");
            }
            catch (Exception ex)
            {
                gravaLogs("Erro inesperado: " + ex.Message);
            }
        }


        /// <summary>
        /// Needs company data and a matching Empresa configuration that has either a certificate or
        /// a certificate file set. Only then does it write a status-request XML into that company's
        /// send folder and return true.
        /// </summary>
        public static bool solicitaToken()
        {
            if (Utils.dadosEmpresa != null)
            {
                NFe.Settings.Empresa empresa = NFe.Settings.Empresas.FindConfEmpresa(Utils.getCNPJ(), NFe.Components.TipoAplicativo.Todos);

                if (empresa != null &&
                    ((empresa.Certificado != null && !empresa.Certificado.Equals("")) ||
                    (empresa.CertificadoArquivo != null && !empresa.CertificadoArquivo.Equals(""))))
                {
                    DateTime dataHoraEmissao = DateTime.Now;
                    // The base file name is the local time as an 8-digit date, a "T", and a
                    // 6-digit time, so two requests within the same second get the same name.
                    String diaHoraEmissao = dataHoraEmissao.ToString("yyyyMMdd") + "T" + dataHoraEmissao.ToString("HHmmss");

                    XMLNFeUtils.criaXMLPedStatusSEFAZ(Utils.getCNPJ(), empresa.AmbienteCodigo.ToString(), empresa.tpEmis.ToString(), empresa.UnidadeFederativaCodigo.ToString(), empresa.PastaXmlEnvio + "\\" + diaHoraEmissao);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false without company data. With data but a blank CNPJ, it shows a message and
        /// ends the whole process with exit code 0, so nothing after that call runs.
        /// </summary>
        public static bool gravaXMLConfig()
        {
            if (Utils.dadosEmpresa == null)
            {
                return false;
            }

            // Verifica se o CNPJ é vazio ou nulo
            if (string.IsNullOrEmpty(getCNPJ()))
            {
                MessageBox.Show("É necessário informar seu CNPJ no Cadastro da Empresa. Para tanto, acesse seu Sistema de Gestão.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                Environment.Exit(0);
            }

            // Cria o arquivo XML de configuração usando os dados da empresa
            return XMLNFeUtils.criarXMLConfig(
                Utils.getCNPJ(),
                Utils.getUF(),
                Utils.getTpAmb(),
                Utils.dadosEmpresa.razao_social,
                Utils.dadosEmpresa.id_token,
                Utils.dadosEmpresa.serie_token,
                Utils.getTpEmissao(),
                Utils.getSincrono(),
                Utils.getSincronoNFCe()
            );
        }

        /// <summary>
        /// Without company data, it still writes the company XML, but with blank CNPJ and name and
        /// false as the third argument.
        /// </summary>
        public static bool gravaXMlEmp()
        {
            if (Utils.dadosEmpresa != null)
            {
                return XMLNFeUtils.criarXMLNFeEmpresa(Utils.getCNPJ(), Utils.dadosEmpresa.razao_social, true);
            }
            return XMLNFeUtils.criarXMLNFeEmpresa("", "", false);
        }

        public static string getIdToken()
        {
            if (dadosEmpresa != null)
            {
                return dadosEmpresa.id_token;
            }
            return "";
        }

        public static string getCsc()
        {
            if (dadosEmpresa != null)
            {
                return dadosEmpresa.serie_token;
            }
            return "";
        }

        /// <summary>
        /// Strips the formatting from the stored CNPJ. For example, "11.222.333/0001-44" becomes
        /// "11222333000144". This value also names the per-company folders used below.
        /// </summary>
        public static String getCNPJ()
        {
            if (dadosEmpresa != null)
                return Regex.Replace(dadosEmpresa.cnpj, "[^0-9]", "");

            return "";
        }

        /// <summary>
        /// The fallbacks here and in the getters below apply only while dadosEmpresa is null: UF
        /// "31", environment "2", synchronous NF-e false and synchronous NFC-e true.
        /// </summary>
        public static String getUF()
        {
            if (dadosEmpresa != null)
                return dadosEmpresa.cod_uf;
            
            return "31";
        }

        public static Boolean getSincrono()
        {
            if (dadosEmpresa != null)
            {
                if (dadosEmpresa.sincrono == 0)
                    return false;
                return true;
            }

            return false;
        }

        public static Boolean getSincronoNFCe()
        {
            if(dadosEmpresa != null)
            {
                if (dadosEmpresa.nfce_sincrono == 0)
                    return false;

                return true;
            }

            return true;
        }

        public static String getTpAmb()
        {
            if (dadosEmpresa != null)
                return dadosEmpresa.ambiente.ToString();

            return "2";
        }

        /// <summary>
        /// A blank cached emission type is reported as "1", the same default atualizaDadosEmpresa
        /// uses.
        /// </summary>
        public static String getTpEmissao()
        {
            if (tpEmissao.Equals(""))
                return "1";
            return tpEmissao;
        }

        /// <summary>
        /// Copies only arquivo and nomeArq into new objects. Other fields of the service objects
        /// are not carried over, and a null array throws.
        /// </summary>
        static private List<dadosXmlNfe> preencheListXmlNfe(dadosXmlNfe[] lista)
        {
            List<dadosXmlNfe> listaRetorno = new List<dadosXmlNfe>();

            for (int i = 0; i < lista.Length; i++)
            {
                dadosXmlNfe xml = new dadosXmlNfe();
                xml.arquivo = lista[i].arquivo;
                xml.nomeArq = lista[i].nomeArq;
                listaRetorno.Add(xml);
            }
            return listaRetorno;
        }

        /// <summary>
        /// The three remote delete helpers rebuild the channel, call one service operation each,
        /// and turn any exception into a logged false.
        /// </summary>
        static private bool apagarXmlServidor(String nomeArq)
        {
            try
            {
                updateWebService();
                return oSyraRioWS.apagaXmlNfe(nomeArq);
            }
            catch (Exception ex)
            {
                gravaLogs("apagarXmlServidor() -> " + ex.Message);
            }

            return false;
        }
        static private bool apagarXmlMDFeServidor(String nomeArq)
        {
            try
            {
                updateWebService();
                return oSyraRioWS.apagaXmlMDFe(nomeArq);
            }
            catch (Exception ex)
            {
                gravaLogs("apagarXmlMDFeServidor() -> " + ex.Message);
            }

            return false;
        }

        static private bool apagarXmlSemAssinaturaServidor(String nomeArq)
        {
            try
            {
                updateWebService();
                return oSyraRioWS.apagaXmlNfeSemAssinatura(nomeArq);
            }
            catch (Exception ex)
            {
                gravaLogs("apagarXmlSemAssinaturaServidor() -> " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Deletes pasta/nomeArq locally. FileInfo.Delete does nothing when the file does not
        /// exist.
        /// </summary>
        static public void apagarXml(string pasta, String nomeArq)
        {
            FileInfo xmlApagar = new FileInfo(Path.Combine(pasta, nomeArq));
            xmlApagar.Delete();
        }

        /// <summary>
        /// Treats characters 21–22 of a key that begins with at least 22 digits as the model code.
        /// Only "65" (NFC-e) returns false. Any other code, or a string that fails the pattern,
        /// returns true.
        /// </summary>
        static public bool verificaNotaNFe(string chave)
        {
            Regex reg = new Regex(@"([0-9]{20})([0-9]{2})(.*)");
            // This Matches call's result is not used; the decision comes from the Match on the
            // next line.
            reg.Matches(chave);
            Match eNotaNFe = reg.Match(chave);

            if (eNotaNFe.Success)
            {
                if (eNotaNFe.Groups.Count >= 2 && eNotaNFe.Groups[2].Value.Equals("65"))
                {
                    return false; //Nota = NFCe retorna falso
                }
            }

            return true;
        }

        /// <summary>
        /// arquivo holds encoded content. It is decoded with BaseConverter, turned into UTF-8
        /// bytes, and written to CalteNor/&lt;CNPJ&gt;/&lt;nome_pasta&gt;/&lt;nomeArq&gt;,
        /// replacing any file already there. It returns false, with a log entry, on any error.
        /// </summary>
        static private bool copiaTempXml(String arquivo, String nomeArq, string nome_pasta)
        {
            try
            {
                Byte[] bytes = new UTF8Encoding().GetBytes(BaseConverter.base64Decode(arquivo));

                if (!Directory.Exists(".\\CalteNor//" + getCNPJ() + "//" + nome_pasta))
                {
                    Directory.CreateDirectory(".\\CalteNor//" + getCNPJ() + "//" + nome_pasta);
                }
                File.WriteAllBytes(".\\CalteNor//" + getCNPJ() + "//" + nome_pasta + "/" + nomeArq, bytes);
            }
            catch (Exception ex)
            {
                gravaLogs("copiaTempXml() -> " + ex.Message);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Moves a file out of the CalteNor/&lt;CNPJ&gt;/XmlPendente staging folder, creating the
        /// target folder if needed. File.Move throws when the destination already exists, so that
        /// case returns false.
        /// </summary>
        static private bool moveXmlTempNfe(String nomeArq, string targetPath)
        {
            try
            {
                string fileNameOnly = nomeArq;       

                string sourceFile = Path.Combine(".\\CalteNor//" + getCNPJ() + "//XmlPendente", fileNameOnly);
                string destFile = Path.Combine(targetPath, fileNameOnly);

                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }

                System.IO.File.Move(sourceFile, destFile);
            }
            catch (Exception ex)
            {
                gravaLogs("moveXmlTempNfe() -> " + ex.Message);
                return false;
            }            

            return true;
        }
        static private bool copyXmlTempNfe(String nomeArq, string targetPath)
        {
            try
            {
                String nomeNovoArq = "";
				
				// Files matching "-nfe-down.xml" are renamed to the second dash-separated part
				// plus "-con-dist-dfe.xml". For example, "a-123-nfe-down.xml" splits into a, 123,
				// nfe, down.xml, giving "123-con-dist-dfe.xml". Other names are kept.
				if (new Regex("-nfe-down.xml").IsMatch(nomeArq))
				{
					nomeNovoArq = Regex.Split(nomeArq, "-")[1] + "-con-dist-dfe.xml";
				}
				else
				{
					nomeNovoArq = nomeArq;
				}
				
                
                string sourceFile = Path.Combine(".\\CalteNor//" + getCNPJ() + "//XmlPendente", nomeArq);
                string destFile = Path.Combine(targetPath, nomeNovoArq);
                
                if (! System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }

                // Copy without overwrite: an existing destination throws, which is caught and
                // returned as false.
                System.IO.File.Copy(sourceFile, destFile);
            }
            catch (Exception ex)
            {
                gravaLogs("copyXmlTempNfe() -> " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same renaming and copy rules as copyXmlTempNfe, but from any source folder, not only the
        /// staging folder.
        /// </summary>
        static private bool copyXml(String nomeArq, string sourcePath, string targetPath)
        {
            try
            {
                String nomeNovoArq = "";

                if (new Regex("-nfe-down.xml").IsMatch(nomeArq))
                {
                    nomeNovoArq = Regex.Split(nomeArq, "-")[1] + "-con-dist-dfe.xml";
                }
                else
                {
                    nomeNovoArq = nomeArq;
                }


                string sourceFile = Path.Combine(sourcePath, nomeArq);
                string destFile = Path.Combine(targetPath, nomeNovoArq);

                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }

                System.IO.File.Copy(sourceFile, destFile);
            }
            catch (Exception ex)
            {
                gravaLogs("copyXmlTempNfe() -> " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists only the top-level file names. A missing folder gives an empty list; an error is
        /// logged and returns what was gathered so far.
        /// </summary>
        static public List<string> listNomeArq(String diretorio)
        {
            List<string> lista = new List<string>();

            try
            {
                DirectoryInfo info = new DirectoryInfo(diretorio);
                if (info.Exists)
                {
                    foreach (FileInfo file in info.GetFiles())
                    {
                        lista.Add(file.Name);
                    }
                }
            }
            catch (Exception e)
            {
                gravaLogs("listNomeArq() -> " + e.Message);
            }

            return lista;
        }

        /// <summary>
        /// Same as listNomeArq but returns full paths.
        /// </summary>
        static public List<string> listNomeFULLArq(String diretorio)
        {
            List<string> lista = new List<string>();

            try
            {
                DirectoryInfo info = new DirectoryInfo(diretorio);
                if (info.Exists)
                {
                    foreach (FileInfo file in info.GetFiles())
                    {
                        lista.Add(file.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                gravaLogs("listNomeFULLArq() -> " + e.Message);
            }

            return lista;
        }

        /// <summary>
        /// Builds the request URL: address + "/ws/nfes/request/" + company + "/" + token. The token
        /// is the current timestamp in base 17 followed by a SHA-1 of password + user + that
        /// timestamp, all encoded with BaseConverter.base64Encode, with each "=" replaced by "." so
        /// it fits in the URL path.
        /// </summary>
        static private String seedAdress(OpcoesLocais opcoes)
        {
            String sServidor = opcoes.enderecoServidor + "/ws/nfes/request/" + opcoes.empresa + "/";
            String sTimestamp = BaseConverter.DecimalToBase(Timestamp(), 17);
            String b64 = BaseConverter.base64Encode(sTimestamp + BaseConverter.sha1ApplyHash(opcoes.senha + opcoes.usuario + sTimestamp)).Replace("=", ".");
            // This is a process-wide setting, so it stops the Expect: 100-continue handshake for
            // every ServicePointManager connection, not only this one.
            System.Net.ServicePointManager.Expect100Continue = false;
            return sServidor + b64;
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC. It changes on every call, so each URL from seedAdress
        /// differs.
        /// </summary>
        public static long Timestamp()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds;
        }

        /// <summary>
        /// Copies in 8 KiB chunks until Read returns 0, then closes both streams. The caller gives
        /// up ownership of both and must not use them afterwards.
        /// </summary>
        public static void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            byte[] buffer = new byte[8 * 1024];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
            input.Close();
            output.Close();
        }

        public static Boolean reiniciarEmissor()
        {
            try
            {
                updateWebService();
                return oSyraRioWS.reiniciarEmissor();
            }
            catch (Exception ex)
            {
                gravaLogs("reiniciarEmissor() -> " + ex.Message);
            }
            return false;

        }

        /// <summary>
        /// Reports version "8.0" to the service. On failure or a null reply it returns a default
        /// DadosVersao, with the error logged.
        /// </summary>
        public static DadosVersao verificaVersaoLink()
        {
            DadosVersao retorno = new DadosVersao();
            try
            {
                updateWebService();
                dadosVersoes resultado = new dadosVersoes();
                resultado.valido = false;
                
                resultado = oSyraRioWS.verificaVersaoDetalhada("8.0");

                if (resultado != null)
                {
                    retorno.valido = resultado.valido;
                    retorno.link = resultado.endereco_download;            
                }
            }
            catch (Exception ex)
            {
                gravaLogs("verificaVersao() -> " + ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Left-pads with zeros to fieldSize characters. For example, 42 with size 5: "42" has
        /// length 2, so i runs 2..4 adding three zeros, giving "00042". A value already as long as
        /// fieldSize gets no padding.
        /// </summary>
        public static string getZeroFillString(int value, int fieldSize)
        {
            string tmp = Convert.ToString(value);

            string retorno = "";

            for (int i = tmp.Length; i < fieldSize; i++)
            {
                retorno += "0";
            }

            retorno = retorno + value.ToString();

            return retorno;
        }

        /// <summary>
        /// Starts the given file with the shell. A failure is logged and shown to the user instead
        /// of being thrown.
        /// </summary>
        public static void ExecutarAcessoRemoto(String nome_arq)
        {
            try
            {
                System.Diagnostics.Process.Start(nome_arq);
            }
            catch (Exception ex)
            {
                gravaLogs("ExecutarAcessoRemoto() -> " + ex.Message);
                MessageBox.Show("Ocorreu um erro inesperado com o programa de suporte remoto. Entre em contato com CalteNor", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        public static void ExecutarAcessoRemoto()
        {
            try
            {
                System.Diagnostics.Process.Start("Suporte_Remoto.exe");
            }
            catch (Exception ex)
            {
                gravaLogs("ExecutarAcessoRemoto() -> " + ex.Message);
                MessageBox.Show("Ocorreu um erro inesperado com o programa de suporte remoto. Entre em contato com CalteNor", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Downloads link into nome_arq with a fixed User-Agent, creating or overwriting the file.
        /// Network and file errors reach the caller; CopyStream closes both streams.
        /// </summary>
        public static void baixaArqAcessoRemoto(String link, String nome_arq)
        {
            WebClient client = new WebClient();
            string appName = "Emissor NFe - Local V8.0";
            client.Headers["User-Agent"] = appName;
            Stream stream = client.OpenRead(link);
            using (Stream output = File.Create(nome_arq))
            {
                CopyStream(stream, output);
            }
        }

        /// <summary>
        /// No exception handling: a channel or service failure reaches the caller.
        /// </summary>
        public static void importadoCertificadoSucesso()
        {
            updateWebService();

            oSyraRioWS.importacaoCertificadoSucesso();

            return;
        }

        /// <summary>
        /// Falls back to an empty dadosCertificado when the call throws.
        /// </summary>
        public static dadosCertificado getDadosCertificado(bool existeCertificado)
        {
            dadosCertificado retorno = new dadosCertificado();

            try
            {
                updateWebService();
                retorno = oSyraRioWS.getDadosCertificado(existeCertificado);
            }
            catch (Exception)
            {
                retorno = new dadosCertificado();
            }

            return retorno;
        }

        public static void baixaArqCertificado(String link, String nome_arq)
        {
            WebClient client = new WebClient();
            string appName = "Emissor NFe - Local V8.0";
            client.Headers["User-Agent"] = appName;
            Stream stream = client.OpenRead(link);
            using (Stream output = File.Create(nome_arq))
            {
                CopyStream(stream, output);
            }
        }

        /// <summary>
        /// Same download routine, but with a fixed URL and a fixed output file, Suporte_Remoto.exe,
        /// in the working directory. The parameterless ExecutarAcessoRemoto then runs that file.
        /// </summary>
        public static void baixaArqAcessoRemoto()
        {
            WebClient client = new WebClient();
            string appName = "Emissor NFe - Local V8.0";
            client.Headers["User-Agent"] = appName;
            Stream stream = client.OpenRead("https://www.fornecedor.example/?wpdmact=process&did=MTI3LmhvdGxpbms=");
            using (Stream output = File.Create("Suporte_Remoto.exe"))
            {
                CopyStream(stream, output);
            }
        }

        /// <summary>
        /// Deletes fluxonfe.xml and UniNfeLote.xml from a folder named after the CNPJ under the
        /// working directory, each only if it exists.
        /// </summary>
        public static void apagarXmlOutros()
        {
            FileInfo xmlApagar = new FileInfo(Utils.getCNPJ()+ "/fluxonfe.xml");

            if (xmlApagar.Exists)
            {
                xmlApagar.Delete();
            }

            xmlApagar = new FileInfo(Utils.getCNPJ() + "/UniNfeLote.xml");

            if (xmlApagar.Exists)
            {
                xmlApagar.Delete();
            }
        }

        /// <summary>
        /// Deletes files in every subfolder whose last write is at or before midnight diasLimpeza
        /// days ago. With 30, a file last written exactly 30 days ago at midnight is removed.
        /// Deletion errors are ignored.
        /// </summary>
        public static void Limpar(string diretorio, int diasLimpeza)
        {
            if (!Directory.Exists(diretorio)) return;           

            String[] files = Directory.GetFiles(diretorio, "*.*", SearchOption.AllDirectories);

            DateTime dataLimite = DateTime.Today.AddDays(-diasLimpeza);

            foreach (String arq in files)
            {
                FileInfo fi = new FileInfo(arq);
                // This if has no braces, so it guards only the try block. DoEvents below runs for
                // every file and keeps the UI responsive during long scans.
                if (fi.LastWriteTime <= dataLimite)

                    try
                    {
                        fi.Delete();
                    }
                    catch
                    {

                    }
                Application.DoEvents();
            }
        }

        static private dadosXmlNfe[] GetXmlsMDFe()
        {
            getXmlsMDFeRequest getXmlRequest = new getXmlsMDFeRequest();
            return oSyraRioWS.getXmlsMDFe(getXmlRequest).@return;
        }

        static private dadosXmlNfe[] GetXmlsNfe()
        {
            getXmlsNfeRequest getXmlRequest = new getXmlsNfeRequest();

            return oSyraRioWS.getXmlsNfe(getXmlRequest).@return;
        }

        static private dadosXmlNfe[] GetXmlsNfeSemAssinatura()
        {
            getXmlsNfeSemAssinaturaRequest getXmlRequest = new getXmlsNfeSemAssinaturaRequest();

            return oSyraRioWS.getXmlsNfeSemAssinatura(getXmlRequest).@return;
        }        
    }
}
