/*
 * Sets up one shared test environment for the whole run. It creates a temporary root named after
 * the current process id, with a working folder and a data folder, and writes the company data and
 * working-folder files. It then generates a certificate with openssl and launches Servidor.exe and
 * EmissorNFe.exe under mono. Iniciar must run before any test touches Utils: it waits until the
 * Emissor's company configuration is readable in this process. The remaining helpers write files
 * whole, poll a condition until a deadline, and search the JSON transactions stored under the data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using NFe.Components;
using NFe.Settings;

namespace SyraRio.Testes
{
    /// <summary>
    /// Ambiente único dos testes: pasta de trabalho, stand-in do ERP e o Emissor (EmissorNFe.exe) iniciados
    /// como processos, como o usuário os inicia; os testes chamam Utils neste processo sobre a mesma pasta.
    /// </summary>
    public static class Ambiente
    {
        public const string EMPRESA = "1";
        public const string CNPJ = "12345678000199";
        public const string SENHA_CERTIFICADO = "1234";

        /// <summary>
        /// The process id keeps concurrent runs apart; encerrar deletes everything under this root.
        /// </summary>
        public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "emissor-testes-" + Process.GetCurrentProcess().Id);
        public static readonly string Pasta = Path.Combine(Raiz, "trabalho");
        public static readonly string Dados = Path.Combine(Raiz, "dados");
        /// <summary>
        /// Servidor.exe and EmissorNFe.exe are looked up next to the test assembly.
        /// </summary>
        public static readonly string Binarios = Path.GetDirectoryName(typeof(Ambiente).Assembly.Location);
        /// <summary>
        /// Computed once when the type initializes, so conexao.gat, Endereco and the Servidor
        /// arguments all share the same port.
        /// </summary>
        public static readonly int Porta = portaLivre();
        public static string Endereco { get { return "http://127.0.0.1:" + Porta; } }

        private static readonly object trava = new object();
        private static Process servidor;
        private static Process emissor;
        /// <summary>
        /// Guarded by trava and set before any work, so an exception partway through leaves it true
        /// and later calls return without retrying.
        /// </summary>
        private static bool iniciado;

        /// <summary>
        /// Prepara as pastas, inicia o stand-in do ERP e o Emissor (uma vez por execução).
        /// </summary>
        public static void Iniciar()
        {
            lock (trava)
            {
                if (iniciado)
                {
                    return;
                }
                iniciado = true;

                // All data and working-folder files are written before either process is launched.
                Gravar(Path.Combine(Dados, "versoes.txt"), "8.0\n");
                PrepararDados(EMPRESA, CNPJ);
                Directory.CreateDirectory(Path.Combine(Pasta, "CalteNor"));
                PrepararPastaTrabalho(Pasta, EMPRESA, CNPJ);
                servidor = IniciarServidor();
                // If either process field is still null when this runs, the null access is
                // swallowed by encerrar's empty catch and Raiz is not deleted.
                AppDomain.CurrentDomain.DomainUnload += (s, e) => encerrar();
                AppDomain.CurrentDomain.ProcessExit += (s, e) => encerrar();

                emissor = iniciarMono(Path.Combine(Binarios, "EmissorNFe.exe"), "", Pasta, false);
                // Relative paths in this test process now resolve against the same working folder
                // the Emissor was started in.
                Environment.CurrentDirectory = Pasta;
                // Polls every 500 ms for up to 60 s until the company is found by CNPJ and its
                // PastaXmlEnvio is non-empty; FindConfEmpresa runs twice per poll.
                Esperar(() => Empresas.FindConfEmpresa(CNPJ, TipoAplicativo.Todos) != null && !Empresas.FindConfEmpresa(CNPJ, TipoAplicativo.Todos).PastaXmlEnvio.Equals(""), 60, "o Emissor configurar a empresa");
                // Runs only after the wait above, once the company configuration exists.
                Utils.atualizaDadosEmpresa(Utils.getOpcoesLocais());
            }
        }

        private static void encerrar()
        {
            try
            {
                foreach (Process processo in new[] { emissor, servidor })
                {
                    if (!processo.HasExited)
                    {
                        processo.Kill();
                        // Waits for each killed process to exit before the folder is deleted.
                        processo.WaitForExit();
                    }
                }
                Directory.Delete(Raiz, true);
            }
            catch (Exception)
            {
            }
        }

        #region Preparação

        /// <summary>
        /// Grava a empresa nos dados do stand-in do ERP, com responsável técnico.
        /// </summary>
        public static void PrepararDados(string empresa, string cnpj)
        {
            // Credentials derive from the company id, e.g. "1" gives usuario1/senha1, matching the
            // lines PrepararPastaTrabalho writes into conexao.gat.
            Gravar(Path.Combine(Dados, "empresas", empresa, "empresa.xml"),
                "<empresa><usuario>usuario" + empresa + "</usuario><senha>senha" + empresa + "</senha>" +
                "<cnpj>" + cnpj + "</cnpj><cod_uf>31</cod_uf><ambiente>2</ambiente><sincrono>0</sincrono><nfce_sincrono>1</nfce_sincrono>" +
                "<razao_social>Padaria Pão &amp; Cia</razao_social><id_token>000001</id_token><serie_token>CSC0001</serie_token><tipo_emissao>1</tipo_emissao>" +
                "<responsavel_tecnico><cnpj>99888777000166</cnpj><xcontato>Maria</xcontato><email>maria@example.com</email><fone>3133334444</fone><idcsrt>01</idcsrt><csrt>CSRT01</csrt></responsavel_tecnico></empresa>");
        }

        /// <summary>
        /// Pasta de trabalho como o usuário a tem: conexão no formato antigo (CalteNor\conexao.gat),
        /// sem_https.gat e o certificado configurado para a empresa.
        /// </summary>
        public static void PrepararPastaTrabalho(string pasta, string empresa, string cnpj)
        {
            Gravar(Path.Combine(pasta, "CalteNor", "conexao.gat"), Endereco + "\nusuario" + empresa + "\nsenha" + empresa + "\n" + empresa + "\n2\n2\n");
            Gravar(Path.Combine(pasta, "sem_https.gat"), "");
            string pfx = Path.Combine(pasta, "certificado.pfx");
            // Needs openssl on PATH; writes chave.pem and certificado.pem into pasta as a
            // self-signed certificate valid for 30 days.
            executar("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout chave.pem -out certificado.pem -days 30 -subj /CN=Teste", pasta);
            // The PFX password is SENHA_CERTIFICADO, the same value written into
            // prjConfigurado.xml below.
            executar("openssl", "pkcs12 -export -inkey chave.pem -in certificado.pem -out certificado.pfx -passout pass:" + SENHA_CERTIFICADO + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", pasta);
            // Stores the absolute PFX path under the CNPJ folder of the working folder.
            Gravar(Path.Combine(pasta, cnpj, "prjConfigurado.xml"),
                "<nfe_configuracoes><CertificadoArquivo>" + pfx + "</CertificadoArquivo><CertificadoSenha>" + SENHA_CERTIFICADO + "</CertificadoSenha></nfe_configuracoes>");
        }

        private static Process IniciarServidor()
        {
            // The data folder is quoted as one argument, and stdout is redirected so the ready
            // line can be read.
            Process processo = iniciarMono(Path.Combine(Binarios, "Servidor.exe"), Porta + " \"" + Dados + "\"", Raiz, true);
            string linha;
            // Blocks with no timeout until a line starts with "Servidor ouvindo"; if stdout ends
            // first, the process is returned anyway.
            while ((linha = processo.StandardOutput.ReadLine()) != null && !linha.StartsWith("Servidor ouvindo"))
            {
            }
            return processo;
        }

        /// <summary>
        /// Inicia um programa .NET sob Mono, na pasta informada.
        /// </summary>
        public static Process iniciarMono(string exe, string argumentos, string pasta, bool lerSaida)
        {
            // The executable path is quoted so spaces survive, while argumentos is passed through
            // as is.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos);
            psi.WorkingDirectory = pasta;
            psi.UseShellExecute = false;
            // When lerSaida is false, the child writes to the test runner's console.
            psi.RedirectStandardOutput = lerSaida;
            // Mono's path-mapping option, applied to both child processes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        private static void executar(string programa, string argumentos, string pasta)
        {
            ProcessStartInfo psi = new ProcessStartInfo(programa, argumentos);
            psi.WorkingDirectory = pasta;
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            using (Process processo = Process.Start(psi))
            {
                // Draining stderr before WaitForExit keeps the child from blocking on a full pipe;
                // the output and exit code are discarded.
                processo.StandardError.ReadToEnd();
                processo.WaitForExit();
            }
        }

        private static int portaLivre()
        {
            // Port 0 lets the OS pick a free loopback port, which is released again before
            // Servidor binds it.
            TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ouvinte.Stop();
            return porta;
        }

        #endregion

        #region Apoio

        /// <summary>
        /// Grava o arquivo de uma vez (temporário + rename), como o emissor grava suas respostas.
        /// </summary>
        public static void Gravar(string caminho, string conteudo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            // Writes to a .tmp file first, so readers never see a half-written target, though the
            // target is briefly missing between the delete and the move.
            File.WriteAllText(caminho + ".tmp", conteudo);
            File.Delete(caminho);
            File.Move(caminho + ".tmp", caminho);
        }

        public static void Esperar(Func<bool> condicao, int segundos, string oQue)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            // The condition runs at least once before the deadline is checked; with 60 s that is
            // about 120 polls.
            while (!condicao())
            {
                if (DateTime.Now > limite)
                {
                    throw new TimeoutException("Tempo esgotado esperando " + oQue);
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Espera a transação que o Emissor entregou ao ERP (updateNfe) com o processo e a chave informados.
        /// </summary>
        public static Dictionary<string, object> EsperarTransacao(string processo, string chave, int segundos = 240, string empresa = EMPRESA)
        {
            Dictionary<string, object> achada = null;
            string pasta = Path.Combine(Dados, "empresas", empresa, "recebidas");
            Esperar(() =>
            {
                // A missing recebidas folder counts as no files yet.
                foreach (string arquivo in Directory.Exists(pasta) ? Directory.GetFiles(pasta, "*.json") : new string[0])
                {
                    // A JSON object deserializes to Dictionary<string, object>; a file that is not
                    // an object throws, and the exception propagates out of Esperar.
                    var recebida = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(arquivo));
                    var dados = recebida["dados"] as Dictionary<string, object>;
                    // The first file whose processo and dados.chaveAcesso equal the given strings
                    // wins; a missing key throws KeyNotFoundException.
                    if (recebida["processo"].Equals(processo) && dados != null && dados["chaveAcesso"].Equals(chave))
                    {
                        achada = dados;
                        return true;
                    }
                }
                return false;
            }, segundos, "a transação " + processo + " de " + chave);
            // Assigned by the closure just before the condition returns true.
            return achada;
        }

        #endregion
    }
}
