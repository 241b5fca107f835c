using System;
using System.Windows.Forms;

namespace SyraRio
{
    /// <summary>
    /// Início do Emissor NF-e Local: conexão, empresa, configuração do emissor e threads.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            //Importa a conexão dos formatos antigos quando ainda não existe conf.gat
            if (Utils.getOpcoesLocais().enderecoServidor.Equals(""))
            {
                OpcoesLocais opcoesAntigas = Utils.lerDadosWebService();
                if (!string.IsNullOrEmpty(opcoesAntigas.enderecoServidor) && Utils.salvaArquivoConexao(opcoesAntigas))
                {
                    Utils.updateOpcoesLocais();
                }
            }

            try
            {
                Utils.atualizaDadosEmpresa(Utils.getOpcoesLocais());
            }
            catch (Exception ex)
            {
                Utils.gravaLogs("Program.Main() -> " + ex.Message);
            }

            Utils.gravaXMlEmp();
            Utils.gravaXMLConfig();

            Utils.threadCarregaXML();
            Utils.threadProcessaResultadoXml();
            Utils.threadProcessaPendenciaXml();
            Utils.ThreadVerificaXMLContigencia();

            Application.Run();
        }
    }
}
