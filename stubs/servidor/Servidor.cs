// Stand-in (stub) para o back end do ERP: hospeda o web service SyraRioWS (WCF) e serve downloads/ por HTTP.
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml;
using SyraRio.GatNfesWS;

namespace ServidorErp
{
    /// <summary>
    /// Programa: mono Servidor.exe &lt;porta&gt; &lt;pastaDados&gt;. Escuta em http://127.0.0.1:&lt;porta&gt;/
    /// (web service em ws/nfes/request/, arquivos em downloads/) até ser encerrado.
    /// </summary>
    public static class Programa
    {
        private const int TAMANHO_MAXIMO = 10485760;

        public static int Main(string[] args)
        {
            int porta;
            if (args.Length != 2 || !int.TryParse(args[0], out porta))
            {
                Console.Error.WriteLine("Uso: mono Servidor.exe <porta> <pastaDados>");
                return 2;
            }
            string pastaDados = Path.GetFullPath(args[1]);
            string raiz = "http://127.0.0.1:" + porta + "/";

            BasicHttpBinding ligacao = new BasicHttpBinding(BasicHttpSecurityMode.None);
            ligacao.HostNameComparisonMode = HostNameComparisonMode.Exact;
            ligacao.MaxReceivedMessageSize = TAMANHO_MAXIMO;
            ligacao.MaxBufferSize = TAMANHO_MAXIMO;
            ligacao.ReaderQuotas = new XmlDictionaryReaderQuotas
            {
                MaxArrayLength = TAMANHO_MAXIMO,
                MaxStringContentLength = TAMANHO_MAXIMO
            };

            ServiceHost host = new ServiceHost(new ServicoErp(pastaDados, raiz + "downloads/"));
            host.AddServiceEndpoint(typeof(SyraRioWSPortType), ligacao, raiz + "ws/nfes/request/");
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();

            // o cliente chama .../ws/nfes/request/<empresa>/<token>: aceita qualquer endereço abaixo da raiz
            foreach (ChannelDispatcher canal in host.ChannelDispatchers)
            {
                foreach (EndpointDispatcher ponto in canal.Endpoints)
                {
                    ponto.AddressFilter = new MatchAllMessageFilter();
                }
            }

            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(raiz + "downloads/");
            ouvinte.Start();
            new Thread(() => servirDownloads(ouvinte, Path.Combine(pastaDados, "downloads"))) { IsBackground = true }.Start();

            Console.WriteLine("Servidor ouvindo em " + raiz);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Atende GET/HEAD de downloads/&lt;nome&gt; com o arquivo da pasta (404 se não existe).
        /// </summary>
        private static void servirDownloads(HttpListener ouvinte, string pasta)
        {
            while (true)
            {
                try
                {
                    HttpListenerContext contexto = ouvinte.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => responder(contexto, pasta));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("downloads: " + ex.Message);
                }
            }
        }

        private static void responder(HttpListenerContext contexto, string pasta)
        {
            HttpListenerResponse resposta = contexto.Response;
            try
            {
                string caminho = contexto.Request.Url.AbsolutePath;
                string nome = Uri.UnescapeDataString(caminho.Substring(caminho.IndexOf("/downloads/", StringComparison.Ordinal) + 11));
                string arq = Path.Combine(pasta, nome);
                bool valido = nome.Length > 0 && nome.IndexOfAny(new[] { '/', '\\' }) < 0 && nome != ".." && File.Exists(arq);
                if (!valido || (contexto.Request.HttpMethod != "GET" && contexto.Request.HttpMethod != "HEAD"))
                {
                    resposta.StatusCode = valido ? 405 : 404;
                }
                else
                {
                    byte[] bytes = File.ReadAllBytes(arq);
                    resposta.ContentType = "application/octet-stream";
                    resposta.ContentLength64 = bytes.Length;
                    if (contexto.Request.HttpMethod == "GET")
                    {
                        resposta.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                }
                resposta.Close();
            }
            catch (Exception ex)
            {
                // cliente desconectado ou erro de leitura: descarta a resposta
                Console.Error.WriteLine("downloads: " + ex.Message);
                resposta.Abort();
            }
        }
    }
}
