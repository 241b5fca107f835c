/*
 * Declares the WCF contract for the ERP's SOAP service in the urn:SyraRioWS namespace, plus the
 * messages and data types it exchanges. Most operations take and return simple values or a data
 * contract. The three getXmls* operations instead go through message contracts: an empty wrapped
 * request and a wrapped response that holds an array of dadosXmlNfe. The delete and verification
 * operations take the file name or a flag as a plain parameter.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SyraRio.GatNfesWS
{
    /// <summary>
    /// Contrato do web service SOAP do ERP (retaguarda) usado pelo Emissor.
    /// </summary>
    [ServiceContract(Namespace = "urn:SyraRioWS")]
    public interface SyraRioWSPortType
    {
        [OperationContract]
        bool getStatus();

        [OperationContract]
        dadosEmpresa getDadosEmpresa(string empresa);

        [OperationContract]
        int getTipoEmissao(string empresa);

        [OperationContract]
        dadosResponsavelTecnico getDadosResponsavelTecnico(string empresa);

        [OperationContract]
        bool reiniciarEmissor();

        [OperationContract]
        dadosVersoes verificaVersaoDetalhada(string versao);

        [OperationContract]
        bool importacaoCertificadoSucesso();

        [OperationContract]
        dadosCertificado getDadosCertificado(bool existeCertificado);

        /// <summary>
        /// Unlike the operations above, this one uses message contracts, so the reply body is the
        /// getXmlsNfeResponse wrapper holding the array.
        /// </summary>
        [OperationContract]
        getXmlsNfeResponse getXmlsNfe(getXmlsNfeRequest request);

        [OperationContract]
        getXmlsMDFeResponse getXmlsMDFe(getXmlsMDFeRequest request);

        [OperationContract]
        getXmlsNfeSemAssinaturaResponse getXmlsNfeSemAssinatura(getXmlsNfeSemAssinaturaRequest request);

        [OperationContract]
        bool apagaXmlNfe(string nomeArq);

        [OperationContract]
        bool apagaXmlMDFe(string nomeArq);

        [OperationContract]
        bool apagaXmlNfeSemAssinatura(string nomeArq);

        [OperationContract]
        bool updateNfe(string processo, string dados);

        [OperationContract]
        bool verificaXmlPasta();

        [OperationContract]
        bool verificaXmlPastaMDFe();

        [OperationContract]
        bool verificaXmlSemAssinatura();
    }

    #region Mensagens

    /// <summary>
    /// With IsWrapped set and no members, the SOAP body still carries an empty getXmlsNfe wrapper
    /// element, so the call sends no arguments.
    /// </summary>
    [MessageContract(WrapperName = "getXmlsNfe", WrapperNamespace = "urn:SyraRioWS", IsWrapped = true)]
    public class getXmlsNfeRequest
    {
    }

    [MessageContract(WrapperName = "getXmlsNfeResponse", WrapperNamespace = "urn:SyraRioWS", IsWrapped = true)]
    public class getXmlsNfeResponse
    {
        [MessageBodyMember(Namespace = "urn:SyraRioWS", Order = 0)]
        public dadosXmlNfe[] @return;
    }

    [MessageContract(WrapperName = "getXmlsMDFe", WrapperNamespace = "urn:SyraRioWS", IsWrapped = true)]
    public class getXmlsMDFeRequest
    {
    }

    [MessageContract(WrapperName = "getXmlsMDFeResponse", WrapperNamespace = "urn:SyraRioWS", IsWrapped = true)]
    public class getXmlsMDFeResponse
    {
        /// <summary>
        /// The MDF-e and unsigned-NF-e replies reuse dadosXmlNfe as their element type, so all
        /// three lists have the same shape.
        /// </summary>
        [MessageBodyMember(Namespace = "urn:SyraRioWS", Order = 0)]
        public dadosXmlNfe[] @return;
    }

    [MessageContract(WrapperName = "getXmlsNfeSemAssinatura", WrapperNamespace = "urn:SyraRioWS", IsWrapped = true)]
    public class getXmlsNfeSemAssinaturaRequest
    {
    }

    [MessageContract(WrapperName = "getXmlsNfeSemAssinaturaResponse", WrapperNamespace = "urn:SyraRioWS", IsWrapped = true)]
    public class getXmlsNfeSemAssinaturaResponse
    {
        [MessageBodyMember(Namespace = "urn:SyraRioWS", Order = 0)]
        public dadosXmlNfe[] @return;
    }

    #endregion

    #region Tipos de dados

    /// <summary>
    /// XML da fila do ERP: conteúdo em base64 e nome do arquivo.
    /// </summary>
    [DataContract(Namespace = "urn:SyraRioWS")]
    public class dadosXmlNfe
    {
        [DataMember] public string arquivo = "";
        [DataMember] public string nomeArq = "";
    }

    /// <summary>
    /// DataContractSerializer builds objects without running constructors or field initializers. An
    /// element missing from the reply therefore leaves a string field null, not "", and an int
    /// field 0.
    /// </summary>
    [DataContract(Namespace = "urn:SyraRioWS")]
    public class dadosEmpresa
    {
        /// <summary>
        /// DataMember without Name or Order uses the field name as the element name and expects
        /// members in ordinal alphabetical order: ambiente, cnpj, cod_uf, id_token, nfce_sincrono,
        /// razao_social, serie_token, sincrono.
        /// </summary>
        [DataMember] public string cnpj = "";
        [DataMember] public string cod_uf = "";
        [DataMember] public int ambiente;
        [DataMember] public int sincrono;
        [DataMember] public int nfce_sincrono;
        [DataMember] public string razao_social = "";
        [DataMember] public string id_token = "";
        [DataMember] public string serie_token = "";
    }

    [DataContract(Namespace = "urn:SyraRioWS")]
    public class dadosVersoes
    {
        [DataMember] public bool valido;
        [DataMember] public string endereco_download = "";
    }

    [DataContract(Namespace = "urn:SyraRioWS")]
    public class dadosCertificado
    {
        [DataMember] public string endereco_download = "";
    }

    [DataContract(Namespace = "urn:SyraRioWS")]
    public class dadosResponsavelTecnico
    {
        [DataMember] public string cnpj = "";
        [DataMember] public string xcontato = "";
        [DataMember] public string email = "";
        [DataMember] public string fone = "";
        [DataMember] public string idcsrt = "";
        [DataMember] public string csrt = "";
    }

    #endregion
}
