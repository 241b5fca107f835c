// Stand-in (stub) para o back end do ERP: implementação do web service SyraRioWS sobre uma pasta de dados.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using SyraRio;
using SyraRio.GatNfesWS;

namespace ServidorErp
{
    /// <summary>
    /// Implementa o contrato SyraRioWSPortType lendo e gravando a pasta de dados:
    /// empresas/&lt;empresa&gt;/empresa.xml, as filas, as transações recebidas, versoes.txt e downloads/.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
        AddressFilterMode = AddressFilterMode.Any)]
    public class ServicoErp : SyraRioWSPortType
    {
        private const string RAIZ_WS = "/ws/nfes/request/";
        private const string NOME_PROGRAMA = "EmissorNFe.zip";
        private const string NOME_CERTIFICADO = "certificado.pfx";

        private static readonly object trava = new object();
        private readonly string pastaDados;
        private readonly string enderecoDownloads;

        /// <summary>
        /// Cria o serviço sobre a pasta de dados; enderecoDownloads é a URL (com a barra final) onde downloads/ é servida.
        /// </summary>
        public ServicoErp(string pastaDados, string enderecoDownloads)
        {
            this.pastaDados = pastaDados;
            this.enderecoDownloads = enderecoDownloads;
        }

        #region Autenticação

        /// <summary>
        /// Empresa autenticada na chamada corrente: nome, pasta e empresa.xml.
        /// </summary>
        private class Empresa
        {
            public string nome;
            public string pasta;
            public XmlDocument xml;

            public string campo(string caminho)
            {
                XmlNode no = xml.DocumentElement == null ? null : xml.DocumentElement.SelectSingleNode(caminho);
                return no == null ? "" : no.InnerText.Trim();
            }

            public int inteiro(string caminho, int padrao)
            {
                int valor;
                return int.TryParse(campo(caminho), out valor) ? valor : padrao;
            }
        }

        /// <summary>
        /// Autentica a chamada pelo endereço de destino (.../ws/nfes/request/&lt;empresa&gt;/&lt;token&gt;):
        /// token = base64(ts + sha1hex(senha + usuario + ts)) com '=' trocado por '.'. Falha com FaultException.
        /// </summary>
        private Empresa autenticar()
        {
            OperationContext contexto = OperationContext.Current;
            Uri destino = contexto.IncomingMessageHeaders.To ?? contexto.IncomingMessageProperties.Via;
            string caminho = destino == null ? "" : destino.AbsolutePath;
            int pos = caminho.IndexOf(RAIZ_WS, StringComparison.Ordinal);
            string[] partes = pos < 0 ? new string[0] : caminho.Substring(pos + RAIZ_WS.Length).Split(new[] { '/' }, 2);
            if (partes.Length < 2)
            {
                throw negado("endereço sem empresa e token");
            }

            Empresa emp = new Empresa();
            emp.nome = Uri.UnescapeDataString(partes[0]);
            emp.pasta = Path.Combine(pastaDados, "empresas", emp.nome);
            string arqEmpresa = Path.Combine(emp.pasta, "empresa.xml");
            if (!nomeValido(emp.nome) || !File.Exists(arqEmpresa))
            {
                throw negado("empresa desconhecida");
            }
            emp.xml = new XmlDocument();
            emp.xml.Load(arqEmpresa);

            string texto;
            try
            {
                texto = BaseConverter.base64Decode(Uri.UnescapeDataString(partes[1]).Replace('.', '='));
            }
            catch (FormatException)
            {
                throw negado("token inválido");
            }
            if (texto.Length <= 40)
            {
                throw negado("token inválido");
            }
            string ts = texto.Substring(0, texto.Length - 40);
            string esperado = BaseConverter.sha1ApplyHash(emp.campo("senha") + emp.campo("usuario") + ts);
            if (!string.Equals(texto.Substring(texto.Length - 40), esperado, StringComparison.OrdinalIgnoreCase))
            {
                throw negado("usuário ou senha inválidos");
            }
            return emp;
        }

        /// <summary>
        /// Autentica e confere que a empresa pedida no argumento é a autenticada.
        /// </summary>
        private Empresa autenticar(string empresa)
        {
            Empresa emp = autenticar();
            if (!string.Equals(emp.nome, empresa, StringComparison.Ordinal))
            {
                throw negado("empresa diferente da autenticada");
            }
            return emp;
        }

        private static FaultException negado(string motivo)
        {
            return new FaultException("Acesso negado: " + motivo);
        }

        /// <summary>
        /// Nome simples de arquivo ou pasta (sem separadores nem "..").
        /// </summary>
        private static bool nomeValido(string nome)
        {
            return !string.IsNullOrEmpty(nome) && nome != "." && nome != ".."
                && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && nome.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
        }

        #endregion

        #region Filas

        /// <summary>
        /// Arquivos da fila, ordenados pelo nome (ignora os que começam por '.' e os .tmp, ainda sendo gravados).
        /// </summary>
        private static List<string> arquivosFila(Empresa emp, string fila)
        {
            string pasta = Path.Combine(emp.pasta, "fila", fila);
            if (!Directory.Exists(pasta))
            {
                return new List<string>();
            }
            return Directory.GetFiles(pasta).Select(Path.GetFileName)
                .Where(n => !n.StartsWith(".") && !n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        private dadosXmlNfe[] lerFila(string fila)
        {
            Empresa emp = autenticar();
            List<dadosXmlNfe> lista = new List<dadosXmlNfe>();
            foreach (string nome in arquivosFila(emp, fila))
            {
                try
                {
                    string texto = File.ReadAllText(Path.Combine(emp.pasta, "fila", fila, nome), Encoding.UTF8);
                    lista.Add(new dadosXmlNfe { arquivo = BaseConverter.base64Encode(texto), nomeArq = nome });
                }
                catch (IOException)
                {
                    // apagado por outra chamada enquanto a fila era lida
                }
            }
            return lista.ToArray();
        }

        private bool apagarDaFila(string fila, string nomeArq)
        {
            Empresa emp = autenticar();
            if (!nomeValido(nomeArq))
            {
                return false;
            }
            string arq = Path.Combine(emp.pasta, "fila", fila, nomeArq);
            lock (trava)
            {
                if (!File.Exists(arq))
                {
                    return false;
                }
                File.Delete(arq);
                return true;
            }
        }

        public getXmlsNfeResponse getXmlsNfe(getXmlsNfeRequest request)
        {
            return new getXmlsNfeResponse { @return = lerFila("nfe") };
        }

        public getXmlsMDFeResponse getXmlsMDFe(getXmlsMDFeRequest request)
        {
            return new getXmlsMDFeResponse { @return = lerFila("mdfe") };
        }

        public getXmlsNfeSemAssinaturaResponse getXmlsNfeSemAssinatura(getXmlsNfeSemAssinaturaRequest request)
        {
            return new getXmlsNfeSemAssinaturaResponse { @return = lerFila("semassinatura") };
        }

        public bool apagaXmlNfe(string nomeArq)
        {
            return apagarDaFila("nfe", nomeArq);
        }

        public bool apagaXmlMDFe(string nomeArq)
        {
            return apagarDaFila("mdfe", nomeArq);
        }

        public bool apagaXmlNfeSemAssinatura(string nomeArq)
        {
            return apagarDaFila("semassinatura", nomeArq);
        }

        public bool verificaXmlPasta()
        {
            return arquivosFila(autenticar(), "nfe").Count > 0;
        }

        public bool verificaXmlPastaMDFe()
        {
            return arquivosFila(autenticar(), "mdfe").Count > 0;
        }

        public bool verificaXmlSemAssinatura()
        {
            return arquivosFila(autenticar(), "semassinatura").Count > 0;
        }

        #endregion

        #region Transações recebidas

        /// <summary>
        /// Grava recebidas/NNNNNN-&lt;processo&gt;.json = {"processo": "...", "dados": &lt;o JSON recebido&gt;}
        /// (dados vai como texto JSON quando não é um JSON válido).
        /// </summary>
        public bool updateNfe(string processo, string dados)
        {
            Empresa emp = autenticar();
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string textoDados = json.Serialize(dados ?? "");
            try
            {
                if (!string.IsNullOrWhiteSpace(dados))
                {
                    json.DeserializeObject(dados);
                    textoDados = dados;
                }
            }
            catch (Exception)
            {
                // não é JSON: fica como texto
            }
            string conteudo = "{\"processo\":" + json.Serialize(processo ?? "") + ",\"dados\":" + textoDados + "}";

            string nomeProcesso = new string((processo ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            if (nomeProcesso.Length > 80)
            {
                nomeProcesso = nomeProcesso.Substring(0, 80);
            }
            string pasta = Path.Combine(emp.pasta, "recebidas");
            lock (trava)
            {
                Directory.CreateDirectory(pasta);
                int numero = 0;
                foreach (string arq in Directory.GetFiles(pasta, "*.json"))
                {
                    string nome = Path.GetFileName(arq);
                    int n;
                    int traco = nome.IndexOf('-');
                    if (traco > 0 && int.TryParse(nome.Substring(0, traco), out n) && n > numero)
                    {
                        numero = n;
                    }
                }
                string destino = Path.Combine(pasta, (numero + 1).ToString("D6") + "-" + nomeProcesso + ".json");
                File.WriteAllText(destino + ".tmp", conteudo, new UTF8Encoding(false));
                File.Move(destino + ".tmp", destino);
            }
            return true;
        }

        #endregion

        #region Empresa, versão, certificado

        public bool getStatus()
        {
            autenticar();
            return true;
        }

        public dadosEmpresa getDadosEmpresa(string empresa)
        {
            Empresa emp = autenticar(empresa);
            return new dadosEmpresa
            {
                cnpj = emp.campo("cnpj"),
                cod_uf = emp.campo("cod_uf"),
                ambiente = emp.inteiro("ambiente", 2),
                sincrono = emp.inteiro("sincrono", 0),
                nfce_sincrono = emp.inteiro("nfce_sincrono", 0),
                razao_social = emp.campo("razao_social"),
                id_token = emp.campo("id_token"),
                serie_token = emp.campo("serie_token")
            };
        }

        public int getTipoEmissao(string empresa)
        {
            return autenticar(empresa).inteiro("tipo_emissao", 1);
        }

        /// <summary>
        /// Responsável técnico do elemento responsavel_tecnico de empresa.xml; null quando não há.
        /// </summary>
        public dadosResponsavelTecnico getDadosResponsavelTecnico(string empresa)
        {
            Empresa emp = autenticar(empresa);
            if (emp.xml.DocumentElement.SelectSingleNode("responsavel_tecnico") == null)
            {
                return null;
            }
            return new dadosResponsavelTecnico
            {
                cnpj = emp.campo("responsavel_tecnico/cnpj"),
                xcontato = emp.campo("responsavel_tecnico/xcontato"),
                email = emp.campo("responsavel_tecnico/email"),
                fone = emp.campo("responsavel_tecnico/fone"),
                idcsrt = emp.campo("responsavel_tecnico/idcsrt"),
                csrt = emp.campo("responsavel_tecnico/csrt")
            };
        }

        /// <summary>
        /// Verdadeiro uma única vez por ordem de reinício (o arquivo "reiniciar" da empresa, que é apagado).
        /// </summary>
        public bool reiniciarEmissor()
        {
            string arq = Path.Combine(autenticar().pasta, "reiniciar");
            lock (trava)
            {
                if (!File.Exists(arq))
                {
                    return false;
                }
                File.Delete(arq);
                return true;
            }
        }

        /// <summary>
        /// Válida quando a versão está numa linha de versoes.txt; o link é o do programa em downloads/.
        /// </summary>
        public dadosVersoes verificaVersaoDetalhada(string versao)
        {
            autenticar();
            string arq = Path.Combine(pastaDados, "versoes.txt");
            bool valido = File.Exists(arq) && File.ReadAllLines(arq).Any(l => l.Trim() == (versao ?? "").Trim() && l.Trim() != "");
            return new dadosVersoes { valido = valido, endereco_download = enderecoDownloads + NOME_PROGRAMA };
        }

        public bool importacaoCertificadoSucesso()
        {
            Empresa emp = autenticar();
            File.WriteAllText(Path.Combine(emp.pasta, "certificado_importado"), DateTime.Now.ToString("s") + Environment.NewLine);
            return true;
        }

        public dadosCertificado getDadosCertificado(bool existeCertificado)
        {
            autenticar();
            bool existe = File.Exists(Path.Combine(pastaDados, "downloads", NOME_CERTIFICADO));
            return new dadosCertificado { endereco_download = existe ? enderecoDownloads + NOME_CERTIFICADO : "" };
        }

        #endregion
    }
}
