using System;
using System.IO;
using NFe.Components;
using NFe.Settings;

namespace SyraRio.Testes
{
    /// <summary>
    /// O teste no papel do emissor (UniNFe + SEFAZ): grava nas pastas da empresa os arquivos
    /// de resposta nos layouts da SEFAZ e os XMLs pendentes que o Emissor acompanha.
    /// </summary>
    public static class Emissor
    {
        public const string NS_NFE = "http://www.portalfiscal.inf.br/nfe";
        public const string NS_MDFE = "http://www.portalfiscal.inf.br/mdfe";

        /// <summary>
        /// Looked up again on every access, so it always reflects the configuration as currently
        /// loaded.
        /// </summary>
        public static Empresa Emp
        {
            get { return Empresas.FindConfEmpresa(Ambiente.CNPJ, TipoAplicativo.Todos); }
        }

        /// <summary>
        /// Chave de acesso de 44 dígitos do modelo e número informados.
        /// </summary>
        public static string Chave(string modelo, int numero)
        {
            return "312612" + Ambiente.CNPJ + modelo + "001" + numero.ToString("000000000") + "1" + "0000000" + numero % 10 + "1";
        }

        public static string Retorno(string nome)
        {
            return Path.Combine(Emp.PastaXmlRetorno, nome);
        }

        public static string Envio(string nome)
        {
            return Path.Combine(Emp.PastaXmlEnvio, nome);
        }

        /// <summary>
        /// Arquivo em Enviado\Autorizados\yyyyMM (ou Denegados), onde o emissor guarda os XMLs processados.
        /// </summary>
        public static string Enviado(PastaEnviados pasta, string nome)
        {
            return Path.Combine(Emp.PastaXmlEnviado, pasta.ToString(), DateTime.Now.ToString("yyyyMM"), nome);
        }

        /// <summary>
        /// XML pendente em CalteNor\cnpj\XmlPendente, com data de gravação antiga o bastante para ser processado.
        /// </summary>
        public static void Pendente(string nome, string conteudo)
        {
            string caminho = Path.Combine(Ambiente.Pasta, "CalteNor", Ambiente.CNPJ, "XmlPendente", nome);
            Ambiente.Gravar(caminho, conteudo);
            File.SetLastWriteTime(caminho, DateTime.Now.AddSeconds(-10));
        }

        public static bool ExistePendente(string nome)
        {
            return File.Exists(Path.Combine(Ambiente.Pasta, "CalteNor", Ambiente.CNPJ, "XmlPendente", nome));
        }

        /// <summary>
        /// Resposta da SEFAZ: raiz com tpAmb, cStat, xMotivo e o conteúdo informado.
        /// </summary>
        public static string Resposta(string raiz, string cStat, string xMotivo, string conteudo, string ns = NS_NFE)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + raiz + " xmlns=\"" + ns + "\" versao=\"4.00\"><tpAmb>2</tpAmb><cStat>" + cStat + "</cStat><xMotivo>" + xMotivo + "</xMotivo>" + conteudo + "</" + raiz + ">";
        }

        /// <summary>
        /// dhRecbto is local time with a fixed -03:00 offset. Pass empty nProt and digVal for
        /// rejections.
        /// </summary>
        public static string Prot(string doc, string chave, string cStat, string nProt, string digVal)
        {
            return "<prot" + doc + " versao=\"4.00\"><infProt><tpAmb>2</tpAmb><ch" + doc + ">" + chave + "</ch" + doc + "><dhRecbto>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "-03:00</dhRecbto><nProt>" + nProt + "</nProt><digVal>" + digVal + "</digVal><cStat>" + cStat + "</cStat><xMotivo>Motivo " + cStat + "</xMotivo></infProt></prot" + doc + ">";
        }

        /// <summary>
        /// The returned fragment has no namespace of its own. It is meant to be embedded in a
        /// Resposta.
        /// </summary>
        public static string RetEvento(string raiz, string chave, string cStat, string tpEvento, string nProt)
        {
            return "<" + raiz + " versao=\"1.00\"><infEvento><tpAmb>2</tpAmb><cStat>" + cStat + "</cStat><xMotivo>Evento registrado</xMotivo><chNFe>" + chave + "</chNFe><tpEvento>" + tpEvento + "</tpEvento><nSeqEvento>1</nSeqEvento><dhRegEvento>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "-03:00</dhRegEvento><nProt>" + nProt + "</nProt></infEvento></" + raiz + ">";
        }

        public static string DocNFe(string chave, string modelo)
        {
            return "<NFe xmlns=\"" + NS_NFE + "\"><infNFe Id=\"NFe" + chave + "\" versao=\"4.00\"><ide><cUF>31</cUF><mod>" + modelo + "</mod><serie>1</serie><nNF>1</nNF></ide></infNFe></NFe>";
        }
    }
}
