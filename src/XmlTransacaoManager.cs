/*
 * Reads and writes one transaction XML through the XMLManager base class, using its root, file and
 * element helpers. To write, call open(rootName), then addDadosNFe or addDadosConfirmaNFe, then
 * close. To read, build the object with the file name, call open(), then the getter that matches
 * the returned root name.
 */
namespace SyraRio
{
    /// <summary>
    /// Lê e grava os XMLs de transação (CalteNor\cnpj\Transacoes) que são enviados ao ERP.
    /// </summary>
    public class XmlTransacaoManager : XMLManager
    {
        public XmlTransacaoManager() : base()
        {
        }

        public XmlTransacaoManager(string nomeArq) : base(nomeArq)
        {
        }

        /// <summary>
        /// Inicia um novo documento com a raiz informada.
        /// </summary>
        public void open(string rootName)
        {
            // This must come before any add* call, because those methods append children to root.
            createDocument(rootName);
        }

        /// <summary>
        /// Carrega o arquivo e retorna o nome da raiz (DadosNFe ou DadosConfirmaNFe).
        /// </summary>
        public string open()
        {
            // root.Name is read after openDocument, so it is the loaded file's root name; the two
            // getters pair with the two add methods.
            openDocument();
            return root.Name;
        }

        public void addDadosNFe(DadosNFe dados)
        {
            // These element names must match the ones read in getDadosNFe; renaming one side
            // breaks the round trip.
            addElement(root, "processo", dados.processo);
            addElement(root, "chaveAcesso", dados.chaveAcesso);
            addElement(root, "situacao", dados.situacao);
            addElement(root, "motivo", dados.motivo);
            addElement(root, "protocolo", dados.protocolo);
            addElement(root, "status", dados.status);
            addElement(root, "descricaoCompleta", dados.descricaoCompleta);
            addElement(root, "idEmpresa", dados.idEmpresa);
            addElement(root, "xml", dados.xml);
            addElement(root, "digVal", dados.digVal);
        }

        public void addDadosConfirmaNFe(DadosConfirmaNFe dados)
        {
            // A confirmation writes only these three names, which are the ones getDadosConfirmaNFe
            // reads back.
            addElement(root, "processo", dados.processo);
            addElement(root, "chaveAcesso", dados.chaveAcesso);
            addElement(root, "idEmpresa", dados.idEmpresa);
        }

        public DadosNFe getDadosNFe()
        {
            DadosNFe dados = new DadosNFe();
            dados.processo = getStringFromElement(root, "processo");
            dados.chaveAcesso = getStringFromElement(root, "chaveAcesso");
            dados.situacao = getStringFromElement(root, "situacao");
            dados.motivo = getStringFromElement(root, "motivo");
            dados.protocolo = getStringFromElement(root, "protocolo");
            dados.status = getStringFromElement(root, "status");
            dados.descricaoCompleta = getStringFromElement(root, "descricaoCompleta");
            dados.idEmpresa = getStringFromElement(root, "idEmpresa");
            dados.xml = getStringFromElement(root, "xml");
            dados.digVal = getStringFromElement(root, "digVal");
            return dados;
        }

        public DadosConfirmaNFe getDadosConfirmaNFe()
        {
            DadosConfirmaNFe dados = new DadosConfirmaNFe();
            dados.processo = getStringFromElement(root, "processo");
            dados.chaveAcesso = getStringFromElement(root, "chaveAcesso");
            dados.idEmpresa = getStringFromElement(root, "idEmpresa");
            return dados;
        }

        /// <summary>
        /// Grava o documento no arquivo da transação.
        /// </summary>
        public void close()
        {
            // Nothing reaches disk until this is called, so size() before close reports the
            // earlier file or 0.
            save();
        }

        /// <summary>
        /// Tamanho do arquivo da transação (0 quando não existe).
        /// </summary>
        public long size()
        {
            // Refresh drops the cached file state, so Exists and Length describe the file as it is
            // now, for example after close. The Exists check returns 0 for a missing file instead
            // of reading Length.
            file.Refresh();
            return file.Exists ? file.Length : 0;
        }
    }
}
