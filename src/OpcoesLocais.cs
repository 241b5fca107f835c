using System;

namespace SyraRio
{
    /// <summary>
    /// Dados de conexão com o web service do ERP, gravados em CalteNor\conf.gat.
    /// </summary>
    [Serializable]
    public class OpcoesLocais
    {
        public string enderecoServidor = "";
        public string usuario = "";
        public string senha = "";
        public string empresa = "";

        /// <summary>
        /// Intervalo, em segundos, da busca de XMLs no ERP.
        /// </summary>
        public string timeBuscaXml = "30";

        /// <summary>
        /// Intervalo, em segundos, do envio das transações ao ERP.
        /// </summary>
        public string timeEnviaXml = "30";
    }
}
