namespace SyraRio
{
    /// <summary>
    /// Dados de uma transação de resultado enviada ao ERP (updateNfe).
    /// </summary>
    public class DadosNFe
    {
        public string processo = "";
        public string chaveAcesso = "";
        public string situacao = "";
        public string motivo = "";
        public string protocolo = "";
        public string status = "";
        public string descricaoCompleta = "";
        public string idEmpresa = "";
        public string xml = "";
        public string digVal = "";
    }

    /// <summary>
    /// Dados de uma transação de confirmação de recebimento enviada ao ERP.
    /// </summary>
    public class DadosConfirmaNFe
    {
        public string processo = "";
        public string chaveAcesso = "";
        public string idEmpresa = "";
    }

    /// <summary>
    /// Resultado da verificação de versão do Emissor no ERP.
    /// </summary>
    public class DadosVersao
    {
        public bool valido = false;
        public string link = "";
    }

    /// <summary>
    /// Dados do responsável técnico informados pelo ERP.
    /// </summary>
    public class ResponsavelTecnico
    {
        public string cnpj = "";
        public string xcontato = "";
        public string email = "";
        public string fone = "";
        public string idcsrt = "";
        public string csrt = "";
    }

    /// <summary>
    /// Opções de statusReenvioXML e de enviaStatusConsultaNFeDest.
    /// </summary>
    public enum tpStatusReenvio
    {
        CCE = 1,
        Cancelamento = 2,
        Resposta = 2,
        Inutilizacao = 3,
        Manifestacao = 4,
        DownloadNFe = 5,
        DistribuicaoDFe = 6,
        MDFe = 7,
        MDFeNaoEncerrado = 8,
        EventoMDFe = 9
    }
}
