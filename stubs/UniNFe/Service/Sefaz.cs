// Stand-in (stub) for SEFAZ as seen through the UniNFe emitter: the answer to each request, in the SEFAZ layouts,
// computed from the request and from what it authorized before. Its record is the proc files it keeps under
// Enviado\Autorizados\yyyyMM\ (as UniNFe does), which also numbers the protocols; lot numbers live in <cnpj>\UniNfeLote.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using NFe.Components;
using NFe.Settings;

namespace NFe.Service
{
    /// <summary>
    /// As respostas da SEFAZ, pelo emissor, a cada pedido da pasta de envio ou de validação.
    /// </summary>
    public static class Sefaz
    {
        #region Constantes

        public static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";
        public static readonly XNamespace Mdfe = "http://www.portalfiscal.inf.br/mdfe";
        private static readonly XNamespace Assinatura = "http://www.w3.org/2000/09/xmldsig#";
        private const string VerAplic = "UniNFe-standin";

        #endregion

        #region Status e situação

        /// <summary>
        /// Status do serviço (ConsStatServ ou ConsStatServMDFe): sempre em operação.
        /// </summary>
        public static XElement status(Empresa emp, XElement pedido)
        {
            XNamespace ns = espaco(pedido);
            return retorno(emp, ns, ns == Mdfe ? "retConsStatServMDFe" : "retConsStatServ", "107", "Serviço em Operação",
                new XElement(ns + "cUF", emp.UnidadeFederativaCodigo), new XElement(ns + "dhRecbto", agora()));
        }

        /// <summary>
        /// Situação da NF-e ou do MDF-e pelo registro: 217 se não foi autorizado aqui; senão o protocolo e os eventos,
        /// com 101 se cancelado e 132 se encerrado, ou 100.
        /// </summary>
        public static XElement situacao(Empresa emp, XElement pedido)
        {
            XNamespace ns = espaco(pedido);
            string doc = tipoDoc(ns);
            string chave = exigir(pedido, "ch" + doc).Value;
            XElement elementoChave = new XElement(ns + "ch" + doc, chave);
            string proc = procurar(emp, chave + "-proc" + doc + ".xml").LastOrDefault();
            if (proc == null)
            {
                return retorno(emp, ns, "retConsSit" + doc, "217", "Rejeição: " + rotulo(ns) + " não consta na base de dados da SEFAZ", elementoChave);
            }
            string cStat = "100";
            string xMotivo = "Autorizado o uso da " + rotulo(ns);
            List<XElement> eventos = procurar(emp, chave + "_*-procEvento" + doc + ".xml").Select(XElement.Load).ToList();
            foreach (XElement evento in eventos)
            {
                string tpEvento = exigir(evento, "tpEvento").Value;
                if (tpEvento.Equals("110111"))
                {
                    cStat = "101";
                    xMotivo = "Cancelamento de " + rotulo(ns) + " homologado";
                }
                else if (tpEvento.Equals("110112"))
                {
                    cStat = "132";
                    xMotivo = "Encerramento de MDF-e homologado";
                }
            }
            return retorno(emp, ns, "retConsSit" + doc, cStat, xMotivo, new XElement(ns + "cUF", emp.UnidadeFederativaCodigo),
                elementoChave, XElement.Load(proc).Element(ns + "prot" + doc), eventos);
        }

        #endregion

        #region Autorização

