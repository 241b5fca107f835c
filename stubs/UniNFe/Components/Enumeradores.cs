// Stand-in (stub) for UniNFe's NFe.Components enums TipoAplicativo and PastaEnviados: só os valores que o Emissor NF-e Local usa.
namespace NFe.Components
{
    /// <summary>Serviço (aplicativo) para o qual uma empresa está configurada; "Todos" atende a qualquer um.</summary>
    public enum TipoAplicativo
    {
        Todos,
        Envioxmlgdata
    }

    /// <summary>Subpastas da pasta de XML enviados, conforme a situação do documento.</summary>
    public enum PastaEnviados
    {
        EmProcessamento,
        Autorizados,
        Denegados
    }
}
