using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Threading;
using SyraRio.GatNfesWS;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using System;


namespace SyraRio
{
    public static partial class Utils
    {
        private static SyraRioWSPortType oSyraRioWS = null;
        private static OpcoesLocais opcaoLocais = null;
        private static dadosEmpresa dadosEmpresa = null;

        /// <summary>
        /// "1" is the fallback emission type. atualizaDadosEmpresa overwrites it with the server
        /// value and sets it back to "1" when that call fails.
        /// </summary>
        private static String tpEmissao = "1";

        //THREAD PARA ENVIO DE NFE
        private static ParameterizedThreadStart operacaoCarregaXMLNFe = new ParameterizedThreadStart(carregaXmlNfe);
        //THREAD PARA ENVIO DE OUTROS XMLS
        private static ParameterizedThreadStart operacaoCarregaXMLSEMASSINATURA = new ParameterizedThreadStart(carregaXMLSEMASSINATURA);
        //THREAD PARA ENVIO DE MDFE
        private static ParameterizedThreadStart operacaoCarregaXMLMDFE = new ParameterizedThreadStart(carregaXMLMDFE);
        //THREAD DE PROCESSAMENTO DOS XMLS
        private static ParameterizedThreadStart operacaoProcessaResultXML = new ParameterizedThreadStart(processaResultadoXml);
        //THREAD DE PERSISTÊNCIA DOS DADOS DO XML PARA ENVIO ASSINCRONO
        private static ParameterizedThreadStart operacaoPersistDadosXMLPendente = new ParameterizedThreadStart(persistDadosXmlPendente);
        //THREAD DE VERIFICAÇÃO XML CONTINGENCIA
        private static ParameterizedThreadStart operacaoVerificaXMLContigencia = new ParameterizedThreadStart(VerificaXMLContigencia);

        //THREAD PARA ENVIO DE NFE
        private static Thread oThreadCarregaXML = new Thread(operacaoCarregaXMLNFe);
        //THREAD PARA ENVIO DE OUTROS XMLS
        private static Thread oThreadCarregaXMLSEMASSINATURA = new Thread(operacaoCarregaXMLSEMASSINATURA);
        //THREAD PARA ENVIO DE MDFE
        private static Thread oThreadCarregaXMLMDFe = new Thread(operacaoCarregaXMLMDFE);
        //THREAD PARA VERIFICAÇÃO XML CONTINGENCIA
        private static Thread oThreadVerificaXMLContigencia = new Thread(operacaoVerificaXMLContigencia);
        //THREAD DE PROCESSAMENTO XML
        private static Thread oThreadProcessaResulXML = new Thread(operacaoProcessaResultXML);
        //THREAD DE PERSISTÊNCIA DOS DADOS DO XML PARA ENVIO ASSINCRONO
        private static Thread oThreadPersistXML = new Thread(operacaoPersistDadosXMLPendente);

        // Classe que repassa parametros para as threads
        private class ParametroThread
        {
            private Object[] _args;
            public Object[] args
            {
                get { return _args; }
                set { _args = value; }
            }
        }

        private static bool senhaToken = true;

        private static bool existeXmlNfeMdfeProcessando = false;
        private static bool existeXmlSemAssinaturaProcessando = false;
    }

    public class XMLManager
    {
        protected XmlDocument xmldoc;
        protected XmlElement root;
        private const string BASE_NAME = "transacao";
        private const string TIPO_ARQ = ".xml";
        private string nomeArq = "";
        protected FileInfo file;

        /// <summary>
        /// Constructor for a new transaction. The file takes the next free number in Transacoes,
        /// e.g. "transacao.0000042.xml" when the highest existing number is 41.
        /// </summary>
        public XMLManager()
        {
            Directory.CreateDirectory(".\\CalteNor//" + Utils.getCNPJ() + "//Transacoes");

            //Seta o nome do novo arquivo para recuperar os dados
            setFile();
            file = new FileInfo(".\\CalteNor//" + Utils.getCNPJ() + "//Transacoes//" + BASE_NAME + nomeArq + TIPO_ARQ);
        }

