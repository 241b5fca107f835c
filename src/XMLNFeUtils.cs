using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace NFe.Components
{
    #region Classes de retorno

    /// <summary>
    /// Situação básica de um retorno da SEFAZ (cStat e xMotivo do nível principal).
    /// </summary>
    public class DadosInfo
    {
        public string cStat = "";
        public string xMotivo = "";
    }

    /// <summary>
    /// Retorno do envio de um lote (retEnviNFe / retEnviMDFe) com o número do recibo.
    /// </summary>
    public class DadosInfoRecibo : DadosInfo
    {
        public string nRec = "";
    }

    /// <summary>
    /// Retorno de um protocolo (consulta de recibo, envio síncrono ou consulta de situação).
    /// Inf* são os dados do protocolo (infProt) ou, havendo evento de cancelamento/encerramento, do evento;
    /// nesse caso nProtAprovacao/digValAprovacao guardam o protocolo da autorização.
    /// </summary>
    public class DadosInfoProcRec : DadosInfo
    {
        public string InfCStat = "";
        public string InfXMotivo = "";
        public string nProt = "";
        public string digVal = "";
        public string nProtAprovacao = "";
        public string digValAprovacao = "";
        public string tpEvento = "";
        public string nSeqEvento = "";
    }

    /// <summary>
    /// Retorno de um envio de evento (retEnvEvento): situação do lote e do evento (retEvento/infEvento).
    /// </summary>
    public class DadosInfoCCE : DadosInfo
    {
        public string EventCStat = "";
        public string EventXMotivo = "";
    }

    /// <summary>
    /// Retorno de um evento com protocolo, tipo e sequência (cancelamento da NF-e, eventos do MDF-e).
    /// </summary>
    public class DadosInfoEventCanc : DadosInfoCCE
    {
        public string nProt = "";
        public string tpEvento = "";
        public string nSeqEvento = "";
    }

    /// <summary>
    /// Retorno de uma inutilização (retInutNFe/infInut).
    /// </summary>
    public class DadosInfoCancInu : DadosInfo
    {
        public string nProt = "";
    }

    /// <summary>
    /// Dados da consulta de situação usados para buscar os XML de uma NF-e recebida sem assinatura.
    /// </summary>
    public class DadosInfoProcSemAssinatura : DadosInfo
    {
        public string InfCStat = "";
        public string dhRecbto_aprovado = "";
        public string dhRecbto_cancelado = "";
    }

    /// <summary>
    /// Retorno da consulta de status do serviço da SEFAZ.
    /// </summary>
    public class DadosConsultaSefaz
    {
        public string status = "";
        public string motivo = "";
    }

    /// <summary>
    /// Retorno da distribuição de DF-e (retDistDFeInt); xml é preenchido por quem chama.
    /// </summary>
    public class DadosInfoDistDFe : DadosInfo
    {
        public string ultNSU = "";
        public string maxNSU = "";
        public string xml = "";
    }

    /// <summary>
    /// Retorno da consulta de MDF-e não encerrados: chaves separadas por ";".
    /// </summary>
    public class DadosInfoMDFeNaoEncerrado : DadosInfo
    {
        public string _list_chMDFe = "";
    }

    #endregion

    /// <summary>
    /// Leitura dos retornos do emissor (UniNFe) e gravação dos pedidos na pasta de envio dele.
    /// </summary>
    public static class XMLNFeUtils
    {
        #region Constantes

        private const string ESPACO_NOMES_NFE = "http://www.portalfiscal.inf.br/nfe";
        private const string ESPACO_NOMES_MDFE = "http://www.portalfiscal.inf.br/mdfe";

        /// <summary>
        /// Sufixos de nome que o emissor já reconhece.
        /// </summary>
        private static readonly string[] SUFIXOS_EMISSOR =
        {
            "-nfe.xml", "-env-canc.xml", "-ped-inu.xml", "-env-cce.xml", "-env-manif.xml", "-con-dist-dfe.xml",
            "-nfe-down.xml", "-mdfe.xml", "-ped-cons-mdfe-naoenc.xml", "-ped-eve.xml"
        };

        /// <summary>
        /// cStat de evento que indicam cancelamento homologado.
        /// </summary>
        private static readonly string[] SITUACOES_CANCELAMENTO = { "101", "151", "155" };

        #endregion

        #region Leitura de arquivos

        /// <summary>
        /// Conteúdo do arquivo; "" se ele não existir ou não puder ser lido.
        /// </summary>
        public static string getConteudoArq(string caminho, Encoding enc)
        {
            try
            {
                if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho))
                {
                    return "";
                }
                // With detectEncodingFromByteOrderMarks set, a BOM in the file takes precedence
                // over enc. enc only applies when there is no BOM, and a null enc means UTF-8.
                using (StreamReader leitor = new StreamReader(abrirLeitura(caminho), enc ?? Encoding.UTF8, true))
                {
                    return leitor.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Mensagem de um arquivo .err do emissor: o valor da linha "Mensagem:" ou, sem ela, o arquivo todo; "" se não existir.
        /// </summary>
        public static string getMSGErroXML(string caminho)
        {
            string conteudo = getConteudoArq(caminho, Encoding.UTF8);
            foreach (string linha in conteudo.Split('\n'))
            {
                string texto = linha.Trim();
                if (texto.StartsWith("Mensagem:", StringComparison.OrdinalIgnoreCase))
                {
                    // Splitting on '\n' leaves a '\r' on CRLF lines, and Trim removes it. The
                    // "Mensagem:" prefix is matched without regard to case.
                    return texto.Substring("Mensagem:".Length).Trim();
                }
            }
            // With no "Mensagem:" line the whole trimmed text is returned. A missing or unreadable
            // file gives "".
            return conteudo.Trim();
        }

        /// <summary>
        /// Número do lote gerado (-num-lot.xml); "0" se ausente, vazio, não numérico ou ilegível.
        /// </summary>
        public static string getNumeroLoteGerado(string caminho)
        {
            string numero = lerTexto(carregarXml(caminho), "NumeroLoteGerado");
            int valor;
            // The regex rejects what int.TryParse would still accept, such as " 12", "+5" or "-3".
            // TryParse then rejects values above 2147483647. The original text is returned, so
            // "007" stays "007".
            return Regex.IsMatch(numero, "^[0-9]+$") && int.TryParse(numero, out valor) ? numero : "0";
        }

        /// <summary>
        /// Modelo (mod) do primeiro elemento mod do XML; "" se não houver ou o texto não for XML.
        /// </summary>
        public static string retornaModNota(string conteudoXml)
        {
            try
            {
                XmlDocument documento = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the text are not
                // fetched.
                documento.XmlResolver = null;
                documento.LoadXml(conteudoXml);
                return lerTexto(documento, "mod");
            }
            catch (Exception)
            {
                return "";
            }
        }

        #endregion

        #region Retornos de envio, recibo e protocolo

        /// <summary>
        /// Retorno do envio do lote da NF-e (retEnviNFe): cStat, xMotivo e nRec.
        /// </summary>
        public static DadosInfoRecibo retornaDadosRecibo(string caminho)
        {
            XmlDocument documento = carregarXml(caminho);
            DadosInfoRecibo dados = lerBasico<DadosInfoRecibo>(documento);
            dados.nRec = lerTexto(documento, "nRec");
            return dados;
        }

        /// <summary>
        /// Retorno do envio do lote do MDF-e (retEnviMDFe): cStat, xMotivo e nRec.
        /// </summary>
        public static DadosInfoRecibo retornaDadosReciboMDFe(string caminho)
        {
            return retornaDadosRecibo(caminho);
        }

        /// <summary>
        /// Protocolo da NF-e (-pro-rec.xml: retConsReciNFe, ou retEnviNFe no modo síncrono).
        /// </summary>
        public static DadosInfoProcRec retornaDadosProcNFe(string caminho)
        {
            return lerProtocolo(carregarXml(caminho));
        }

        /// <summary>
        /// Protocolo do MDF-e (retConsReciMDFe + protMDFe).
        /// </summary>
        public static DadosInfoProcRec retornaDadosProcMDFe(string caminho)
        {
            return lerProtocolo(carregarXml(caminho));
        }

        /// <summary>
        /// Protocolo do MDF-e enviado no modo síncrono (retMDFe + protMDFe).
        /// </summary>
        public static DadosInfoProcRec retornaDadosProcMDFeSincrono(string caminho)
        {
            return lerProtocolo(carregarXml(caminho));
        }

        /// <summary>
        /// Resposta da validação do emissor (-nfe-ret.xml): cStat e xMotivo.
        /// </summary>
        public static DadosInfo retornoXmlAssinado(string caminho)
        {
            return lerBasico<DadosInfo>(carregarXml(caminho));
        }

        #endregion

        #region Consultas de situação

        /// <summary>
        /// Situação da NF-e (-sit.xml, retConsSitNFe), com o evento de cancelamento quando houver.
        /// </summary>
        public static DadosInfoProcRec retornaDadosSitNFe(string caminho)
        {
            return lerSituacao(caminho, "110111");
        }

        /// <summary>
        /// Situação do MDF-e (-sit.xml, retConsSitMDFe), com o último evento de cancelamento ou encerramento.
        /// </summary>
        public static DadosInfoProcRec retornaDadosSitMDFe(string caminho)
        {
            return lerSituacao(caminho, "110111", "110112");
        }

        /// <summary>
        /// Situação da NF-e com as datas de autorização e de cancelamento, para buscar os XML sem assinatura.
        /// </summary>
        public static DadosInfoProcSemAssinatura retornaDadosSitNFeSEmAssinatura(string caminho)
        {
            XmlDocument documento = carregarXml(caminho);
            DadosInfoProcSemAssinatura dados = lerBasico<DadosInfoProcSemAssinatura>(documento);
            XmlElement protocolo = primeiroElemento(documento, "infProt");
            // InfCStat falls back to the top-level cStat when the return has no infProt.
            dados.InfCStat = protocolo == null ? dados.cStat : lerTexto(protocolo, "cStat");
            dados.dhRecbto_aprovado = lerTexto(protocolo, "dhRecbto");
            // eventoFinal also accepts any event with cStat 101, 151 or 155, whatever its
            // tpEvento.
            dados.dhRecbto_cancelado = lerTexto(eventoFinal(documento, "110111"), "dhRegEvento");
            return dados;
        }

        /// <summary>
        /// Status do serviço da NF-e: lê prefixo + "-sta.xml" (retConsStatServ).
        /// </summary>
        public static DadosConsultaSefaz verificaXMLPedStatusSEFAZ(string prefixo)
        {
            XmlDocument documento = carregarXml(prefixo + "-sta.xml");
            return new DadosConsultaSefaz { status = lerTexto(documento, "cStat"), motivo = lerTexto(documento, "xMotivo") };
        }

        /// <summary>
        /// Status do serviço do MDF-e: lê prefixo + "-sta.xml" (retConsStatServMDFe).
        /// </summary>
        public static DadosConsultaSefaz verificaXMLPedStatusSEFAZMDFe(string prefixo)
        {
            return verificaXMLPedStatusSEFAZ(prefixo);
        }

        #endregion

        #region Retornos de eventos, inutilização e distribuição

        /// <summary>
        /// Retorno do pedido de cancelamento (-ret-env-canc.xml, retEnvEvento).
        /// </summary>
        public static DadosInfoEventCanc lerXMLPedCan(string caminho)
        {
            return lerRetornoEvento(caminho);
        }

        /// <summary>
        /// Retorno da carta de correção (-ret-env-cce.xml, retEnvEvento).
        /// </summary>
        public static DadosInfoCCE lerXMLRetEnvCEE(string caminho)
        {
            return lerRetornoEvento(caminho);
        }

        /// <summary>
        /// Retorno da manifestação do destinatário (-ret-env-manif.xml, retEnvEvento).
        /// </summary>
        public static DadosInfoCCE lerXMLRetEnvManif(string caminho)
        {
            return lerRetornoEvento(caminho);
        }

        /// <summary>
        /// Retorno de um evento do MDF-e (-eve.xml, retEventoMDFe/infEvento).
        /// </summary>
        public static DadosInfoEventCanc lerXMLRetConsMDFeEVENT(string caminho)
        {
            return lerRetornoEvento(caminho);
        }

        /// <summary>
        /// Retorno da inutilização (-inu.xml, retInutNFe/infInut): cStat, xMotivo e nProt.
        /// </summary>
        public static DadosInfoCancInu lerXMLPedInu(string caminho)
        {
            XmlDocument documento = carregarXml(caminho);
            DadosInfoCancInu dados = lerBasico<DadosInfoCancInu>(documento);
            dados.nProt = lerTexto(documento, "nProt");
            return dados;
        }

        /// <summary>
        /// Retorno da distribuição de DF-e (-dist-dfe.xml, retDistDFeInt): cStat, xMotivo, ultNSU e maxNSU.
        /// </summary>
        public static DadosInfoDistDFe lerXMLRetConsNFeDest(string caminho)
        {
            XmlDocument documento = carregarXml(caminho);
            DadosInfoDistDFe dados = lerBasico<DadosInfoDistDFe>(documento);
            dados.ultNSU = lerTexto(documento, "ultNSU");
            dados.maxNSU = lerTexto(documento, "maxNSU");
            return dados;
        }

        /// <summary>
        /// Retorno da consulta de MDF-e não encerrados (retConsMDFeNaoEnc): chaves dos infMDFe separadas por ";".
        /// </summary>
        public static DadosInfoMDFeNaoEncerrado lerXMLRetConsMDFeNaoEnc(string caminho)
        {
            XmlDocument documento = carregarXml(caminho);
            DadosInfoMDFeNaoEncerrado dados = lerBasico<DadosInfoMDFeNaoEncerrado>(documento);
            if (documento != null)
            {
                // Keys are trimmed and joined with ";". No document or no infMDFe gives "".
                IEnumerable<string> chaves = documento.SelectNodes("//*[local-name()='infMDFe']/*[local-name()='chMDFe']")
                    .Cast<XmlNode>().Select(no => no.InnerText.Trim());
                dados._list_chMDFe = string.Join(";", chaves);
            }
            return dados;
        }

        #endregion

        #region Gravação de pedidos

        /// <summary>
        /// Pedido de status do serviço da NF-e no leiaute do UniNFe: grava prefixo + "-ped-sta.xml".
        /// </summary>
        public static bool criaXMLPedStatusSEFAZ(string cnpj, string tpAmb, string tpEmis, string cUF, string prefixo)
        {
            // Here the namespace and versao are empty, so the root has neither xmlns nor a versao
            // attribute, and versao is written as a child element after cUF.
            return gravarPedido(prefixo + "-ped-sta.xml", "ConsStatServ", "", "",
                "CNPJ", cnpj ?? "", "tpAmb", tpAmb ?? "", "tpEmis", tpEmis ?? "", "cUF", cUF ?? "", "versao", "4.00");
        }

        /// <summary>
        /// Pedido de status do serviço do MDF-e no leiaute do UniNFe: grava prefixo + "-ped-sta.xml".
        /// </summary>
        public static bool criaXMLPedStatusMDFeSEFAZ(string cnpj, string tpAmb, string tpEmis, string cUF, string prefixo)
        {
            return gravarPedido(prefixo + "-ped-sta.xml", "ConsStatServMDFe", "", "",
                "CNPJ", cnpj ?? "", "tpAmb", tpAmb ?? "", "tpEmis", tpEmis ?? "", "cUF", cUF ?? "", "versao", "3.00");
        }

        /// <summary>
        /// Pedido de consulta da situação da NF-e (consSitNFe): grava pastaEnvio\chave-ped-sit.xml.
        /// </summary>
        public static bool criaXMLPedSituacaoNFE(string tpAmb, string chave, string pastaEnvio)
        {
            // pastaEnvio is joined with "\\", so it must not end in a separator. A null chave
            // gives a file named just "-ped-sit.xml".
            return gravarPedido(pastaEnvio + "\\" + chave + "-ped-sit.xml", "consSitNFe", ESPACO_NOMES_NFE, "4.00",
                "tpAmb", tpAmb ?? "", "xServ", "CONSULTAR", "chNFe", chave ?? "");
        }

        /// <summary>
        /// Pedido de consulta da situação do MDF-e (consSitMDFe): grava pastaEnvio\chave-ped-sit.xml.
        /// </summary>
        public static bool criaXMLPedSituacaoMDFe(string tpAmb, string chave, string pastaEnvio)
        {
            return gravarPedido(pastaEnvio + "\\" + chave + "-ped-sit.xml", "consSitMDFe", ESPACO_NOMES_MDFE, "3.00",
                "tpAmb", tpAmb ?? "", "xServ", "CONSULTAR", "chMDFe", chave ?? "");
        }

        /// <summary>
        /// Pedido de consulta do recibo da NF-e (consReciNFe): grava pastaEnvio\nRec-ped-rec.xml; mod só se o modelo vier.
        /// </summary>
        public static bool criaXMLPedRecNFe(string tpAmb, string nRec, string pastaEnvio, string modelo)
        {
            return gravarPedido(pastaEnvio + "\\" + nRec + "-ped-rec.xml", "consReciNFe", ESPACO_NOMES_NFE, "4.00",
                "tpAmb", tpAmb ?? "", "nRec", nRec ?? "", "mod", string.IsNullOrEmpty(modelo) ? null : modelo);
        }

        /// <summary>
        /// Pedido de consulta do recibo do MDF-e (consReciMDFe): grava pastaEnvio\nRec-ped-rec.xml; mod só se o modelo vier.
        /// </summary>
        public static bool criaXMLPedRecMDFe(string tpAmb, string nRec, string pastaEnvio, string modelo)
        {
            return gravarPedido(pastaEnvio + "\\" + nRec + "-ped-rec.xml", "consReciMDFe", ESPACO_NOMES_MDFE, "3.00",
                "tpAmb", tpAmb ?? "", "nRec", nRec ?? "", "mod", string.IsNullOrEmpty(modelo) ? null : modelo);
        }

        #endregion

        #region Nome dos arquivos para o emissor

        /// <summary>
        /// Dá ao arquivo da pasta o nome que o emissor espera para o tipo dele (pelo conteúdo), renomeia e devolve o novo nome.
        /// Com semAssinatura o nome é sempre chave-nfe.xml. Se não der para ler ou entender, devolve o nome recebido.
        /// </summary>
        public static string editarXmls(string pasta, string nomeArq, bool semAssinatura)
        {
            // Names that already end in a known suffix (checked without regard to case) are left
            // alone. With semAssinatura they are renamed anyway.
            if (string.IsNullOrEmpty(nomeArq) ||
                (!semAssinatura && SUFIXOS_EMISSOR.Any(sufixo => nomeArq.EndsWith(sufixo, StringComparison.OrdinalIgnoreCase))))
            {
                return nomeArq;
            }
            string origem = pasta + "\\" + nomeArq;
            XmlDocument documento = carregarXml(origem);
            if (documento == null)
            {
                return nomeArq;
            }
            string novoNome = nomePeloConteudo(documento, nomeArq, semAssinatura);
            // Both "" (type not recognized) and an unchanged name leave the file where it is.
            if (novoNome.Equals("") || novoNome.Equals(nomeArq))
            {
                return nomeArq;
            }
            try
            {
                string destino = pasta + "\\" + novoNome;
                // File.Move throws when the destination exists, so any earlier file under the new
                // name is replaced.
                if (File.Exists(destino))
                {
                    File.Delete(destino);
                }
                File.Move(origem, destino);
                return novoNome;
            }
            catch (Exception)
            {
                return nomeArq;
            }
        }

        /// <summary>
        /// Nome do emissor para o documento; "" se o tipo não for reconhecido ou faltar a chave.
        /// </summary>
        private static string nomePeloConteudo(XmlDocument documento, string nomeArq, bool semAssinatura)
        {
            string tipo = documento.DocumentElement.LocalName;
            // With semAssinatura the NF-e naming applies whatever the root element is.
            if (semAssinatura || tipo.Equals("NFe") || tipo.Equals("nfeProc"))
            {
                // An Id of "NFe" followed by 44 digits leaves just the 44 digits.
                string chave = digitos(atributoId(documento, "infNFe"));
                if (chave.Equals(""))
                {
                    chave = digitos(lerTexto(documento, "chNFe"));
                }
                if (chave.Equals(""))
                {
                    // As a last resort the name is searched for the first 44 digits in a row. A
                    // longer run of digits yields only its first 44.
                    chave = Regex.Match(nomeArq, "[0-9]{44}").Value;
                }
                return chave.Equals("") ? "" : chave + "-nfe.xml";
            }
            switch (tipo)
            {
                case "envEvento":
                    string chaveEvento = digitos(lerTexto(documento, "chNFe"));
                    string tpEvento = lerTexto(documento, "tpEvento");
                    int sequencia;
                    // If nSeqEvento is missing or not a number, sequencia stays 0 and the CC-e
                    // name gets "-00-".
                    int.TryParse(lerTexto(documento, "nSeqEvento"), out sequencia);
                    if (chaveEvento.Equals(""))
                    {
                        return "";
                    }
                    if (tpEvento.Equals("110111"))
                    {
                        return chaveEvento + "-env-canc.xml";
                    }
                    if (tpEvento.Equals("110110"))
                    {
                        // "00" pads to at least two digits: 1 gives "01", 12 gives "12", 123 gives
                        // "123".
                        return chaveEvento + "-" + sequencia.ToString("00") + "-env-cce.xml";
                    }
                    if (Regex.IsMatch(tpEvento, "^2102[0-9]{2}$"))
                    {
                        // Manifestation names keep the full tpEvento after an underscore, so
                        // different manifestation types for the same key get different files.
                        return chaveEvento + "_" + tpEvento + "-env-manif.xml";
                    }
                    return "";
                case "inutNFe":
                    string idInutilizacao = digitos(atributoId(documento, "infInut"));
                    return idInutilizacao.Equals("") ? "" : idInutilizacao + "-ped-inu.xml";
                case "distDFeInt":
                    // Removing ".xml" first means only digits from the base name are used. For
                    // example, "lote 12.xml" becomes "12-con-dist-dfe.xml", and a name with no
                    // digits is not renamed.
                    string numero = digitos(Regex.Replace(nomeArq, "\\.xml$", "", RegexOptions.IgnoreCase));
                    return numero.Equals("") ? "" : numero + "-con-dist-dfe.xml";
                case "MDFe":
                    string chaveMDFe = digitos(atributoId(documento, "infMDFe"));
                    return chaveMDFe.Equals("") ? "" : chaveMDFe + "-mdfe.xml";
                default:
                    return "";
            }
        }

        #endregion

        #region Configuração do emissor

        /// <summary>
        /// Grava UniNfeEmpresa.xml na pasta de trabalho: com existe, o registro da empresa; sem, a lista vazia.
        /// </summary>
        public static bool criarXMLNFeEmpresa(string cnpj, string nome, bool existe)
        {
            try
            {
                // The path depends on the process working directory at the moment of the call.
                gravarDocumento(Path.Combine(Directory.GetCurrentDirectory(), "UniNfeEmpresa.xml"), true, escritor =>
                {
                    escritor.WriteStartElement("Empresa");
                    if (existe)
                    {
                        escritor.WriteStartElement("Registro");
                        escritor.WriteAttributeString("CNPJ", cnpj ?? "");
                        escritor.WriteAttributeString("Servico", "Todos");
                        escritor.WriteElementString("Nome", nome ?? "");
                        escritor.WriteEndElement();
                    }
                    escritor.WriteEndElement();
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Grava cnpj\prjConfigurado.xml (pastas absolutas, UF, ambiente, emissão, CSC) e cria as pastas do emissor,
        /// mantendo os valores dos elementos Certificado* que o arquivo já tiver.
        /// </summary>
        public static bool criarXMLConfig(string cnpj, string uf, string tpAmb, string razaoSocial, string idToken,
            string csc, string tpEmissao, bool sincrono, bool sincronoNFCe)
        {
            try
            {
                // A relative cnpj is resolved against the current directory. The folder paths
                // written to the file are absolute.
                string pastaEmpresa = Path.GetFullPath(cnpj);
                string arquivo = Path.Combine(pastaEmpresa, "prjConfigurado.xml");
                // Read before any folder or file is written. An IOException from a locked file
                // reaches the catch below and returns false with the old file untouched.
                List<KeyValuePair<string, string>> atuais = lerCertificadoAtual(arquivo);
                string[] fixos = { "Certificado", "CertificadoArquivo", "CertificadoSenha" };
                // The three fixed elements always come first, in this order, with "" when missing.
                // Any other Certificado* elements follow in the order the file had them.
                List<KeyValuePair<string, string>> certificado = fixos
                    .Select(campo => new KeyValuePair<string, string>(campo,
                        atuais.Where(par => par.Key.Equals(campo)).Select(par => par.Value).FirstOrDefault() ?? ""))
                    .Concat(atuais.Where(par => !fixos.Contains(par.Key)))
                    .ToList();

                string[] pastas = { "Envio", "Retorno", "Enviado", "Erro", "Validar", "Validado" };
                foreach (string pasta in pastas)
                {
                    Directory.CreateDirectory(Path.Combine(pastaEmpresa, pasta));
                }

                gravarDocumento(arquivo, true, escritor =>
                {
                    escritor.WriteStartElement("nfe_configuracoes");
                    escreverElemento(escritor, "Nome", razaoSocial ?? "");
                    foreach (string pasta in pastas)
                    {
                        // Validar and Validado become PastaValidar and PastaValidado. The others
                        // get PastaXml, as in PastaXmlEnvio.
                        escreverElemento(escritor, pasta.Equals("Validar") || pasta.Equals("Validado") ? "Pasta" + pasta : "PastaXml" + pasta,
                            Path.Combine(pastaEmpresa, pasta));
                    }
                    escreverElemento(escritor, "UnidadeFederativaCodigo", uf ?? "");
                    escreverElemento(escritor, "AmbienteCodigo", tpAmb ?? "");
                    escreverElemento(escritor, "tpEmis", tpEmissao ?? "");
                    escreverElemento(escritor, "IndSinc", sincrono ? "true" : "false");
                    escreverElemento(escritor, "IndSincNFCe", sincronoNFCe ? "true" : "false");
                    escreverElemento(escritor, "IdentificadorCSC", idToken ?? "");
                    escreverElemento(escritor, "TokenCSC", csc ?? "");
                    escreverElemento(escritor, "DiretorioSalvarComo", "AM");
                    foreach (KeyValuePair<string, string> par in certificado)
                    {
                        escreverElemento(escritor, par.Key, par.Value);
                    }
                    escritor.WriteEndElement();
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Elementos Certificado* do prjConfigurado.xml existente, na ordem; lista vazia se o arquivo não existe ou é inválido.
        /// Um arquivo existente que não pode ser aberto agora lança IOException, para não apagar o certificado.
        /// </summary>
        private static List<KeyValuePair<string, string>> lerCertificadoAtual(string arquivo)
        {
            List<KeyValuePair<string, string>> valores = new List<KeyValuePair<string, string>>();
            if (!File.Exists(arquivo))
            {
                return valores;
            }
            XmlDocument documento = new XmlDocument();
            documento.XmlResolver = null;
            try
            {
                using (Stream fluxo = abrirLeitura(arquivo))
                {
                    documento.Load(fluxo);
                }
            }
            catch (XmlException)
            {
                return valores;
            }
            // A document that loaded always has a root element. Only its direct children are
            // scanned, and for a repeated name the first occurrence wins.
            foreach (XmlNode no in documento.DocumentElement.ChildNodes)
            {
                if (no.NodeType == XmlNodeType.Element && no.LocalName.StartsWith("Certificado", StringComparison.Ordinal) &&
                    !valores.Any(par => par.Key.Equals(no.LocalName)))
                {
                    valores.Add(new KeyValuePair<string, string>(no.LocalName, no.InnerText));
                }
            }
            return valores;
        }

        #endregion

        #region Auxiliares

        /// <summary>
        /// Abre o arquivo só para leitura, sem impedir que o emissor o grave ou apague.
        /// </summary>
        private static Stream abrirLeitura(string caminho)
        {
            // The share flags let the emitter keep writing, renaming or deleting the file while it
            // is open here.
            return new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Carrega o XML do arquivo; null se não existir ou não for um XML válido.
        /// </summary>
        private static XmlDocument carregarXml(string caminho)
        {
            try
            {
                if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho))
                {
                    return null;
                }
                XmlDocument documento = new XmlDocument();
                documento.XmlResolver = null;
                using (Stream fluxo = abrirLeitura(caminho))
                {
                    documento.Load(fluxo);
                }
                // A document with no root element is reported the same way as a missing file.
                return documento.DocumentElement == null ? null : documento;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Primeiro elemento (em ordem de documento) com o nome local dado abaixo do nó, em qualquer namespace; null se não houver.
        /// </summary>
        private static XmlElement primeiroElemento(XmlNode no, string nomeLocal)
        {
            // When no is the document itself, ".//" also reaches the root element, so the root can
            // be the match.
            return no == null ? null : no.SelectSingleNode(".//*[local-name()='" + nomeLocal + "']") as XmlElement;
        }

        /// <summary>
        /// Texto (sem espaços nas pontas) do primeiro elemento com o nome local dado abaixo do nó; "" se não houver.
        /// </summary>
        private static string lerTexto(XmlNode no, string nomeLocal)
        {
            XmlElement elemento = primeiroElemento(no, nomeLocal);
            // The text is trimmed, so whitespace around the value in the XML never reaches the
            // caller.
            return elemento == null ? "" : elemento.InnerText.Trim();
        }

        /// <summary>
        /// Atributo Id do primeiro elemento com o nome local dado; "" se não houver.
        /// </summary>
        private static string atributoId(XmlNode no, string nomeLocal)
        {
            XmlElement elemento = primeiroElemento(no, nomeLocal);
            return elemento == null ? "" : elemento.GetAttribute("Id");
        }

        /// <summary>
        /// Só os dígitos do texto.
        /// </summary>
        private static string digitos(string texto)
        {
            // A null input gives "".
            return Regex.Replace(texto ?? "", "[^0-9]", "");
        }

        /// <summary>
        /// Novo resultado com cStat e xMotivo do nível principal (os primeiros do documento); campos "" sem documento.
        /// </summary>
        private static T lerBasico<T>(XmlDocument documento) where T : DadosInfo, new()
        {
            T dados = new T();
            // The first cStat/xMotivo in document order is taken. In these returns the top-level
            // ones come before those inside protNFe or retEvento.
            dados.cStat = lerTexto(documento, "cStat");
            dados.xMotivo = lerTexto(documento, "xMotivo");
            return dados;
        }

        /// <summary>
        /// cStat/xMotivo principais e, do primeiro protocolo (infProt), InfCStat, InfXMotivo, nProt e digVal.
        /// </summary>
        private static DadosInfoProcRec lerProtocolo(XmlDocument documento)
        {
            DadosInfoProcRec dados = lerBasico<DadosInfoProcRec>(documento);
            XmlElement protocolo = primeiroElemento(documento, "infProt");
            dados.InfCStat = lerTexto(protocolo, "cStat");
            dados.InfXMotivo = lerTexto(protocolo, "xMotivo");
            dados.nProt = lerTexto(protocolo, "nProt");
            dados.digVal = lerTexto(protocolo, "digVal");
            return dados;
        }

        /// <summary>
        /// Consulta de situação: protocolo da autorização e, se houver evento dos tipos dados (ou cancelamento homologado),
        /// os dados do evento em InfCStat/InfXMotivo/nProt/tpEvento/nSeqEvento e os da autorização em *Aprovacao.
        /// Sem protocolo nem evento, InfCStat/InfXMotivo repetem cStat/xMotivo.
        /// </summary>
        private static DadosInfoProcRec lerSituacao(string caminho, params string[] tiposEvento)
        {
            XmlDocument documento = carregarXml(caminho);
            DadosInfoProcRec dados = lerProtocolo(documento);
            XmlElement evento = eventoFinal(documento, tiposEvento);
            if (evento != null)
            {
                // Copy the authorization's protocol before nProt is overwritten with the event's.
                // Swapping these steps would lose the authorization data.
                dados.nProtAprovacao = dados.nProt;
                dados.digValAprovacao = dados.digVal;
                dados.InfCStat = lerTexto(evento, "cStat");
                dados.InfXMotivo = lerTexto(evento, "xMotivo");
                dados.nProt = lerTexto(evento, "nProt");
                dados.tpEvento = lerTexto(evento, "tpEvento");
                dados.nSeqEvento = lerTexto(evento, "nSeqEvento");
            }
            else if (primeiroElemento(documento, "infProt") == null)
            {
                dados.InfCStat = dados.cStat;
                dados.InfXMotivo = dados.xMotivo;
            }
            return dados;
        }

        /// <summary>
        /// O infEvento de retorno (retEvento/retEventoMDFe) mais recente (maior dhRegEvento; empate, o último)
        /// cujo tpEvento está entre os dados ou cujo cStat é de cancelamento homologado; null se não houver.
        /// </summary>
        private static XmlElement eventoFinal(XmlDocument documento, params string[] tiposEvento)
        {
            if (documento == null)
            {
                return null;
            }
            XmlElement escolhido = null;
            string dataEscolhida = "";
            // Only infEvento elements whose parent is named retEvento or retEventoMDFe are taken.
            // This skips the infEvento of the request that sits beside them in procEvento, because
            // it carries the requested tpEvento but no cStat, nProt or dhRegEvento of the
            // registration.
            foreach (XmlElement evento in documento.SelectNodes("//*[local-name()='infEvento'][starts-with(local-name(..), 'retEvento')]"))
            {
                string data = lerTexto(evento, "dhRegEvento");
                // An event counts if its tpEvento is one of those asked for, or if its cStat is
                // 101, 151 or 155, whatever its type.
                if ((tiposEvento.Contains(lerTexto(evento, "tpEvento")) || SITUACOES_CANCELAMENTO.Contains(lerTexto(evento, "cStat"))) &&
                    (escolhido == null || string.CompareOrdinal(data, dataEscolhida) >= 0))
                {
                    escolhido = evento;
                    dataEscolhida = data;
                }
            }
            return escolhido;
        }

        /// <summary>
        /// Retorno de evento: cStat/xMotivo principais e, do primeiro infEvento, EventCStat, EventXMotivo, nProt, tpEvento e nSeqEvento.
        /// </summary>
        private static DadosInfoEventCanc lerRetornoEvento(string caminho)
        {
            XmlDocument documento = carregarXml(caminho);
            DadosInfoEventCanc dados = lerBasico<DadosInfoEventCanc>(documento);
            XmlElement evento = primeiroElemento(documento, "infEvento");
            dados.EventCStat = lerTexto(evento, "cStat");
            dados.EventXMotivo = lerTexto(evento, "xMotivo");
            dados.nProt = lerTexto(evento, "nProt");
            dados.tpEvento = lerTexto(evento, "tpEvento");
            dados.nSeqEvento = lerTexto(evento, "nSeqEvento");
            return dados;
        }

        /// <summary>
        /// Escreve um elemento com texto, sempre com marca de fim (&lt;x&gt;&lt;/x&gt; quando vazio).
        /// </summary>
        private static void escreverElemento(XmlWriter escritor, string nome, string valor)
        {
            escritor.WriteStartElement(nome);
            escritor.WriteString(valor);
            // WriteFullEndElement writes an explicit end tag even for "", never the self-closing
            // form.
            escritor.WriteFullEndElement();
        }

        /// <summary>
        /// Grava um pedido simples: raiz (com namespace e versao, se vierem) e os pares nome/valor como elementos filhos.
        /// Pares com valor null são omitidos. Devolve false se não conseguir gravar.
        /// </summary>
        private static bool gravarPedido(string arquivo, string raiz, string espacoNomes, string versao, params string[] camposValores)
        {
            try
            {
                gravarDocumento(arquivo, false, escritor =>
                {
                    escritor.WriteStartElement(raiz, espacoNomes);
                    // An empty versao writes no attribute, and an empty namespace leaves the root
                    // without xmlns.
                    if (!versao.Equals(""))
                    {
                        escritor.WriteAttributeString("versao", versao);
                    }
                    // Values are read in name/value pairs. A trailing name without a value is
                    // ignored.
                    for (int i = 0; i + 1 < camposValores.Length; i += 2)
                    {
                        if (camposValores[i + 1] != null)
                        {
                            // Children use the root's namespace, so none of them redeclares xmlns.
                            escritor.WriteElementString(camposValores[i], espacoNomes, camposValores[i + 1]);
                        }
                    }
                    escritor.WriteEndElement();
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Monta o XML (UTF-8 sem BOM, com declaração) e o grava de uma vez: cria a pasta se faltar,
        /// escreve num .tmp ao lado e renomeia, para o emissor nunca ver o arquivo pela metade.
        /// </summary>
        private static void gravarDocumento(string arquivo, bool indentar, Action<XmlWriter> montar)
        {
            XmlWriterSettings configuracao = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = indentar,
                IndentChars = "  "
            };
            byte[] conteudo;
            using (MemoryStream fluxo = new MemoryStream())
            {
                using (XmlWriter escritor = XmlWriter.Create(fluxo, configuracao))
                {
                    escritor.WriteStartDocument();
                    montar(escritor);
                    escritor.WriteEndDocument();
                }
                // Read the bytes only after the writer is disposed. Disposing it flushes the last
                // buffered output and closes the open elements.
                conteudo = fluxo.ToArray();
            }

            // A path with no separator, or with one only at position 0, is written without
            // creating a folder.
            int separador = Math.Max(arquivo.LastIndexOf('\\'), arquivo.LastIndexOf('/'));
            if (separador > 0)
            {
                Directory.CreateDirectory(arquivo.Substring(0, separador));
            }
            string temporario = arquivo + ".tmp";
            // The full content is written to the .tmp first. The final name then holds either the
            // old file, nothing, or the complete new file.
            File.WriteAllBytes(temporario, conteudo);
            if (File.Exists(arquivo))
            {
                // File.Move does not overwrite, so the old file is deleted just before the rename.
                File.Delete(arquivo);
            }
            File.Move(temporario, arquivo);
        }

        #endregion
    }
}
