using System;
using System.IO;
using System.Text;
using NFe.Components;
using NFe.Settings;

namespace SyraRio
{
    public static partial class Utils
    {
        #region Métodos para Processar arquivos de 55 Sincrono

        /// <summary>
        /// Checks the return folder for the files produced for idArq and turns them into one result
        /// through ProcessaResultadoNFe. Returns true when the note is finished (result reported,
        /// or already settled in the database) and false when the caller should poll again. From
        /// numTentativas 9 on, the method also checks the database.
        /// </summary>
        public static bool precessaXMLNFeSincrono(NFe.Settings.Empresa emp, string idArq, int numTentativas, int qtd_interacao)
        {
            // On the second interaction the note is closed with code 14 and its files are removed,
            // whatever is in the return folder.
            if (qtd_interacao == 2)
            {
                //idCliente, cStat, xMotivo, cStatCTe, xMotivoNfe, numeroProtocoloCTe, msgErro, inforComplementares, digVal
                SyraRio.Utils.ProcessaResultadoNFe(idArq, "14", @"Sefaz com lentidão. Aguarde 5 minutos para enviar a nota novamente. Senão a SEFAZ pode bloquear por consumo indevido.", "", "", "", "", "", "");
                SyraRio.Utils.apagarXml(@".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");

                // Delete failures are ignored so the method still returns true once code 14 has
                // been reported.
                try
                {
                    SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-nfe.err");
                    SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                }
                catch (Exception) { }

                return true;
            }

            try
            {


                // The first of these files found decides the branch: -nfe.err first, then
                // -num-lot.err, then -num-lot.xml. A validation error therefore wins over a
                // receipt.
                FileInfo file = new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-nfe.err");
                FileInfo fileRecibo = new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.xml");
                FileInfo fileReciboErr = new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.err");
                FileInfo fileProtocolo = null;

                if (file.Exists)
                {
                    string erro = NFe.Components.XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + idArq + "-nfe.err");
                    SyraRio.Utils.ProcessaResultadoNFe(idArq, "92", @"XML NF-e Inconsistente", "", "", "", erro, "", "");
                    SyraRio.Utils.apagarXml(@".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                    SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-nfe.err");
                    return true;
                }
                else if (fileReciboErr.Exists)
                {
                    string erro = NFe.Components.XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.err");
                    SyraRio.Utils.ProcessaResultadoNFe(idArq, "70", @"Falha na comunicação com a SEFAZ. Não foi possível enviar o XML, por favor envie novamente.", "", "", "", erro, "", "");
                    SyraRio.Utils.apagarXml(@".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                    SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.err");
                    return true;
                }
                else if (fileRecibo.Exists)
                {
                    // A lot of "0" means the receipt came back empty. The receipt is dropped and
                    // false is returned, so the next cycle starts from the no-file branch.
                    string lote = NFe.Components.XMLNFeUtils.getNumeroLoteGerado(emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.xml");
                    //Se essa string for igual a zero é sinal que não retornou nada, apaga o recibo e continua o ciclo normalmente
                    if (lote.Equals("0"))
                    {
                        apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                        return false;
                    }
                    else
                    {
                        // The -pro-rec files are named after the lot zero-filled to width 15, so
                        // the raw lot from the receipt would not match them. int.Parse throws on a
                        // non-numeric lot; the outer catch logs it and returns false.
                        lote = SyraRio.Utils.getZeroFillString(int.Parse(lote), 15);

                        // A -pro-rec.err takes precedence over a -pro-rec.xml for the same lot.
                        FileInfo fileRecErro = new FileInfo(emp.PastaXmlRetorno + "\\" + lote + "-pro-rec.err");
                        if (fileRecErro.Exists)
                        {
                            string erro = NFe.Components.XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + lote + "-pro-rec.err");
                            SyraRio.Utils.ProcessaResultadoNFe(idArq, "72", @"Falha no processamento da Nota. Verifique o motivo detalhado.", "", "", "", erro, "", "");
                            SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.err");
                            SyraRio.Utils.apagarXml(@".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                            SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                            return true;
                        }
                        else
                        {
                            fileProtocolo = new FileInfo(emp.PastaXmlRetorno + "\\" + lote + "-pro-rec.xml");

                            if (fileProtocolo.Exists)
                            {
                                //Importar resposta do XML para o servidor, envia a String do XML e o Type, retorna os dados dentro de uma classe
                                DadosInfoProcRec ret = NFe.Components.XMLNFeUtils.retornaDadosProcNFe(emp.PastaXmlRetorno + "\\" + lote + "-pro-rec.xml");

                                // Defaults for the single report at the end of this block. Any
                                // outcome not matched below is reported as code 14.
                                string cStat = "0";
                                string xMotivo = "";
                                string proc = "";
                                // With lot status 104 the note's own outcome is in InfCStat; any
                                // other lot status is handled in the else part.
                                if (ret.cStat.Equals("104"))
                                {
                                    if (ret.InfCStat.Equals("100") || ret.InfCStat.Equals("150"))
                                    {
                                        //XML de NF-e Aprovado
                                        cStat = "13";
                                        xMotivo = @"XML de NF-e Aprovado";
                                        /*Há casos em que o documento é aprovado mas demora um tipo para que a SEFAZ libere o XML completo
                                        * Dessa forma o sistema vai ficar tentando recuperar o XML completo da NF-e aprovada
                                        * e só vai atualizar o banco de dados quando for localizado seu respecitivo XML, completo
                                        * daí retorna a mensagem para o usuario de que a nota foi aprovado, dessa forma
                                        * o cliente final não vai ficar sabendo desse detalhe com a SEFAZ*/
                                        int max_interacao_retorno = 0;
                                        // Runs at most three rounds (max_interacao_retorno 0, 1,
                                        // 2). A round that still has no -procNFe.xml asks for the
                                        // note's situation and usually sleeps 7 seconds, so this
                                        // thread can block for about 21 seconds. Approval (13) is
                                        // reported after the loop even if proc is still empty.
                                        do
                                        {
                                            // The authorized XML is read from the current month's
                                            // folder first; the previous month covers a note
                                            // authorized before the month turned.
                                            proc = NFe.Components.XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + NFe.Components.PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idArq + "-procNFe.xml", Encoding.UTF8);

                                            if (proc.Equals(""))
                                            {
                                                DateTime dataAtual = DateTime.Now;
                                                int mes = dataAtual.Month;
                                                int ano = dataAtual.Year;
                                                // January has no month 0, so it becomes month 12 of
                                                // the previous year.
                                                int mesAnterior = mes - 1;
                                                if (mesAnterior == 0)
                                                {
                                                    mesAnterior = 12;
                                                    ano = ano - 1;
                                                }
                                                // This fallback folder is built by hand as
                                                // four-digit year plus two-digit month. It matches
                                                // only when DiretorioSalvarComo uses that same
                                                // layout.
                                                string DiretorioSalvarComo = ano.ToString("0000") + mesAnterior.ToString("00") + "//";

                                                proc = NFe.Components.XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + NFe.Components.PastaEnviados.Autorizados.ToString() + "\\" + DiretorioSalvarComo + "\\" + idArq + "-procNFe.xml", Encoding.UTF8);
                                            }

                                            if (!proc.Equals(""))
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                //Verificar se existe em enviados se existir retornar dados obrigando o backup do sistema a recuperar o arquivo depois
                                                FileInfo fileNfe = new FileInfo(emp.PastaXmlEnviado + "\\EmProcessamento" + "\\" + idArq + "-nfe.xml");
                                                if (!fileNfe.Exists)
                                                {
                                                    FileInfo file_err = new FileInfo(emp.PastaXmlErro + "\\" + idArq + "-nfe.xml");
                                                    if (file_err.Exists)
                                                    {
                                                        // The situation is requested only after the copy
                                                        // succeeded.
                                                        if (copyXml(idArq + "-nfe.xml", emp.PastaXmlErro, emp.PastaXmlEnviado + "\\EmProcessamento"))
                                                        {
                                                            NFe.Components.XMLNFeUtils.criaXMLPedSituacaoNFE(emp.AmbienteCodigo + "", idArq, emp.PastaXmlEnvio);
                                                            System.Threading.Thread.Sleep(7000);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        FileInfo file_validado = new FileInfo(emp.PastaValidado + "\\" + idArq + "-nfe.xml");
                                                        if (file_validado.Exists)
                                                        {
                                                            if (copyXml(idArq + "-nfe.xml", emp.PastaValidado, emp.PastaXmlEnviado + "\\EmProcessamento"))
                                                            {
                                                                NFe.Components.XMLNFeUtils.criaXMLPedSituacaoNFE(emp.AmbienteCodigo + "", idArq, emp.PastaXmlEnvio);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // One retry on a failed copy. The result of the
                                                            // second attempt is not checked.
                                                            if (!copyXml(idArq + "-nfe.xml", @".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", emp.PastaValidar))
                                                            {
                                                                copyXml(idArq + "-nfe.xml", @".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", emp.PastaValidar);
                                                            }
                                                        }
                                                        System.Threading.Thread.Sleep(7000);
                                                        //Não faz nada aqui porque ele desce lá no final e volta a processar o loop de novo
                                                        //ou para a dll a partir daqui
                                                    }
                                                }
                                                else
                                                {
                                                    // The note is still in EmProcessamento, so only a
                                                    // new situation request is written and the file
                                                    // stays where it is.
                                                    NFe.Components.XMLNFeUtils.criaXMLPedSituacaoNFE(emp.AmbienteCodigo + "", idArq, emp.PastaXmlEnvio);
                                                    //Não apagar arquivo aqui, deixar o cron apagar isso pode dar pau depois
                                                    System.Threading.Thread.Sleep(7000);
                                                }
                                            }

                                            // The last round re-reads only the current month's
                                            // folder before leaving.
                                            if (max_interacao_retorno >= 2)
                                            {
                                                proc = NFe.Components.XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + NFe.Components.PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idArq + "-procNFe.xml", Encoding.UTF8);
                                                break;
                                            }
                                            max_interacao_retorno += 1;
                                        } while (true);
                                    }
                                    else if (ret.InfCStat.Equals("110") || ret.InfCStat.Equals("205"))
                                    {
                                        //XML de NF-e Denegado
                                        cStat = "62";
                                        xMotivo = @"XML de NF-e Denegado";
                                        // Denied notes are read from Denegados: current month,
                                        // then previous month. It is a single attempt with no
                                        // waiting.
                                        proc = NFe.Components.XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + NFe.Components.PastaEnviados.Denegados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idArq + "-den.xml", Encoding.UTF8);

                                        if (proc.Equals(""))
                                        {
                                            DateTime dataAtual = DateTime.Now;
                                            int mes = dataAtual.Month;
                                            int ano = dataAtual.Year;
                                            int mesAnterior = mes - 1;
                                            if (mesAnterior == 0)
                                            {
                                                mesAnterior = 12;
                                                ano = ano - 1;
                                            }
                                            string DiretorioSalvarComo = ano.ToString("0000") + mesAnterior.ToString("00") + "//";

                                            proc = NFe.Components.XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + NFe.Components.PastaEnviados.Denegados.ToString() + "\\" + DiretorioSalvarComo + "\\" + idArq + "-den.xml", Encoding.UTF8);
                                        }
                                    }
                                    else if (ret.InfCStat.Equals("218") || ret.InfCStat.Equals("101") || ret.InfCStat.Equals("135") || ret.InfCStat.Equals("704"))
                                    {
                                        /*Cancelamento por substituição
                                        * Não vou trabalhar com cancelar por substituição, só vou aceitar cancelamento ordinário
                                        * 218 = Nota Fiscal já cancelada
                                        * 
                                        * 135 -> CCe registrada e vinculada a NF-e
                                        * 
                                        * 101 -> Cancelamento de NF-e homologado                                        
                                        *
                                        * 704 = NF-e de ajuste referenciada já cancelada. (Nota Fiscal de Ajuste na Operação por Conta e Ordem de Terceiros)
                                        */
                                        if (ret.InfCStat.Equals("218") || ret.InfCStat.Equals("704"))
                                        {
                                            // For 218 and 704 the status is also sent when a
                                            // -sit.xml answer exists for this note.
                                            FileInfo fileRetInut = new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-sit.xml");
                                            if (fileRetInut.Exists)
                                            {
                                                enviaStatusLotes(ret.InfCStat, idArq, idArq, emp.PastaXmlRetorno + "\\" + lote + "-pro-rec.xml", ret.InfXMotivo);
                                            }
                                        }

                                        /*Se for retorno de nota já cancelada, verifica se no sistema está como cancelada senão retorna erro
                                         * para que o emissor recupere a situação real da nota
                                         * gravado no protocolo que a nota foi cancelada, e só atualiza o sistema se 
                                         * o cancelamento já estiver sido enviado pelo emissor
                                         */
                                        string ext = "-env-canc.xml";
                                        // For 704 the database check looks at the note itself
                                        // (-nfe.xml) instead of the cancellation request.
                                        if (ret.InfCStat.Equals("704"))
                                        {
                                            ext = "-nfe.xml";
                                        }

                                        // If the database does not agree yet, every file is kept
                                        // and false is returned, so this branch runs again next
                                        // cycle. Files are removed only once it agrees.
                                        if (!verificaDadosSituacaoNFE(idArq, emp, ext))
                                        {
                                            trataSituacaoNFe(idArq, emp, ext);
                                            return false;
                                        }
                                        else
                                        {
                                            SyraRio.Utils.apagarXml(@".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                                            SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                            SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.xml");
                                        }
                                        return true;
                                    }
                                    else if (ret.InfCStat.Equals("204"))
                                    {
                                        // The return files are removed before the database check.
                                        // If the check fails, the next call finds no receipt and
                                        // goes to the no-file branch.
                                        SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                        SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.xml");
                                        SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.err");

                                        //Antes de finalizar como true, verificar se o XML já existe na base de dados como cancelado ou não
                                        //Se existir a nota como cancelada no banco de dados ou processamento zera o XML e retorna true
                                        if (!verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                        {
                                            trataSituacaoNFe(idArq, emp, "-nfe.xml");
                                            return false;
                                        }

                                        return true;
                                    }
                                    else
                                    {
                                        //Nessas situações não prejudica o sistema apenas processamento já na SEFAZ do cancelamento
                                        cStat = "14";
                                        // This uses the lot's xMotivo, not the note's InfXMotivo.
                                        xMotivo = ret.xMotivo;
                                    }
                                }
                                else
                                {
                                    // With 103 or 105 nothing is reported and polling continues.
                                    // From attempt 9 on, a note already settled in the database
                                    // ends here without a report.
                                    if (ret.cStat.Equals("103") || ret.cStat.Equals("105"))
                                    {
                                        /* Nesses casos tenta 9 de 10 e se nao tiver retorno
                                         * vai no -nfe.xml ver se existe algum retorno de situacao dessa nota
                                         * pode ser que o envio original have dado certo primeiro que essa demora
                                        */
                                        if (numTentativas >= 9)
                                        {
                                            if (verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                            {
                                                //retira xml do retorno 
                                                SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.xml");
                                                SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.err");
                                                SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                                return true;
                                            }
                                        }
                                        return false;
                                    }
                                    /*
                                     * Erro de Consumo de serviço trata e roda de 10 em 10
                                     * caso de erro de tag faz como é e como se deu certo 
                                     * Para aguarda que a SEFAZ necessita de um Debugger em desenvolvimento 
                                     * para entender se o problema é de transporte ou é de desenvolvimento
                                     * por parte da empresa.
                                     * Aguarda sefaz processando eh tem que sair!
                                     */
                                    cStat = "14";
                                    // Any other lot status is reported as code 14 with the lot's
                                    // message, and the files are removed below.
                                    xMotivo = ret.xMotivo;
                                }

                                // The one reporting point for this block. All four files are
                                // removed right after it, so the same answer is never reported
                                // twice.
                                SyraRio.Utils.ProcessaResultadoNFe(idArq, cStat, xMotivo, ret.InfCStat, ret.InfXMotivo, ret.nProt, "", proc, ret.digVal);
                                SyraRio.Utils.apagarXml(@".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                                SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.xml");
                                SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.err");
                                SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                return true;
                            }
                            else
                            {
                                // No -pro-rec answer yet. Before attempt 9 control falls to the
                                // bottom and returns false.
                                if (numTentativas >= 9)
                                {
                                    //Antes de finalizar como true, verificar se o XML já existe na base de dados como cancelado ou não
                                    //Se existir a nota como cancelada no banco de dados ou processamento zera o XML e retorna true
                                    if (verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                    {
                                        SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                        SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, lote + "-pro-rec.xml");
                                        SyraRio.Utils.apagarXml(@".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    //Se não existe nenhum desses tipos de arquivos no retorno
                    //verificar se o XML já existe na base de dados como cancelado ou não
                    //Se existir a nota como cancelada no banco de dados ou processamento zera o XML e retorna true
                    if (verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                    {
                        // No return file at all, but the database already has the note, so the
                        // pending copy and receipt are dropped.
                        SyraRio.Utils.apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                        SyraRio.Utils.apagarXml(@".\CalteNor//" + SyraRio.Utils.getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                        return true;
                    }
                }

                // Reached only when no branch returned. From attempt 9 on, the situation is handed
                // to trataSituacaoNFe and true stops the polling for this note.
                if (numTentativas >= 9)
                {
                    //Pode que tenha dado algum erro no processamento e a nota tenha sido recebido pela SEFAZ aqui faz a verificação
                    trataSituacaoNFe(idArq, emp, "-nfe.xml");
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and ends in false, so the note is tried again next
                // cycle.
                gravaLogs("precessaXMLNFeSincrono() -> " + e.Message);
            }
            return false;
        }
        #endregion
    }
}
