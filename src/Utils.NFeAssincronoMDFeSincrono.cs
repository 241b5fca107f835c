/*
 * Polls the result files that other code drops into the company's return folder for one NF-e or
 * one MDF-e, identified by idArq, and turns them into reported outcomes. For NF-e the files are
 * followed in order: the idArq "-num-lot.xml" gives a lot number, the lot's "-rec.xml" gives a
 * receipt number nRec, and the "-pro-rec.xml" named by nRec carries the final status, while "-err"
 * files at each stage are reported as errors. Outcomes go out through ProcessaResultadoNFe or
 * ProcessaResultadoMDFe and progress through enviaStatusLotes. Consumed files, including the
 * pending copy under the CalteNor XmlPendente folder for the current CNPJ, are passed to
 * apagarXml. The caller repeats the call with a growing numTentativas, and several actions fire
 * only at particular counts such as 1, 4, 6 or 9 and above. Exceptions raised inside the main try
 * blocks are logged through gravaLogs, and the method then returns false.
 */
using NFe.Components;
using NFe.Settings;
using System;
using System.Text;
using System.IO;

namespace SyraRio
{
    public static partial class Utils
    {
        /// <summary>
        /// Decides what to do in this round for the NF-e idArq, based on which files are present. A
        /// qtd_interacao of 3 or more goes straight to a timeout outcome. Otherwise the checks run
        /// in this order: "-nfe.err", then "-num-lot.xml" with its receipt and protocol files, or a
        /// situation lookup when there is no lot file. After those come "-num-lot.err" and the
        /// fallback for attempt 9 and later.
        /// </summary>
        public static Boolean precessaXMLNFe(Empresa emp, string idArq, int numTentativas, int qtd_interacao)
        {
            //Apos 4 minutos apresenta mensagem ao usuario, que pode ser problema de lentidao da sefaz e então gera um erro permanente
            if (qtd_interacao >= 3)
            {
                // The three sleeps add up to 60 + 60 + 120 = 240 seconds, which matches the four
                // minutes in the comment above. Status "-101" goes out twice in between, before
                // code 14 is finally reported. This branch sits outside the try block, so an
                // exception from these calls reaches the caller.
                System.Threading.Thread.Sleep(60000);
                enviaStatusLotes("-101", "", idArq, "", "Sefaz com Lentidão. Por favor Aguarde.");
                System.Threading.Thread.Sleep(60000);
                enviaStatusLotes("-101", "", idArq, "", "Sefaz com Lentidão. Por favor Aguarde.");
                System.Threading.Thread.Sleep(120000); //aguarda 2 minutos
                ProcessaResultadoNFe(idArq, "14", "Sefaz com lentidão. Aguarde 5 minutos para enviar a nota novamente. Senão a SEFAZ pode bloquear por consumo indevido.", "", "", "", "", "", "");
                // The pending copy is passed to apagarXml outside the inner try, while the two
                // return-folder files are wrapped in it. A failure on those two is swallowed, and
                // the method still returns true.
                apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                try
                {
                    apagarXml(emp.PastaXmlRetorno, idArq + "-nfe.err");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                }
                catch (Exception)
                {

                }
                return true;
            }

            // di starts as a fresh DadosInfoRecibo and is only filled when the lot's "-rec.xml"
            // exists. In synchronous mode without that file, it keeps its initial values.
            DadosInfoRecibo di = new DadosInfoRecibo();
            DadosInfoProcRec dipr;
            // These hold the code and text that the processed-lot branch passes to
            // ProcessaResultadoNFe: 13 with the approved message, 62 with the denied one and 14
            // with the rejected one.
            String cStatEnviarErro = "", xMotivoEnviarErro = "";

            try
            {
                // Both FileInfo objects are built up front. FileInfo reads the disk on the first
                // Exists access and keeps that value, so the checks below reflect the folder at
                // that moment.
                FileInfo fiErr = new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-nfe.err");
                FileInfo fiNum_Lot = new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-num-lot.xml");
                // An "-nfe.err" takes precedence over every other file. Code 92 is reported with
                // the message read from the file, then the pending copy and the error file are
                // passed to apagarXml.
                if (fiErr.Exists)
                {
                    string Erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArq + "-nfe.err");
                    ProcessaResultadoNFe(idArq, "92", "XML NF-e Inconsistente", "", "", "", Erro, "", "");
                    apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-nfe.err");
                    return true;
                }
                else if (fiNum_Lot.Exists)
                {
                    // A lot number of "0" skips all lot handling. The call then falls through to
                    // the "-num-lot.err" check and the attempt-9 fallback at the end.
                    string NumeroLoteGerado = XMLNFeUtils.getNumeroLoteGerado(emp.PastaXmlRetorno + @"\" + idArq + "-num-lot.xml");
                    if (!NumeroLoteGerado.Equals("0"))
                    {
                        // Int32.Parse throws FormatException for non-numeric text and
                        // OverflowException above 2147483647. Either one lands in the outer catch,
                        // is logged, and makes the method return false. The width-15 string from
                        // getZeroFillString is the name that the "-rec.xml" and "-rec.err" files
                        // are looked up under.
                        NumeroLoteGerado = getZeroFillString(Int32.Parse(NumeroLoteGerado), 15);
                        // nRec starts as the lot number, so in synchronous mode without a
                        // "-rec.xml" the "-pro-rec" files are looked up under the lot number
                        // itself. When a "-rec.xml" exists, nRec is replaced by the receipt number
                        // stored in it.
                        String nRec = NumeroLoteGerado;
                        // When verificaNotaNFe returns true, the company's IndSinc setting picks
                        // the mode. Any other document is handled as synchronous.
                        bool doc_sincrono = false;
                        if (verificaNotaNFe(idArq))
                        {
                            doc_sincrono = emp.IndSinc;
                        }
                        else
                        {
                            doc_sincrono = true;
                        }
                        FileInfo fiRec = new FileInfo(emp.PastaXmlRetorno + @"\" + NumeroLoteGerado + "-rec.xml");

                        //Processa Rec
                        if (fiRec.Exists | doc_sincrono)
                        {
                            if (fiRec.Exists)
                            {
                                di = XMLNFeUtils.retornaDadosRecibo(emp.PastaXmlRetorno + @"\" + NumeroLoteGerado + "-rec.xml");
                                nRec = di.nRec;
                            }
                            //Recibo de lote processado. Agora tenta obter o protocolo de aprovação desse recibo
                            if (doc_sincrono || di.cStat.Equals("103") || di.cStat.Equals("104") || di.cStat.Equals("105"))
                            {
                                // finfo_PRec and fiRecErr are named by nRec, which holds either
                                // the receipt number or, in synchronous mode, the width-15 lot
                                // number.
                                FileInfo finfo_PRec = new FileInfo(emp.PastaXmlRetorno + @"\" + nRec + "-pro-rec.xml");
                                string xml_autorizado = "";
                                FileInfo fiRecErr = new FileInfo(emp.PastaXmlRetorno + @"\" + nRec + "-pro-rec.err");

                                if (finfo_PRec.Exists)
                                {
                                    dipr = XMLNFeUtils.retornaDadosProcNFe(emp.PastaXmlRetorno + @"\" + nRec + "-pro-rec.xml");

                                    // InfCStat 204 is handled before cStat. The protocol, receipt
                                    // and lot files are passed to apagarXml first. Then
                                    // verificaDadosSituacaoNFE decides between a status message
                                    // and, only on attempt 0, a call to trataSituacaoNFe. Because
                                    // "-num-lot.xml" is gone, a later call takes the branch that
                                    // only runs verificaDadosSituacaoNFE.
                                    if (dipr.InfCStat.Equals("204"))
                                    {
                                        apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.xml");
                                        apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.err");
                                        apagarXml(emp.PastaXmlRetorno, NumeroLoteGerado + "-rec.xml");
                                        apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                        if (verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                        {
                                            enviaStatusLotes("204", "", idArq, "Aguarde o processamento da Nota, pois a mesma consta na Sefaz Estadual, mas não na Sefaz Nacional. Caso necessite verificar sua situação urgente, consulte a Chave de Acesso da Nota na Sefaz do seu Estado. Verifique também se a Nota não foi enviada anteriormente por outro sistema.", "");
                                        }
                                        else
                                        {
                                            if (numTentativas == 0)
                                            {
                                                trataSituacaoNFe(idArq, emp, "-nfe.xml");
                                            }
                                        }
                                        return true;
                                    }
                                    // With cStat 104 the outcome comes from InfCStat and ends in
                                    // one ProcessaResultadoNFe call plus file cleanup. The
                                    // exceptions are the 218, 101, 135, 704 and 105 cases, which
                                    // return earlier. Each path that reaches the report overwrites
                                    // the initial "0" code.
                                    if (dipr.cStat.Equals("104"))
                                    {
                                        cStatEnviarErro = "0";
                                        xMotivoEnviarErro = "";
                                        if (dipr.InfCStat.Equals("100") | dipr.InfCStat.Equals("150"))
                                        {
                                            cStatEnviarErro = "13";
                                            xMotivoEnviarErro = "XML de NF-e Aprovado";

                                            // Up to three passes look for the authorized
                                            // "-procNFe.xml", so that its content can go into the
                                            // report. vzs runs 0, 1, 2, and the loop stops early
                                            // once content is found. If every pass fails,
                                            // xml_autorizado stays empty and the report below is
                                            // sent with it.
                                            for (int vzs = 0; vzs <= 2; vzs++)
                                            {
                                                // The path is PastaXmlEnviado, then the Autorizados
                                                // subfolder, then the folder name that
                                                // DiretorioSalvarComo renders for the current time.
                                                xml_autorizado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(System.DateTime.Now) + @"\" + idArq + "-procNFe.xml", Encoding.UTF8);
                                                if (xml_autorizado.Equals(""))
                                                {
                                                    // Falls back to the previous month's folder, named
                                                    // by a four-digit year and a two-digit month. For
                                                    // month 7 the previous month is 6, written "06". For
                                                    // month 1 the value 0 wraps to 12 and the year is
                                                    // decremented.
                                                    DateTime dataAtual = System.DateTime.Now;
                                                    int mes = dataAtual.Month;
                                                    int ano = dataAtual.Year;
                                                    int mesAnterior = mes - 1;

                                                    if (mesAnterior == 0)
                                                    {
                                                        mesAnterior = 12;
                                                        ano--;
                                                    }

                                                    String str_data = ano.ToString("0000") + mesAnterior.ToString("00") + "//";
                                                    xml_autorizado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + str_data + @"\" + idArq + "-procNFe.xml", Encoding.UTF8);
                                                }
                                                if (!xml_autorizado.Equals(""))
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    // While the file is still missing, the code makes
                                                    // sure an "-nfe.xml" sits in EmProcessamento under
                                                    // PastaXmlEnviado and writes a situation request
                                                    // with criaXMLPedSituacaoNFE. It then waits 7
                                                    // seconds before the next pass. The copy comes from
                                                    // the error folder if the file is there, otherwise
                                                    // from the validated folder. When neither has it,
                                                    // the pending copy goes to PastaValidar, with one
                                                    // repeat if copyXml returns false.
                                                    if (!new FileInfo(emp.PastaXmlEnviado + @"\EmProcessamento\" + idArq + @"-nfe.xml").Exists)
                                                    {
                                                        if (new FileInfo(emp.PastaXmlErro + @"\" + idArq + @"-nfe.xml").Exists)
                                                        {
                                                            // From the error folder, the situation request and
                                                            // its 7-second wait only happen when copyXml reports
                                                            // success.
                                                            if (copyXml(idArq + @"-nfe.xml", emp.PastaXmlErro, emp.PastaXmlEnviado + @"\EmProcessamento"))
                                                            {
                                                                XMLNFeUtils.criaXMLPedSituacaoNFE(emp.AmbienteCodigo.ToString(), idArq, emp.PastaXmlEnvio);
                                                                System.Threading.Thread.Sleep(7000);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (new FileInfo(emp.PastaValidado + @"\" + idArq + @"-nfe.xml").Exists)
                                                            {
                                                                if (copyXml(idArq + @"-nfe.xml", emp.PastaValidado, emp.PastaXmlEnviado + @"\EmProcessamento"))
                                                                {
                                                                    XMLNFeUtils.criaXMLPedSituacaoNFE(emp.AmbienteCodigo.ToString(), idArq, emp.PastaXmlEnvio);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (!copyXml(idArq + @"-nfe.xml", ".\\CalteNor//" + getCNPJ() + "//XmlPendente", emp.PastaValidar))
                                                                {
                                                                    copyXml(idArq + @"-nfe.xml", ".\\CalteNor//" + getCNPJ() + "//XmlPendente", emp.PastaValidar); //Caso de erro, tenta novamente.
                                                                }
                                                            }
                                                            // This wait covers both the validated-folder case
                                                            // and the PastaValidar case, whether or not the copy
                                                            // succeeded.
                                                            System.Threading.Thread.Sleep(7000);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The document is already in EmProcessamento, so
                                                        // only a new situation request is written before the
                                                        // wait.
                                                        XMLNFeUtils.criaXMLPedSituacaoNFE(emp.AmbienteCodigo.ToString(), idArq, emp.PastaXmlEnvio);
                                                        System.Threading.Thread.Sleep(7000);
                                                    }
                                                    // On the third pass the current-month path is read
                                                    // once more after the wait, so a file that appeared
                                                    // during it is still picked up before the loop ends.
                                                    if (vzs >= 2)
                                                    {
                                                        xml_autorizado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(System.DateTime.Now) + @"\" + idArq + "-procNFe.xml", Encoding.UTF8);
                                                    }
                                                }
                                            }
                                        }
                                        else if (dipr.InfCStat.Equals("110") | dipr.InfCStat.Equals("205"))
                                        {
                                            // Denied documents take their content from "-den.xml"
                                            // in the Denegados folder, with the same
                                            // previous-month fallback but no retry loop.
                                            // xml_autorizado is reused to carry this content into
                                            // the report.
                                            cStatEnviarErro = "62";
                                            xMotivoEnviarErro = "XML de NF-e Denegado";
                                            xml_autorizado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Denegados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(System.DateTime.Now) + @"\" + idArq + "-den.xml", Encoding.UTF8);
                                            if (xml_autorizado.Equals(""))
                                            {
                                                DateTime dataAtual = System.DateTime.Now;
                                                int mes = dataAtual.Month;
                                                int ano = dataAtual.Year;
                                                int mesAnterior = mes - 1;

                                                if (mesAnterior == 0)
                                                {
                                                    mesAnterior = 12;
                                                    ano--;
                                                }

                                                String str_data = ano.ToString("0000") + mesAnterior.ToString("00") + "//";
                                                xml_autorizado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Denegados.ToString() + @"\" + str_data + @"\" + idArq + "-den.xml", Encoding.UTF8);
                                            }
                                        }
                                        else
                                        {
                                            // These four InfCStat values do not reach the report
                                            // below. They end either with trataSituacaoNFe or,
                                            // when verificaDadosSituacaoNFE returns true, with the
                                            // protocol, receipt, lot and pending files passed to
                                            // apagarXml.
                                            if (dipr.InfCStat.Equals("218") | dipr.InfCStat.Equals("101") | dipr.InfCStat.Equals("135") | dipr.InfCStat.Equals("704"))
                                            {
                                                // For 218 and 704, a status message goes out only if
                                                // an idArq "-sit.xml" already exists in the return
                                                // folder.
                                                if (dipr.InfCStat.Equals("218") | dipr.InfCStat.Equals("704"))
                                                {
                                                    if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-sit.xml").Exists)
                                                    {
                                                        enviaStatusLotes(dipr.InfCStat, nRec, idArq, emp.PastaXmlRetorno + @"\" + nRec + "-pro-rec.xml", dipr.InfXMotivo);
                                                    }
                                                }

                                                // The suffix passed on is "-env-canc.xml" for 218,
                                                // 101 and 135, and "-nfe.xml" for 704.
                                                String modelo_enviar = "-env-canc.xml";
                                                if (dipr.InfCStat.Equals("704"))
                                                {
                                                    modelo_enviar = "-nfe.xml";
                                                }

                                                if (!verificaDadosSituacaoNFE(idArq, emp, modelo_enviar))
                                                {
                                                    trataSituacaoNFe(idArq, emp, modelo_enviar);
                                                }
                                                else
                                                {
                                                    apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.xml");
                                                    apagarXml(emp.PastaXmlRetorno, NumeroLoteGerado + "-rec.xml");
                                                    apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                                    apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                                                }
                                                return true;
                                            }
                                            // InfCStat 105 returns true without passing any file
                                            // to apagarXml, so the next call reads the same
                                            // protocol file again. A status message goes out only
                                            // on attempts 3 and 5. From attempt 9 on, a receipt
                                            // request is written when verificaDadosSituacaoNFE
                                            // returns false.
                                            if (dipr.InfCStat.Equals("105"))
                                            {
                                                if (numTentativas == 3 || numTentativas == 5)
                                                {
                                                    enviaStatusLotes(dipr.InfCStat, nRec, idArq, emp.PastaXmlRetorno + @"\" + nRec + "-pro-rec.xml", dipr.InfXMotivo);
                                                }
                                                if (numTentativas >= 9)
                                                {
                                                    if (!verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                                    {
                                                        string modelo = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente//" + idArq + "-nfe.xml", Encoding.UTF8));
                                                        // These two checks keep a receipt request from being
                                                        // written while one for the same nRec is still
                                                        // waiting in PastaXmlEnvio or its Temp subfolder.
                                                        FileInfo finfo_ns1 = new FileInfo(emp.PastaXmlEnvio + @"\" + nRec + "-ped-rec.xml");
                                                        FileInfo finfo_ns2 = new FileInfo(emp.PastaXmlEnvio + @"\Temp\" + nRec + "-ped-rec.xml");
                                                        if (!finfo_ns1.Exists && !finfo_ns2.Exists)
                                                        {
                                                            XMLNFeUtils.criaXMLPedRecNFe(emp.AmbienteCodigo.ToString(), nRec, emp.PastaXmlEnvio, modelo);
                                                        }
                                                    }
                                                    return true;
                                                }

                                                return true;
                                            }
                                            // Any other InfCStat is reported as rejected, with
                                            // code 14.
                                            cStatEnviarErro = "14";
                                            xMotivoEnviarErro = "XML de NF-e Rejeitado";
                                        }
                                        //Processa Enviar
                                        ProcessaResultadoNFe(idArq, cStatEnviarErro, xMotivoEnviarErro, dipr.InfCStat, dipr.InfXMotivo, dipr.nProt, "", xml_autorizado, dipr.digVal);
                                        // After the report, the pending copy and the protocol,
                                        // receipt and lot files are passed to apagarXml. With
                                        // "-num-lot.xml" gone, a later call for idArq skips lot
                                        // handling entirely.
                                        apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                                        apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.xml");
                                        apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.err");
                                        apagarXml(emp.PastaXmlRetorno, NumeroLoteGerado + "-rec.xml");
                                        apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                        return true;
                                    }

                                    //Caso o servidor esteja indisponível, envia msg de status e tenta novamente - só bloqueia o envio do arquivo, não reportando o erro.
                                    if (dipr.cStat.Equals("103") | dipr.cStat.Equals("105"))
                                    {
                                        // For cStat 103 or 105, a status goes out on every call.
                                        // Below attempt 9 the method continues to the
                                        // "-pro-rec.err" and "-rec.err" checks. From attempt 9 it
                                        // writes a receipt request under the same conditions as
                                        // above and returns true.
                                        enviaStatusLotes(dipr.cStat, nRec, idArq, emp.PastaXmlRetorno + @"\" + nRec + "-pro-rec.xml", dipr.xMotivo);
                                        if (numTentativas >= 9)
                                        {
                                            if (!verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                            {
                                                string modelo = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente//" + idArq + "-nfe.xml", Encoding.UTF8));
                                                FileInfo finfo_ns1 = new FileInfo(emp.PastaXmlEnvio + @"\" + nRec + "-ped-rec.xml");
                                                FileInfo finfo_ns2 = new FileInfo(emp.PastaXmlEnvio + @"\Temp\" + nRec + "-ped-rec.xml");
                                                if (!finfo_ns1.Exists && !finfo_ns2.Exists)
                                                {
                                                    XMLNFeUtils.criaXMLPedRecNFe(emp.AmbienteCodigo.ToString(), nRec, emp.PastaXmlEnvio, modelo);
                                                }
                                            }
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        // For any other cStat, the code comes from the protocol in
                                        // synchronous mode and from the receipt otherwise. A
                                        // non-numeric code makes Convert.ToInt32 throw; the empty
                                        // catch leaves cstat_vl at 0, which skips the terminal
                                        // check.
                                        Int32 cstat_vl = 0;
                                        string xmot_vl = "";
                                        string cstat_s = "";
                                        try
                                        {
                                            if (doc_sincrono)
                                            {
                                                cstat_vl = Convert.ToInt32(dipr.cStat);
                                                xmot_vl = dipr.xMotivo;
                                                cstat_s = dipr.cStat;
                                            }
                                            else
                                            {
                                                cstat_vl = Convert.ToInt32(di.cStat);
                                                xmot_vl = di.xMotivo;
                                                cstat_s = di.cStat;
                                            }
                                        }
                                        catch (Exception)
                                        {

                                        }
                                        if (cstat_vl != 0)
                                        {
                                            // Codes of 201 and up, or 108, 109, 111 or 112, end
                                            // the document. Code 14 is reported with the returned
                                            // code and text, and every related file is passed to
                                            // apagarXml. Example: "215" gives 215 ≥ 201 and ends
                                            // here, while "107" is below 201 and not listed, so it
                                            // falls through to the status message.
                                            if (cstat_vl >= 201 || cstat_vl == 108 || cstat_vl == 109 || cstat_vl == 111 || cstat_vl == 112)
                                            {
                                                ProcessaResultadoNFe(idArq, "14", "UTF-8 fora da base de dados", cstat_s, xmot_vl, "", "", "", "");
                                                apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.xml");
                                                apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.err");
                                                apagarXml(emp.PastaXmlRetorno, NumeroLoteGerado + "-rec.xml");
                                                apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                                apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                                                return true;
                                            }
                                        }
                                        // Codes that do not end the document are sent as a status.
                                        // Below attempt 9, a receipt request is written if none is
                                        // waiting and verificaDadosSituacaoNFE returns false.
                                        enviaStatusLotes(cstat_s, nRec, idArq, emp.PastaXmlRetorno + @"\" + nRec + "-pro-rec.xml", xmot_vl);
                                        if (numTentativas < 9)
                                        {
                                            if (!verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                            {
                                                string modelo = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente//" + idArq + "-nfe.xml", Encoding.UTF8));
                                                FileInfo finfo_ns1 = new FileInfo(emp.PastaXmlEnvio + @"\" + nRec + "-ped-rec.xml");
                                                FileInfo finfo_ns2 = new FileInfo(emp.PastaXmlEnvio + @"\Temp\" + nRec + "-ped-rec.xml");
                                                if (!finfo_ns1.Exists && !finfo_ns2.Exists)
                                                {
                                                    XMLNFeUtils.criaXMLPedRecNFe(emp.AmbienteCodigo.ToString(), nRec, emp.PastaXmlEnvio, modelo);
                                                }
                                            }
                                        }
                                    }
                                }
                                // A "-pro-rec.err" is reported with code 72 only on attempts 2 and
                                // 5, and it triggers a receipt request on attempt 6. It is passed
                                // to apagarXml on every call that sees it.
                                if (fiRecErr.Exists)
                                {
                                    if (numTentativas == 2 | numTentativas == 5)
                                    {
                                        string Erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + nRec + "-pro-rec.err");
                                        ProcessaResultadoNFe(idArq, "72", "Falha na comunicação com a SEFAZ. Aguardando retorno.", "", "", "", Erro, "", "");
                                        apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.err");
                                    }
                                    if (numTentativas == 6)
                                    {
                                        string modelo = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente//" + idArq + "-nfe.xml", Encoding.UTF8));
                                        FileInfo finfo_ns1 = new FileInfo(emp.PastaXmlEnvio + @"\" + nRec + "-ped-rec.xml");
                                        FileInfo finfo_ns2 = new FileInfo(emp.PastaXmlEnvio + @"\Temp\" + nRec + "-ped-rec.xml");
                                        if (!finfo_ns1.Exists && !finfo_ns2.Exists)
                                        {
                                            XMLNFeUtils.criaXMLPedRecNFe(emp.AmbienteCodigo.ToString(), nRec, emp.PastaXmlEnvio, modelo);
                                        }
                                    }
                                    apagarXml(emp.PastaXmlRetorno, nRec + "-pro-rec.err");
                                }
                                // Both Exists values are the ones read earlier in this call, so
                                // this check reflects the folder as it was before the deletion
                                // above. When neither file was seen, from attempt 4 a receipt
                                // request is written if none is waiting, and the receipt code is
                                // sent as a status under the lot number.
                                if (!fiRecErr.Exists && !finfo_PRec.Exists)
                                {
                                    string modelo = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente//" + idArq + "-nfe.xml", Encoding.UTF8));
                                    if (numTentativas >= 4)
                                    {
                                        FileInfo finfo_ns1 = new FileInfo(emp.PastaXmlEnvio + @"\" + nRec + "-ped-rec.xml");
                                        FileInfo finfo_ns2 = new FileInfo(emp.PastaXmlEnvio + @"\Temp\" + nRec + "-ped-rec.xml");
                                        if (!finfo_ns1.Exists && !finfo_ns2.Exists)
                                        {
                                            XMLNFeUtils.criaXMLPedRecNFe(emp.AmbienteCodigo.ToString(), nRec, emp.PastaXmlEnvio, modelo);
                                        }
                                        enviaStatusLotes(di.cStat, NumeroLoteGerado, idArq, emp.PastaXmlRetorno + @"\" + NumeroLoteGerado + "-rec.xml", "");
                                    }
                                }
                            }
                            else
                            {
                                // This handles an asynchronous receipt whose code is not 103, 104
                                // or 105. A non-numeric code is caught and leaves 0. The same code
                                // set as above ends the document with code 14; otherwise, from
                                // attempt 4 the code is sent as a status.
                                Int32 cstat_vl = 0;
                                try
                                {
                                    cstat_vl = Convert.ToInt32(di.cStat);
                                }
                                catch (Exception)
                                {

                                }
                                if (cstat_vl != 0)
                                {
                                    if (cstat_vl >= 201 || cstat_vl == 108 || cstat_vl == 109 || cstat_vl == 111 || cstat_vl == 112)
                                    {
                                        ProcessaResultadoNFe(idArq, "14", "UTF-8 fora da base de dados", di.cStat, di.xMotivo, "", "", "", "");
                                        apagarXml(emp.PastaXmlRetorno, NumeroLoteGerado + "-rec.xml");
                                        apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                        apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                                        return true;
                                    }
                                }
                                if (numTentativas >= 4)
                                {
                                    enviaStatusLotes(di.cStat, NumeroLoteGerado, idArq, emp.PastaXmlRetorno + @"\" + NumeroLoteGerado + "-rec.xml", "");
                                }
                            }
                        }
                        // Checked for both modes after the branch above, unless that branch
                        // returned. For a "-rec.err" under the lot number: attempt 1 stops early
                        // if verificaDadosSituacaoNFE returns true, and attempt 4 reports code 71.
                        // From attempt 9, trataSituacaoNFe runs and the lot files go to apagarXml.
                        FileInfo finfo_recerr = new FileInfo(emp.PastaXmlRetorno + @"\" + NumeroLoteGerado + "-rec.err");
                        if (finfo_recerr.Exists)
                        {
                            if (numTentativas == 1)
                            {
                                if (verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                {
                                    return true;
                                }
                            }
                            if (numTentativas == 4)
                            {
                                string Erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + NumeroLoteGerado + "-rec.err");
                                ProcessaResultadoNFe(idArq, "71", "Erro de comunicação com a SEFAZ. Será realizado uma nova tentativa.", "", "", "", Erro, "", "");
                            }
                            if (numTentativas >= 9)
                            {
                                trataSituacaoNFe(idArq, emp, "-nfe.xml");
                                apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                apagarXml(emp.PastaXmlRetorno, NumeroLoteGerado + "-rec.err");
                                return true;
                            }
                        }
                        else
                        {
                            // Without a "-rec.err", attempt 1 sends status "-100" with the lot
                            // number and the path of the lot file.
                            if (numTentativas == 1)
                            {
                                enviaStatusLotes("-100", NumeroLoteGerado, idArq, emp.PastaXmlRetorno + @"\" + idArq + "-num-lot.xml", "");
                            }
                        }
                        // With neither "-rec.err" nor "-rec.xml", from attempt 9 a true result
                        // from verificaDadosSituacaoNFE ends the call. Otherwise the attempt-9
                        // fallback at the end calls trataSituacaoNFe.
                        if (!finfo_recerr.Exists)
                        {
                            if (!fiRec.Exists)
                            {
                                if (numTentativas >= 9)
                                {
                                    if (verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    //Mas Primeiramente verifica se já está na tabela de NF-e emitidas. Caso positivo, não enviar a mesma novamente, pois a mesma foi autorizada.
                    if (verificaDadosSituacaoNFE(idArq, emp, "-nfe.xml"))
                    {
                        return true;
                    }
                }
                // This runs after every branch that did not return, including when there is no
                // "-num-lot.xml" at all. A "-num-lot.err" is reported as code 70 with its message,
                // the pending copy and the error file go to apagarXml, and true is returned.
                if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-num-lot.err").Exists)
                {
                    string erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArq + "-num-lot.err");
                    ProcessaResultadoNFe(idArq, "70", "Falha na comunicação com a SEFAZ. Não foi possível enviar o XML, por favor envie novamente.", "", "", "", erro, "", "");
                    apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-nfe.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.err");
                    return true;
                }
                // Final fallback from attempt 9 on: trataSituacaoNFe runs with the "-nfe.xml"
                // suffix, and true is returned.
                if (numTentativas >= 9)
                {
                    trataSituacaoNFe(idArq, emp, "-nfe.xml");
                    return true;
                }


            }
            catch (Exception e) { gravaLogs("precessaXMLNFe() -> " + e.Message); }
            // Reached when no branch above returned, or after an exception was logged.
            return false;
        }

        /// <summary>
        /// Handles one synchronously sent MDF-e, whose result files are named by idArq rather than
        /// by a lot or receipt number. Each error file is reported with code 72 and passed to
        /// apagarXml without returning, so both can be reported in one call and the protocol file
        /// is still checked. A "-pro-rec.xml" leads to a report or, for cStat 103 or 105, to false.
        /// Without it, attempt 9 and later go to trataSituacaoMDFe.
        /// </summary>
        public static Boolean precessaXMLMDFeSincrono(Empresa emp, string idArq, int numTentativas)
        {
            try
            {
                //Após enviar o XML, antes de qualquer coisa procura arquivo com erro de schema
                FileInfo finfo_mdfeerr = new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-mdfe.err");
                FileInfo finfo_procerr = new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-pro-rec.err");
                FileInfo finfo_proc = new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-pro-rec.xml");

                if (finfo_mdfeerr.Exists)
                {
                    String Erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArq + "-mdfe.err");
                    ProcessaResultadoMDFe(idArq, "72", "Falha no Schema XML", "", "", "", Erro, "", "");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-mdfe.err");
                }

                if (finfo_procerr.Exists)
                {
                    String Erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArq + "-pro-rec.err");
                    ProcessaResultadoMDFe(idArq, "72", "Falha no Schema XML", "", "", "", Erro, "", "");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-pro-rec.err");
                }

                if (finfo_proc.Exists)
                {
                    DadosInfoProcRec dipr;

                    dipr = XMLNFeUtils.retornaDadosProcMDFeSincrono(emp.PastaXmlRetorno + @"\" + idArq + "-pro-rec.xml");

                    String cStatLog = "0";
                    String motivoStatLog = "";
                    String xmlProc = "";
                    string cStatRetEvento = "";

                    // InfCStat 100 is logged as 200. The content is read only from the current
                    // folder that DiretorioSalvarComo renders, with no previous-month fallback as
                    // in the NF-e path, and whatever getConteudoArq returns is passed on.
                    if (dipr.InfCStat.Equals("100"))
                    {
                        cStatLog = "200";
                        motivoStatLog = "Autorizado o uso do MDF-e";
                        xmlProc = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(System.DateTime.Now) + @"\" + idArq + @"-procMDFe.xml", Encoding.UTF8);
                        cStatRetEvento = dipr.InfCStat;
                    }
                    else
                    {
                        // cStat 103 or 105 reports nothing and leaves the protocol file in place,
                        // so the next call reads it again.
                        if (dipr.cStat.Equals("103") | dipr.cStat.Equals("105"))
                        {
                            return false;
                        }
                        cStatLog = "299";
                        motivoStatLog = dipr.xMotivo;
                        // cStatRetEvento carries InfCStat in the authorized case and the top-level
                        // cStat otherwise, while InfXMotivo is passed as the text in both cases.
                        cStatRetEvento = dipr.cStat;
                    }

                    ProcessaResultadoMDFe(idArq, cStatLog, motivoStatLog, cStatRetEvento, dipr.InfXMotivo, dipr.nProt, "", xmlProc, dipr.digVal);
                    // The pending "-mdfe.xml" copy and the protocol file go to apagarXml. A later
                    // call therefore finds no protocol file, and only the attempt-9 fallback can
                    // act.
                    apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-mdfe.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-pro-rec.xml");
                    return true;
                }
                // Without a protocol file, attempt 9 and later hand off to trataSituacaoMDFe and
                // return true; earlier attempts fall through to false.
                if (numTentativas >= 9)
                {
                    trataSituacaoMDFe(idArq, emp, "-mdfe.xml");
                    return true;
                }
            }
            catch (Exception e) { gravaLogs("precessaXMLMDFeSincrono() -> " + e.Message); }
            return false;
        }
    }
}
