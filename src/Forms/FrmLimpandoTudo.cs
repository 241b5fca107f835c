using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NFe.Components;
using NFe.Settings;

namespace SyraRio.Forms
{
    /// <summary>
    /// Janela de progresso da limpeza ("limpa.xml" do ERP): apaga os arquivos de trabalho
    /// da empresa parados há mais de um dia e os arquivos auxiliares do emissor.
    /// </summary>
    public class FrmLimpandoTudo : Form
    {
        private Label lblPasta = new Label();
        private ProgressBar pbLimpeza = new ProgressBar();

        public FrmLimpandoTudo()
        {
            Text = "Emissor NF-e - Otimizando";
            ClientSize = new Size(420, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            lblPasta.SetBounds(12, 12, 396, 20);
            pbLimpeza.SetBounds(12, 40, 396, 22);
            Controls.Add(lblPasta);
            Controls.Add(pbLimpeza);
        }

        /// <summary>
        /// Limpa XmlPendente, SemAssinatura e as pastas Envio, Retorno, Erro e Validar do emissor.
        /// </summary>
        public void limpando()
        {
            List<string> pastas = new List<string>();
            pastas.Add(".\\CalteNor//" + Utils.getCNPJ() + "//XmlPendente");
            pastas.Add(".\\CalteNor//" + Utils.getCNPJ() + "//SemAssinatura");

            Empresa emp = Empresas.FindConfEmpresa(Utils.getCNPJ(), TipoAplicativo.Todos);
            if (emp != null)
            {
                pastas.Add(emp.PastaXmlEnvio);
                pastas.Add(emp.PastaXmlRetorno);
                pastas.Add(emp.PastaXmlErro);
                pastas.Add(emp.PastaValidar);
            }

            pbLimpeza.Maximum = pastas.Count + 1;
            foreach (string pasta in pastas)
            {
                lblPasta.Text = "Limpando " + pasta;
                Refresh();
                Utils.Limpar(pasta, 1);
                pbLimpeza.Value++;
            }

            lblPasta.Text = "Limpando arquivos auxiliares";
            Utils.apagarXmlOutros();
            pbLimpeza.Value++;
            Refresh();
        }
    }
}