        /// <summary>
        /// Opens a named transaction. ".xml" is appended only when the name does not already end in
        /// ".xml" or ".XML"; a mixed-case ending such as ".Xml" gets a second extension.
        /// </summary>
        public XMLManager(string nomeArq)
        {
            Directory.CreateDirectory(".\\CalteNor//" + Utils.getCNPJ() + "//Transacoes");

            this.nomeArq = nomeArq;

            if (System.Text.RegularExpressions.Regex.IsMatch(nomeArq, @"((\.xml)|(\.XML))$"))
            {
                file = new FileInfo(".\\CalteNor//" + Utils.getCNPJ() + "//Transacoes//" + nomeArq);
            }
            else
            {
                file = new FileInfo(".\\CalteNor//" + Utils.getCNPJ() + "//Transacoes//" + nomeArq + TIPO_ARQ);
            }
        }


        /// <summary>
        /// Retorna o número da última transação
        /// </summary>
        /// <returns></returns>
        private int numeroUltimaTransacao()
        {
            // Each file name in the folder is reduced to its digits, so "transacao.0000041.xml"
            // counts as 41. A name with no digits makes Convert.ToInt32 throw. An empty folder
            // yields 0.
            List<string> arqValidos = Utils.listNomeArq(".\\CalteNor//" + Utils.getCNPJ() + "//Transacoes");

            int ultimaTransacao = -1;

            if (arqValidos != null)
            {
                //Percorre os arquivos para que se encontre o maior que signifique a ultima transação
                foreach (string nome in arqValidos)
                {
                    //Verifica se a transação do arquivo é maior que a última
                    int intTransacao = Convert.ToInt32(System.Text.RegularExpressions.Regex.Replace(nome, "[^0-9]", ""));

                    //Condição para ler o arquivo
                    if (ultimaTransacao < intTransacao)
                    {
                        ultimaTransacao = intTransacao;
                    }
                }
            }

            //Retorna o valor da ultima transação lida mais uma
            return (ultimaTransacao + 1);
        }

        /// <summary>
        ///Seta o nome do arquivo
        /// </summary>
        private void setFile()
        {
            // Seven-digit zero fill, e.g. 42 becomes ".0000042".
            nomeArq = "." + Utils.getZeroFillString(numeroUltimaTransacao(), 7);
        }

        public void createDocument(string rootName)
        {
            xmldoc = new XmlDocument();
            // The declaration must be appended before the root element, because XmlDocument
            // rejects a declaration that is not the first node.
            xmldoc.AppendChild(xmldoc.CreateNode(XmlNodeType.XmlDeclaration, "", ""));

            root = xmldoc.CreateElement(rootName);
            xmldoc.AppendChild(root);
        }

        public void openDocument()
        {
            XmlTextReader xtr = new XmlTextReader(file.FullName);
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // during Load.
            xtr.XmlResolver = null;

            xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(xtr);
            }
            finally
            {
                // Closing in finally releases the file handle even when Load throws on malformed
                // XML.
                xtr.Close();
            }

            // Replaces any root left by createDocument with the element read from disk.
            root = xmldoc.DocumentElement;
        }

        public XmlElement addElement(XmlElement root, string nome)
        {
            XmlElement child = xmldoc.CreateElement(nome);

            root.AppendChild(child);

            return child;
        }

        public XmlElement addElement(XmlElement root, string nome, string text)
        {
            XmlElement child = xmldoc.CreateElement(nome);

            child.AppendChild(xmldoc.CreateTextNode(text));

            root.AppendChild(child);

            return child;
        }

        public XmlElement getElementByName(XmlElement root, string name)
        {
            // Searches all descendants, not only direct children, and returns null when no element
            // has that tag.
            return (XmlElement)root.GetElementsByTagName(name).Item(0);
        }

        protected string getStringFromElement(XmlElement root, string field)
        {
            // Throws NullReferenceException when the tag is absent. getIntFromElement also throws
            // FormatException when the text is not an integer.
            return root.GetElementsByTagName(field).Item(0).InnerText;
        }

        protected int getIntFromElement(XmlElement root, string field)
        {
            return int.Parse(root.GetElementsByTagName(field).Item(0).InnerText);
        }

        public void save()
        {
            // Overwrites the file. xmldoc must first be set by createDocument or openDocument.
            xmldoc.Save(file.FullName);
        }
    }//End Class
}//End NameSpace