        /// <summary>
        /// Envia as NF-e do arquivo num lote: -num-lot.xml e, no modo síncrono (NFC-e ou empresa síncrona), &lt;lote&gt;-pro-rec.xml;
        /// no assíncrono &lt;lote&gt;-rec.xml com o recibo e &lt;recibo&gt;-pro-rec.xml com os protocolos.
        /// </summary>
        public static void autorizarNFe(Empresa emp, string id, XElement pedido)
        {
            List<XElement> protocolos = pedido.DescendantsAndSelf(Nfe + "NFe").Select(nota => autorizar(emp, nota, Nfe)).ToList();
            if (protocolos.Count == 0)
            {
                throw new XmlException("Nenhuma NF-e no arquivo");
            }
            int lote = proximoLote(emp);
            string lote15 = lote.ToString("000000000000000");
            object[] recebimento = { new XElement(Nfe + "cUF", emp.UnidadeFederativaCodigo), new XElement(Nfe + "dhRecbto", agora()) };
            if (emp.IndSinc || pedido.Descendants(Nfe + "mod").Any(mod => mod.Value.Equals("65")))
            {
                gravar(Path.Combine(emp.PastaXmlRetorno, lote15 + "-pro-rec.xml"),
                    retorno(emp, Nfe, "retEnviNFe", "104", "Lote processado", recebimento, protocolos));
            }
            else
            {
                string nRec = emp.UnidadeFederativaCodigo.ToString("00") + "1" + lote.ToString("000000000000");
                gravar(Path.Combine(emp.PastaXmlRetorno, nRec + "-pro-rec.xml"),
                    retorno(emp, Nfe, "retConsReciNFe", "104", "Lote processado", new XElement(Nfe + "nRec", nRec), recebimento, protocolos));
                gravar(Path.Combine(emp.PastaXmlRetorno, lote15 + "-rec.xml"),
                    retorno(emp, Nfe, "retEnviNFe", "103", "Lote recebido com sucesso", recebimento,
                        new XElement(Nfe + "infRec", new XElement(Nfe + "nRec", nRec), new XElement(Nfe + "tMed", 1))));
            }
            gravar(Path.Combine(emp.PastaXmlRetorno, id + "-num-lot.xml"), new XElement("DadosLote", new XElement("NumeroLoteGerado", lote)));
        }

        /// <summary>
        /// Envia o MDF-e (modo síncrono): retMDFe com o protocolo.
        /// </summary>
        public static XElement autorizarMDFe(Empresa emp, XElement pedido)
        {
            XElement manifesto = pedido.DescendantsAndSelf(Mdfe + "MDFe").FirstOrDefault();
            if (manifesto == null)
            {
                throw new XmlException("Nenhum MDF-e no arquivo");
            }
            return retorno(emp, Mdfe, "retMDFe", "104", "Arquivo processado", new XElement(Mdfe + "cUF", emp.UnidadeFederativaCodigo),
                autorizar(emp, manifesto, Mdfe));
        }

        /// <summary>
        /// Protocolo do documento: 204 se a chave já foi autorizada; senão 100, gravando o proc em Enviado\Autorizados.
        /// </summary>
        private static XElement autorizar(Empresa emp, XElement documento, XNamespace ns)
        {
            string doc = tipoDoc(ns);
            string chave = Regex.Replace((string)exigir(documento, "inf" + doc).Attribute("Id") ?? "", "[^0-9]", "");
            if (procurar(emp, chave + "-proc" + doc + ".xml").Any())
            {
                return protocolo(emp, ns, chave, "204", "Rejeição: Duplicidade de " + rotulo(ns), "", "");
            }
            XElement prot = protocolo(emp, ns, chave, "100", "Autorizado o uso da " + rotulo(ns), numeroProtocolo(emp, ns), digVal(documento));
            gravar(Path.Combine(autorizados(emp), chave + "-proc" + doc + ".xml"),
                new XElement(ns + (ns == Mdfe ? "mdfeProc" : "nfeProc"), new XAttribute("versao", versao(ns)), documento, prot));
            return prot;
        }

        private static XElement protocolo(Empresa emp, XNamespace ns, string chave, string cStat, string xMotivo, string nProt, string digVal)
        {
            string doc = tipoDoc(ns);
            return new XElement(ns + "prot" + doc, new XAttribute("versao", versao(ns)),
                new XElement(ns + "infProt", corpo(emp, ns, cStat, xMotivo), new XElement(ns + "ch" + doc, chave), new XElement(ns + "dhRecbto", agora()),
                    nProt.Equals("") ? null : new XElement(ns + "nProt", nProt), digVal.Equals("") ? null : new XElement(ns + "digVal", digVal)));
        }

        /// <summary>
        /// DigestValue da assinatura do documento; sem assinatura, o SHA-1 (base64) do documento.
        /// </summary>
        private static string digVal(XElement documento)
        {
            XElement digest = documento.Descendants(Assinatura + "DigestValue").FirstOrDefault();
            if (digest != null)
            {
                return digest.Value;
            }
            using (SHA1 sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(documento.ToString(SaveOptions.DisableFormatting))));
            }
        }

        #endregion

        #region Eventos, inutilização e consultas

        /// <summary>
        /// Lote de eventos da NF-e (cancelamento, CC-e, manifestação): retEnvEvento 128 com um retEvento por evento.
        /// </summary>
        public static XElement eventosNFe(Empresa emp, XElement pedido)
        {
            List<XElement> retornos = pedido.DescendantsAndSelf(Nfe + "evento").Select(evento => registrarEvento(emp, evento, Nfe)).ToList();
            if (retornos.Count == 0)
            {
                throw new XmlException("Nenhum evento no arquivo");
            }
            return retorno(emp, Nfe, "retEnvEvento", "128", "Lote de evento processado", retornos);
        }

        /// <summary>
        /// Registra um evento (135, gravando o procEvento em Enviado\Autorizados) ou o rejeita com 217 quando é um evento do
        /// emitente sobre documento que não foi autorizado aqui; a manifestação do destinatário é sobre NF-e de outro emitente.
        /// </summary>
        public static XElement registrarEvento(Empresa emp, XElement evento, XNamespace ns)
        {
            string doc = tipoDoc(ns);
            XElement inf = exigir(evento, "infEvento");
            string chave = exigir(inf, "ch" + doc).Value;
            string tpEvento = exigir(inf, "tpEvento").Value;
            string nSeqEvento = exigir(inf, "nSeqEvento").Value;
            bool registrado = tpEvento.StartsWith("2102") || procurar(emp, chave + "-proc" + doc + ".xml").Any();
            XElement ret = new XElement(ns + (ns == Mdfe ? "retEventoMDFe" : "retEvento"), new XAttribute("versao", versao(ns)),
                new XElement(ns + "infEvento",
                    registrado ? corpo(emp, ns, "135", "Evento registrado e vinculado a " + rotulo(ns)) : corpo(emp, ns, "217", "Rejeição: " + rotulo(ns) + " não consta na base de dados da SEFAZ"),
                    new XElement(ns + "ch" + doc, chave), new XElement(ns + "tpEvento", tpEvento), new XElement(ns + "nSeqEvento", nSeqEvento),
                    new XElement(ns + "dhRegEvento", agora()), registrado ? new XElement(ns + "nProt", numeroProtocolo(emp, ns)) : null));
            if (registrado)
            {
                // O Emissor lê a CC-e como <chave>_<seq>-procEventoNFe.xml e os demais eventos como <chave>_<tpEvento>_<seq>.
                string nome = chave + (tpEvento.Equals("110110") ? "" : "_" + tpEvento) + "_" + int.Parse(nSeqEvento).ToString("00") + "-procEvento" + doc + ".xml";
                gravar(Path.Combine(autorizados(emp), nome), new XElement(ns + "procEvento" + doc, new XAttribute("versao", versao(ns)), evento, ret));
            }
            return ret;
        }

        /// <summary>
        /// Inutilização: 102 com protocolo, gravando o procInutNFe em Enviado\Autorizados.
        /// </summary>
        public static XElement inutilizar(Empresa emp, string id, XElement pedido)
        {
            string[] campos = { "cUF", "ano", "CNPJ", "mod", "serie", "nNFIni", "nNFFin" };
            XElement ret = new XElement(Nfe + "retInutNFe", new XAttribute("versao", versao(Nfe)),
                new XElement(Nfe + "infInut", corpo(emp, Nfe, "102", "Inutilização de número homologado"),
                    exigir(pedido, "infInut").Elements().Where(e => campos.Contains(e.Name.LocalName)).Select(e => new XElement(Nfe + e.Name.LocalName, e.Value)),
                    new XElement(Nfe + "dhRecbto", agora()), new XElement(Nfe + "nProt", numeroProtocolo(emp, Nfe))));
            gravar(Path.Combine(autorizados(emp), id + "-procInutNFe.xml"), new XElement(Nfe + "ProcInutNFe", new XAttribute("versao", versao(Nfe)), pedido, ret));
            return ret;
        }

        /// <summary>
        /// Distribuição de DF-e: para a chave pedida (consChNFe) autorizada aqui, 138 com o procNFe em Retorno\dfe;
        /// senão 137, nenhum documento, com o último NSU igual ao pedido.
        /// </summary>
        public static XElement distribuicao(Empresa emp, XElement pedido)
        {
            string chave = texto(pedido, "chNFe");
            string nsu = texto(pedido, "ultNSU").PadLeft(15, '0');
            object[] nsus = { new XElement(Nfe + "dhResp", agora()), new XElement(Nfe + "ultNSU", nsu), new XElement(Nfe + "maxNSU", nsu) };
            string proc = chave.Equals("") ? null : procurar(emp, chave + "-procNFe.xml").LastOrDefault();
            if (proc == null)
            {
                return retorno(emp, Nfe, "retDistDFeInt", "137", "Nenhum documento localizado", nsus);
            }
            gravar(Path.Combine(emp.PastaXmlRetorno, "dfe", chave + "-procNFe.xml"), XElement.Load(proc));
            return retorno(emp, Nfe, "retDistDFeInt", "138", "Documento localizado", nsus);
        }

        /// <summary>
        /// MDF-e não encerrados: os autorizados aqui sem evento de encerramento ou cancelamento (111), ou nenhum (112).
        /// </summary>
        public static XElement naoEncerrados(Empresa emp)
        {
            List<XElement> abertos = new List<XElement>();
            foreach (string proc in procurar(emp, "*-procMDFe.xml"))
            {
                string chave = Path.GetFileName(proc).Replace("-procMDFe.xml", "");
                if (!procurar(emp, chave + "_*-procEventoMDFe.xml").Any(e => e.Contains("_110111_") || e.Contains("_110112_")))
                {
                    abertos.Add(new XElement(Mdfe + "infMDFe", new XElement(Mdfe + "chMDFe", chave), new XElement(Mdfe + "nProt", texto(XElement.Load(proc), "nProt"))));
                }
            }
            return abertos.Count == 0
                ? retorno(emp, Mdfe, "retConsMDFeNaoEnc", "112", "Consulta não encerrados não localizou MDF-e")
                : retorno(emp, Mdfe, "retConsMDFeNaoEnc", "111", "Consulta não encerrados localizou MDF-e", abertos);
        }

        /// <summary>
        /// Pasta Validar: o XML bem formado vai para Validado e o resultado para Retorno\&lt;nome&gt;-ret.xml (cStat 1; 2 se mal formado).
        /// </summary>
        public static bool validar(Empresa emp, string arquivo)
        {
            string nome = Path.GetFileName(arquivo);
            string cStat = "1";
            string xMotivo = "XML validado com sucesso";
            try
            {
                XElement.Load(arquivo);
                Directory.CreateDirectory(emp.PastaValidado);
                File.Copy(arquivo, Path.Combine(emp.PastaValidado, nome), true);
            }
            catch (XmlException ex)
            {
                cStat = "2";
                xMotivo = ex.Message;
            }
            File.Delete(arquivo);
            gravar(Path.Combine(emp.PastaXmlRetorno, Path.GetFileNameWithoutExtension(nome) + "-ret.xml"),
                new XElement("Validacao", new XElement("cStat", cStat), new XElement("xMotivo", xMotivo)));
            return true;
        }

        #endregion

        #region Registro e numeração

        /// <summary>
        /// Pasta dos autorizados do mês atual (Enviado\Autorizados\yyyyMM).
        /// </summary>
        private static string autorizados(Empresa emp)
        {
            return Path.Combine(emp.PastaXmlEnviado, PastaEnviados.Autorizados.ToString(), emp.DiretorioSalvarComo.ToString(DateTime.Now).TrimEnd('\\'));
        }

        /// <summary>
        /// Arquivos de Enviado\Autorizados (todos os meses) com o padrão dado, em ordem de mês e nome.
        /// </summary>
        private static IEnumerable<string> procurar(Empresa emp, string padrao)
        {
            string pasta = Path.Combine(emp.PastaXmlEnviado, PastaEnviados.Autorizados.ToString());
            return Directory.Exists(pasta) ? Directory.GetFiles(pasta, padrao, SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Próximo número de lote da empresa, guardado em &lt;cnpj&gt;\UniNfeLote.xml (a limpeza do Emissor o apaga: a numeração recomeça).
        /// </summary>
        private static int proximoLote(Empresa emp)
        {
            string arquivo = Path.GetFullPath(Path.Combine(emp.CNPJ, "UniNfeLote.xml"));
            XElement lote = File.Exists(arquivo) ? XElement.Load(arquivo) : new XElement("DadosLote", new XElement("UltimoLoteEnviado", 0));
            int numero = (int)lote.Element("UltimoLoteEnviado") + 1;
            lote.Element("UltimoLoteEnviado").Value = numero.ToString();
            gravar(arquivo, lote);
            return numero;
        }

        /// <summary>
        /// Protocolo de 15 dígitos: 1 (NF-e) ou 9 (MDF-e), UF, ano e a sequência da SEFAZ, um a mais que os arquivos
        /// de Enviado\Autorizados (cada protocolo dado grava ali o seu proc).
        /// </summary>
        private static string numeroProtocolo(Empresa emp, XNamespace ns)
        {
            return (ns == Mdfe ? "9" : "1") + emp.UnidadeFederativaCodigo.ToString("00") + DateTime.Now.ToString("yy") + (procurar(emp, "*").Count() + 1).ToString("0000000000");
        }

        #endregion

        #region Auxiliares

        /// <summary>
        /// Grava o XML (com declaração, UTF-8) de uma vez.
        /// </summary>
        public static void gravar(string caminho, XElement conteudo)
        {
            gravar(caminho, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + conteudo.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Grava o texto num temporário da pasta de trabalho e o move para o caminho: o Emissor nunca vê o arquivo pela metade.
        /// </summary>
        public static void gravar(string caminho, string conteudo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            string temporario = Path.GetFullPath("UniNFe.tmp");
            File.WriteAllText(temporario, conteudo);
            File.Delete(caminho);
            File.Move(temporario, caminho);
        }

        /// <summary>
        /// Resposta com raiz, versão, tpAmb, verAplic, cStat, xMotivo e o conteúdo dado.
        /// </summary>
        private static XElement retorno(Empresa emp, XNamespace ns, string raiz, string cStat, string xMotivo, params object[] conteudo)
        {
            return new XElement(ns + raiz, new XAttribute("versao", versao(ns)), corpo(emp, ns, cStat, xMotivo), conteudo);
        }

        private static object[] corpo(Empresa emp, XNamespace ns, string cStat, string xMotivo)
        {
            return new object[]
            {
                new XElement(ns + "tpAmb", emp.AmbienteCodigo), new XElement(ns + "verAplic", VerAplic),
                new XElement(ns + "cStat", cStat), new XElement(ns + "xMotivo", xMotivo)
            };
        }

        /// <summary>
        /// Espaço de nomes pela raiz do pedido: MDF-e quando ela termina em MDFe.
        /// </summary>
        private static XNamespace espaco(XElement pedido)
        {
            return pedido.Name.LocalName.EndsWith("MDFe") ? Mdfe : Nfe;
        }

        private static string tipoDoc(XNamespace ns)
        {
            return ns == Mdfe ? "MDFe" : "NFe";
        }

        private static string rotulo(XNamespace ns)
        {
            return ns == Mdfe ? "MDF-e" : "NF-e";
        }

        private static string versao(XNamespace ns)
        {
            return ns == Mdfe ? "3.00" : "4.00";
        }

        private static string agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        /// <summary>
        /// O primeiro elemento com o nome local dado (o próprio ou abaixo dele); sem ele o pedido é inválido.
        /// </summary>
        private static XElement exigir(XElement no, string nome)
        {
            XElement achado = no.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName.Equals(nome));
            if (achado == null)
            {
                throw new XmlException("Elemento " + nome + " não encontrado");
            }
            return achado;
        }

        private static string texto(XElement no, string nome)
        {
            XElement achado = no.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName.Equals(nome));
            return achado == null ? "" : achado.Value.Trim();
        }

        #endregion
    }
}
