/*
 * Turns reply files left in a company's return folder into local status reports. It also starts
 * and ends the worker threads, and posts queued transaction files to a web service. A request is
 * written as a file into the send folder, the method sleeps, and then it polls the return folder
 * for a matching reply by name. Each reply is deleted once read, so the next pass does not read it
 * again. The static thread objects, the senhaToken flag, the shared web-service client and the
 * per-CNPJ Transacoes and XmlPendente folders are shared with methods of the same partial class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Web.Script.Serialization;

using System.ServiceModel;

using Unimake.Business.DFe;
using Unimake.Business.DFe.Security;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Xml;
using SyraRio.GatNfesWS;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using NFe.Components;
using NFe.Settings;
using System.Security.Cryptography.X509Certificates;


using Encoding = System.Text.Encoding;

namespace SyraRio {
    static public partial class Utils
    {
        #region Verificações de Dados

        /// <summary>
        /// Consumes a MDF-e situation reply for idNota. It first looks for the exact
        /// "&lt;idNota&gt;-sit.xml" and, if that is absent, for any reply whose key shares the
        /// first 38 digits. The reply's cStat becomes a local status, the stored processed XML is
        /// looked up, the result is reported, and the pending or queued file is handled. Returns
        /// true only when a reply was consumed. Returns false when none exists or when an exception
        /// was logged, and trataSituacaoMDFe then writes a new situation request.
        /// </summary>
        private static bool verificaDadosSituacaoMDFe(String idNota, Empresa emp, String tipoArq)
        {
            try
            {

                var fileInfo = new FileInfo(emp.PastaXmlRetorno + @"\" + idNota + "-sit.xml");

                if (fileInfo.Exists)
                {
                    DadosInfoProcRec retDados = XMLNFeUtils.retornaDadosSitMDFe(emp.PastaXmlRetorno + "\\" + idNota + "-sit.xml");

                    String statusNota = "0";
                    String descrNota = "";
                    String MensagemNota = "";
                    String xmlFinal = "";

                    if (retDados.cStat.Equals("100"))
                    {
                        statusNota = "200";
                        descrNota = "Autorizado o uso do MDF-e";

                        // Looks first under the current-date subfolder built by
                        // DiretorioSalvarComo; the code treats an empty string from getConteudoArq
                        // as not found.
                        xmlFinal = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNota + "-procMDFe.xml", System.Text.Encoding.UTF8);
                        if (xmlFinal.Equals(""))
                        {
                            // Fallback to the previous month's folder, for a document authorized
                            // before the month turned.
                            DateTime mesAno = DateTime.Now;
                            int mes = mesAno.Month;
                            int ano = mesAno.Year;


                            mes = mes - 1;
                            // In month 1, subtracting one gives 0, so the code wraps to month 12
                            // of the previous year.
                            if (mes == 0)
                            {
                                mes = 12;
                                ano = ano - 1;
                            }

                            // Builds the year-and-month folder name, zero padded: month 3 gives a
                            // two-digit "03" after the four-digit year.
                            String mesAnoSTR = ano.ToString("0000") + mes.ToString("00") + "//";

                            xmlFinal = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + mesAnoSTR + "\\" + idNota + "-procMDFe.xml", System.Text.Encoding.UTF8);
                        }
                    }
                    else if (retDados.cStat.Equals("217"))
                    {
                        // A 217 reply gets local status 299 and a wait message; further down it is
                        // the only case that re-queues the source file.
                        statusNota = "299";
                        descrNota = "Rejeição: MDF-e não consta na base de dados da SEFAZ. Reenviando...";
                        MensagemNota = "Aguarde o processamento da Nota, pois a mesma consta na Sefaz Estadual, mas não na Sefaz Nacional. Caso necessite verificar sua situação urgente, consulte a Chave de Acesso da Nota na Sefaz do seu Estado.";
                    }
                    else if (retDados.cStat.Equals("101"))
                    {
                        statusNota = "201";
                        descrNota = "Cancelamento de MDF-e homologado";
                        // Event replies (cancel and closure) look up a processed event file
                        // instead of the processed MDF-e file.
                        var caminhoXMLDownload = emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now);
                        var sequencia = retDados.nSeqEvento;
                        // Forces nSeqEvento to two characters for the file name: "1" becomes "01",
                        // "001" becomes "01", "123" becomes "23"; any other length passes through
                        // unchanged.
                        if (sequencia.Length == 1)
                        {
                            sequencia = "0" + sequencia;
                        }
                        else if (sequencia.Length == 3)
                        {
                            sequencia = sequencia.Substring(1, 2);
                        }

                        // The event file name joins idNota, tpEvento and the two-character
                        // sequence, then appends the processed-event suffix.
                        xmlFinal = XMLNFeUtils.getConteudoArq(caminhoXMLDownload + idNota + "_" + retDados.tpEvento + "_" + sequencia + "-procEventoMDFe.xml", System.Text.Encoding.UTF8);
                        if (xmlFinal.Equals(""))
                        {
                            DateTime mesAno = DateTime.Now;
                            int mes = mesAno.Month;
                            int ano = mesAno.Year;


                            mes = mes - 1;
                            if (mes == 0)
                            {
                                mes = 12;
                                ano = ano - 1;
                            }

                            String mesAnoSTR = ano.ToString("0000") + mes.ToString("00") + "//";

                            caminhoXMLDownload = emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + mesAnoSTR;

                            xmlFinal = XMLNFeUtils.getConteudoArq(caminhoXMLDownload + idNota + "_" + retDados.tpEvento + "_" + sequencia + "-procEventoMDFe.xml", System.Text.Encoding.UTF8);
                        }
                    }
                    else if (retDados.cStat.Equals("132") || retDados.cStat.Equals("609"))
                    {
                        statusNota = "213";
                        descrNota = "Encerramento de MDF-e homologado";

                        var caminhoXMLDownload = emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now);
                        var sequencia = retDados.nSeqEvento;
                        if (sequencia.Length == 1)
                        {
                            sequencia = "0" + sequencia;
                        }
                        else if (sequencia.Length == 3)
                        {
                            sequencia = sequencia.Substring(1, 2);
                        }

                        xmlFinal = XMLNFeUtils.getConteudoArq(caminhoXMLDownload + idNota + "_" + retDados.tpEvento + "_" + sequencia + "-procEventoMDFe.xml", System.Text.Encoding.UTF8);
                        if (xmlFinal.Equals(""))
                        {
                            DateTime mesAno = DateTime.Now;
                            int mes = mesAno.Month;
                            int ano = mesAno.Year;


                            mes = mes - 1;
                            if (mes == 0)
                            {
                                mes = 12;
                                ano = ano - 1;
                            }

                            String mesAnoSTR = ano.ToString("0000") + mes.ToString("00") + "//";

                            caminhoXMLDownload = emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + mesAnoSTR;

                            xmlFinal = XMLNFeUtils.getConteudoArq(caminhoXMLDownload + idNota + "_" + retDados.tpEvento + "_" + sequencia + "-procEventoMDFe.xml", System.Text.Encoding.UTF8);
                        }
                    }
                    else
                    {
                        // Any cStat not matched above is reported as rejected with 299, the same
                        // local status used for 217, so only descrNota tells the two apart.
                        statusNota = "299";
                        descrNota = "XML de MDF-e Rejeitado";
                    }



                    // Emission files report the local status and the digest value. Any other file
                    // type is reported through the event routine with the raw cStat and xMotivo
                    // instead.
                    if (tipoArq.Equals("-mdfe.xml"))
                    {
                        ProcessaResultadoMDFe(idNota, statusNota, descrNota, retDados.InfCStat, retDados.InfXMotivo, retDados.nProt, MensagemNota, xmlFinal, retDados.digVal);
                    }
                    else
                    {
                        ProcessaResultadoConsMDFeEVENT(idNota, retDados.cStat, retDados.InfXMotivo, retDados.nProt, xmlFinal, "");
                    }



                    // Only a 217 reply under tpEmis 1 copies the source file back into the send
                    // folder to be sent again. Every other outcome removes it from the pending
                    // folder.
                    if (retDados.cStat.Equals("217") && emp.tpEmis == 1)
                    {
                        copyXmlTempNfe(idNota + tipoArq, emp.PastaXmlEnvio);
                    }
                    else
                    {
                        apagarXml(@".\CalteNor//" + getCNPJ() + @"//XmlPendente", idNota + tipoArq);
                    }

                    // Removing the reply keeps the next pass from reporting the same situation
                    // twice.
                    apagarXml(emp.PastaXmlRetorno, idNota + "-sit.xml");

                    return true;
                }
                else
                {
                    // Drops the last six digits of idNota. A 44-digit id leaves a 38-digit prefix,
                    // which is compared with the first 38 digits of each return-folder file name
                    // after all non-digits are stripped.
                    var pegaChaveSit = Regex.Replace(idNota, "[0-9]{6}$", "");
                    var nomesArq = listNomeArq((emp.PastaXmlRetorno));
                    var chaveAnt = "";
                    foreach (var nomeArq in nomesArq)
                    {
                        chaveAnt = Regex.Replace(nomeArq, "[^0-9]", "");
                        // A name matches only if its digits reach 38, the prefixes are equal, and
                        // a "-sit.xml" file exists under that digit string.
                        if (chaveAnt.Length >= 38 && chaveAnt.Substring(0, 38).Equals(pegaChaveSit) && new FileInfo(emp.PastaXmlRetorno + "\\" + chaveAnt + "-sit.xml").Exists)
                        {
                            DadosInfoProcRec retDados = XMLNFeUtils.retornaDadosSitMDFe(emp.PastaXmlRetorno + "\\" + chaveAnt + "-sit.xml");

                            String statusNota = "0";
                            String descrNota = "";
                            String MensagemNota = "";
                            String xmlFinal = "";

                            // This fallback uses its own local codes (133, 96, 166, 14). It checks
                            // only the current-date folder and has no 132 or 609 branch, so those
                            // land in the rejected case.
                            if (retDados.cStat.Equals("100"))
                            {
                                statusNota = "133";
                                descrNota = "XML de MDF-e Aprovado";

                                xmlFinal = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + chaveAnt + "-procMDFe.xml", System.Text.Encoding.UTF8);

                            }
                            else if (retDados.cStat.Equals("217"))
                            {
                                statusNota = "96";
                                descrNota = "Nota não consta na SEFAZ. Reenviando...";
                                MensagemNota = "Aguarde o processamento da Nota, pois a mesma consta na Sefaz Estadual, mas não na Sefaz Nacional. Caso necessite verificar sua situação urgente, consulte a Chave de Acesso da Nota na Sefaz do seu Estado.";
                            }
                            else if (retDados.cStat.Equals("101"))
                            {
                                statusNota = "166";
                                descrNota = "Xml de Cancelamento Aprovado";
                            }
                            else
                            {
                                statusNota = "14";
                                descrNota = "XML de MDF-e Rejeitado";
                            }



                            // Reports go out under chaveAnt, the matched key, but the pending file
                            // below is still named after idNota.
                            if (tipoArq.Equals("-mdfe.xml"))
                            {
                                ProcessaResultadoMDFe(chaveAnt, statusNota, descrNota, retDados.InfCStat, retDados.InfXMotivo, retDados.nProt, MensagemNota, xmlFinal, retDados.digVal);
                            }
                            else
                            {
                                // The event report here carries InfCStat and no XML content.
                                ProcessaResultadoConsMDFeEVENT(chaveAnt, retDados.InfCStat, retDados.InfXMotivo, retDados.nProt, "", "");
                            }



                            if (retDados.cStat.Equals("217") && emp.tpEmis == 1)
                            {
                                copyXmlTempNfe(idNota + tipoArq, emp.PastaXmlEnvio);
                            }
                            else
                            {
                                apagarXml(@".\CalteNor//" + getCNPJ() + @"//XmlPendente", idNota + tipoArq);
                            }

                            // Only the matched reply is deleted, and the method returns at the
                            // first match, so other matching replies wait for a later call.
                            apagarXml(emp.PastaXmlRetorno, chaveAnt + "-sit.xml");

                            return true;
                        }
                    }
                }
            }
            catch (Exception erro)
            {
                // Any exception is logged and the method falls through to false, so the caller
                // requests the situation again.
                gravaLogs("verificaDadosSituacaoMDFE() -> " + erro.Message);
            }



            return false;

        }


        /// <summary>
        /// If verificaDadosSituacaoNFE reports no consumed reply, a situation request is written
        /// for idNota. For NF-e emission files still in the error folder, the file is first copied
        /// back into the EmProcessamento subfolder of the sent folder. Copy failures are swallowed
        /// so the request is still written.
        /// </summary>
        private static void trataSituacaoNFe(String idNota, Empresa emp, String tipoArq)
        {
            if (!verificaDadosSituacaoNFE(idNota, emp, tipoArq))
            {
                try
                {
                    if (tipoArq == "-nfe.xml")
                    {
                        if (new FileInfo(emp.PastaXmlErro + "\\" + idNota + "-nfe.xml").Exists)
                        {
                            copyXml(idNota + "-nfe.xml", emp.PastaXmlErro, emp.PastaXmlEnviado + "\\EmProcessamento");
                        }
                    }
                }
                catch (Exception)
                {
                    ;
                }
                XMLNFeUtils.criaXMLPedSituacaoNFE(emp.AmbienteCodigo.ToString(), idNota, emp.PastaXmlEnvio);

            }
        }

        /// <summary>
        /// MDF-e counterpart of trataSituacaoNFe: writes a new situation request whenever no reply
        /// could be consumed, with no error-folder step.
        /// </summary>
        private static void trataSituacaoMDFe(String idNota, Empresa emp, String tipoArq)
        {
            if (!verificaDadosSituacaoMDFe(idNota, emp, tipoArq))
            {
                XMLNFeUtils.criaXMLPedSituacaoMDFe(emp.AmbienteCodigo.ToString(), idNota, emp.PastaXmlEnvio);

            }
        }



        #endregion

        #region "Threads"



        /// <summary>
        /// Starts the three loader threads. Thread.Start throws ThreadStateException on a thread
        /// already started, so each start method here may run only once per process.
        /// </summary>
        public static void threadCarregaXML()
        {
            oThreadCarregaXML.Start();
            oThreadCarregaXMLMDFe.Start();

            oThreadCarregaXMLSEMASSINATURA.Start();
        }


        public static void ThreadVerificaXMLContigencia()
        {
            oThreadVerificaXMLContigencia.Start();
        }


        public static void threadProcessaResultadoXml()
        {
            oThreadProcessaResulXML.Start();
        }



        public static void threadProcessaPendenciaXml()
        {


            oThreadPersistXML.Start();
        }


        /// <summary>
        /// Ends the whole process with exit code 0 instead of stopping threads one by one; loops
        /// such as persistDadosXmlPendente also stop on their own when Propriedade.EncerrarApp is
        /// set.
        /// </summary>
        public static void mataThreads()
        {
            try
            {
                Environment.Exit(0);
            }
            catch (Exception erro)
            {
                gravaLogs("mataThreads() -> " + erro.Message);
            }
        }

        #endregion

        #region "Utils
        /// <summary>
        /// Scans the return folder for names matching the error-marker regex, hands each file's
        /// content, read as UTF-7, to erroArqConfiUniNFE, and deletes it. The result is always
        /// true.
        /// </summary>
        private static bool verificiaErroArqConfigUniNFe(Empresa emp)
        {
            List<String> lista_nomes_restorno = listNomeArq(emp.PastaXmlRetorno);
            foreach (string list in lista_nomes_restorno)
            {
                Regex rg = new Regex("UniNFeErro");
                if (rg.IsMatch(list))
                {
                    erroArqConfiUniNFE(XMLNFeUtils.getConteudoArq(emp.PastaXmlRetorno + "\\" + list, System.Text.Encoding.UTF7));
                    apagarXml(emp.PastaXmlRetorno, list);
                }
            }

            return true;
        }


        /// <summary>
        /// Waits for the certificate password flag senhaToken, checking it on at most two passes,
        /// since k breaks the loop after its second pass. quant is passed by ref, so the growing
        /// delay carries over between calls, and it resets to 0 once the flag is seen.
        /// </summary>
        private static bool verificaStatusToken(ref int quant)
        {
            bool status = false;
            int k = 0;
            while (true)
            {
                Thread.Sleep(2000);
                if (senhaToken)
                {
                    // Status messages are shown only after more than one earlier wait (quant > 1),
                    // so early checks stay silent.
                    if (quant > 1) ConsultaStatusToken("Senha do Certificado Digital informada. Por favor aguarde resposta do Emissor NF-e", "");
                    quant = 0;
                    status = true;
                    break;
                }
                else
                {
                    // With quant 2 the message announces 5 × 3 = 15 seconds, the sleep below lasts
                    // 5 × 2 = 10 seconds, and quant then becomes 3.
                    if (quant > 1) ConsultaStatusToken("Aguardando digitar senha do Certificado Digital.", "Por favor verificar se a senha do Certificado Digital foi informada. Será verifica o Certificado Digital novamente aproximadamente " + (5 * (quant + 1)).ToString() + " segundos.");

                    Thread.Sleep(5 * quant * 1000);
                    ++quant;
                }
                if (k == 1)
                {
                    break;
                }
                k++;
            }
            return status;
        }

        /// <summary>
        /// Asks for service status through the file exchange. A request named with the current
        /// timestamp is written to the send folder. After a pre-wait of 15 × quant seconds, the
        /// return folder is polled up to ten times, five seconds apart, for a "-sta.xml" or
        /// "-sta.err" reply. Returns true only when the reply status is 107.
        /// </summary>
        private static bool verificaStatusSefaz(Empresa emp, ref int quant, bool buscaXML)
        {
            DateTime dateTime = DateTime.Now;
            // The name follows the pattern yyyyMMdd, "T", HHmmss, so two requests in the same
            // second share a name and a reply.
            string dataFormato = dateTime.ToString("yyyyMMdd") + "T" + dateTime.ToString("HHmmss");
            XMLNFeUtils.criaXMLPedStatusSEFAZ(getCNPJ(), emp.AmbienteCodigo.ToString(), emp.tpEmis.ToString(), emp.UnidadeFederativaCodigo.ToString(), emp.PastaXmlEnvio + "\\" + dataFormato);
            // quant 0 skips the pre-wait; quant 2 waits 30 seconds before the first poll.
            Thread.Sleep(15 * quant * 1000);
            int k = 0;
            bool status = false;
            while (true)
            {
                FileInfo arqRetorno = new FileInfo(emp.PastaXmlRetorno + "\\" + dataFormato + "-sta.xml");
                FileInfo excecaoEncontrado = new FileInfo(emp.PastaXmlRetorno + "\\" + dataFormato + "-sta.err");
                Thread.Sleep(5000);

                String tempoStr = "";
                // tempoStr only feeds the message passed to ConsultaStatusSefaz; the 10 × (quant +
                // 1) figure is an estimate shown to the user, not a wait this method performs.
                if (buscaXML)
                {
                    tempoStr = "Nova consulta para Baixar XML(s) em aproximadamente " + (10 * (quant + 1)).ToString() + " segundos.";
                }
                else
                {
                    tempoStr = "Nova consulta para Processar XML(s) em aproximadamente " + (10 * (quant + 1)).ToString() + " segundos.";
                }

                //se o arquivo de retorno existir
                if (arqRetorno.Exists)
                {
                    tempoStr = "";
                    DadosConsultaSefaz retorno = XMLNFeUtils.verificaXMLPedStatusSEFAZ(emp.PastaXmlRetorno + "\\" + dataFormato);
                    // A non-numeric status makes int.Parse throw out of this method to its caller.
                    if ((int.Parse(retorno.status) == 107))
                    {
                        status = true;
                    }
                    else
                    {
                        tempoStr = retorno.motivo;
                        // Every reply other than 107 goes to rejeitaXmlCertificadoInvalido with
                        // its motivo text. The reply file is deleted in both cases before the loop
                        // ends.
                        rejeitaXmlCertificadoInvalido(emp, retorno.motivo);
                    }
                    arqRetorno.Delete();
                    break;
                }
                if (excecaoEncontrado.Exists)
                {
                    // The error text is read before the .err file is deleted, and either branch
                    // ends the polling.
                    string exceptionMessage = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + dataFormato + "-sta.err");
                    excecaoEncontrado.Delete();
                    // Only messages about certificate validity trigger rejection; other errors are
                    // shown through ConsultaStatusSefaz with status false.
                    if (exceptionMessage.Contains("Validade do certificado digital"))
                    {
                        rejeitaXmlCertificadoInvalido(emp, exceptionMessage);
                        break;
                    }
                    else
                    {
                        ConsultaStatusSefaz(status, exceptionMessage, tempoStr, false);
                    }
                    break;
                }
                else
                {
                    // After ten empty polls, about 50 seconds, quant resets to 0 and false is
                    // returned; a reply arriving later under this name is not read here.
                    if (k == 9)
                    {
                        quant = 0;
                        break;
                    }
                    k++;

                }


            }
            return status;
        }

        /// <summary>
        /// MDF-e variant of verificaStatusSefaz with its own request builder, reply parser and
        /// rejection routine. Here the reply file is deleted before its status is checked.
        /// </summary>
        private static bool verificaStatusSefazMDFe(Empresa emp, ref int quant, bool buscaXML)
        {
            DateTime dateTime = DateTime.Now;
            string dataFormato = dateTime.ToString("yyyyMMdd") + "T" + dateTime.ToString("HHmmss");
            XMLNFeUtils.criaXMLPedStatusMDFeSEFAZ(getCNPJ(), emp.AmbienteCodigo.ToString(), emp.tpEmis.ToString(), emp.UnidadeFederativaCodigo.ToString(), emp.PastaXmlEnvio + "\\" + dataFormato);
            Thread.Sleep(15 * quant * 1000);
            int k = 0;
            bool status = false;
            while (true)
            {
                FileInfo arqRetorno = new FileInfo(emp.PastaXmlRetorno + "\\" + dataFormato + "-sta.xml");
                FileInfo excecaoEncontrado = new FileInfo(emp.PastaXmlRetorno + "\\" + dataFormato + "-sta.err");
                Thread.Sleep(5000);

                String tempoStr = "";
                if (buscaXML)
                {
                    tempoStr = "Nova consulta para Baixar XML(s) MDFe em aproximadamente " + (10 * (quant + 1)).ToString() + " segundos.";
                }
                else
                {
                    tempoStr = "Nova consulta para Processar XML(s) MDFe em aproximadamente " + (10 * (quant + 1)).ToString() + " segundos.";
                }

                //se o arquivo de retorno existir
                if (arqRetorno.Exists)
                {
                    tempoStr = "";
                    DadosConsultaSefaz retorno = XMLNFeUtils.verificaXMLPedStatusSEFAZMDFe(emp.PastaXmlRetorno + "\\" + dataFormato);

                    arqRetorno.Delete();
                    if ((int.Parse(retorno.status) == 107))
                    {
                        status = true;
                        break;
                    }
                    else
                    {
                        tempoStr = retorno.motivo;
                        rejeitaXmlCertificadoInvalidoMDFe(emp, retorno.motivo);
                    }
                    break;
                }
                if (excecaoEncontrado.Exists)
                {
                    string exceptionMessage = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + dataFormato + "-sta.err");
                    excecaoEncontrado.Delete();
                    if (exceptionMessage.Contains("Validade do certificado digital"))
                    {
                        rejeitaXmlCertificadoInvalidoMDFe(emp, exceptionMessage);
                        break;
                    }
                    else
                    {
                        ConsultaStatusSefaz(status, exceptionMessage, tempoStr, false);
                    }
                    break;
                }
                else
                {
                    if (k == 9)
                    {
                        quant = 0;
                        break;
                    }
                    k++;

                }


            }
            return status;
        }


        /// <summary>
        /// Recovery for a transaction stuck in the queue. If transacao.err.xml exists and opens as
        /// "DadosNFe", its data is posted as JSON through updateNfe, and the file is deleted on
        /// success before true is returned. Any other state, or a failed post, leaves the file and
        /// returns false. With no err file, the stuck file's content and the pending count go to
        /// xmlGarradosTransacao.
        /// </summary>
        static private Boolean criaXmlTransacaoErr(String nomeArqGarrado, int qtd_agarrdo)
        {
            if (new FileInfo(@".\CalteNor//" + getCNPJ() + @"//Transacoes//transacao.err.xml").Exists)
            {
                XmlTransacaoManager oXmlTransacaoManager = new XmlTransacaoManager("transacao.err.xml");
                String estadoXML = oXmlTransacaoManager.open();
                String processo = "";

                switch (estadoXML)
                {
                    case "DadosNFe":
                        {
                            DadosNFe dados = oXmlTransacaoManager.getDadosNFe();


                            // The payload keys match the main loop's, except the XML goes under
                            // "xmlAssinado" instead of "xml".
                            Hashtable ht = new Hashtable();
                            processo = dados.processo;
                            //Dados na Nota
                            ht.Add("chaveAcesso", dados.chaveAcesso);
                            ht.Add("situacao", dados.situacao);
                            ht.Add("motivo", dados.motivo);
                            ht.Add("protocolo", dados.protocolo);
                            ht.Add("status", dados.status);
                            ht.Add("descricaoCompleta", dados.descricaoCompleta);
                            ht.Add("idEmpresa", dados.idEmpresa);
                            ht.Add("xmlAssinado", dados.xml);
                            ht.Add("digVal", dados.digVal);


                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            StringBuilder sb = new StringBuilder();
                            serializer.Serialize(ht, sb);

                            // updateWebService runs before the status check and again before the
                            // post, so each call uses a freshly prepared shared client.
                            updateWebService();
                            if (oSyraRioWS.getStatus())
                            {
                                updateWebService();
                                if (oSyraRioWS.updateNfe(processo, sb.ToString()))
                                {
                                    Thread.Sleep(5000);
                                    apagarXml(@".\CalteNor//" + getCNPJ() + @"//Transacoes", "transacao.err.xml");
                                    return true;
                                }
                            }
                            break;
                        }
                }
            }
             else
            {
                xmlGarradosTransacao(XMLNFeUtils.getConteudoArq(nomeArqGarrado, System.Text.Encoding.UTF8), qtd_agarrdo);
            }
            return false;
        }

        /// <summary>
        /// Body of the persistence thread. After a 100-second start delay it loops until
        /// Propriedade.EncerrarApp is set, posting each queued file in the Transacoes folder as
        /// JSON whenever a server address is configured. A failed post stops the pass, so later
        /// files wait behind it. contadorErro counts failed posts and exceptions since the last
        /// success and drives both the recovery step and the sleep.
        /// </summary>
        static private void persistDadosXmlPendente(object oParam)
        {
            try
            {
                Thread.Sleep(100000);
            }
            catch (Exception)
            {
            }

            int totalNotasPendentes = 0;
            String nomeArqGarrado = "";
            int contadorErro = 0;
            while (true)
            {

                if (Propriedade.EncerrarApp)
                {
                    break;
                }
                if (!getOpcoesLocais().enderecoServidor.Equals(""))
                {
                    try
                    {
                        // After 19 failures, the file remembered in nomeArqGarrado goes to
                        // criaXmlTransacaoErr, and the count restarts from zero whatever that
                        // returns.
                        if (contadorErro >= 19)
                        {
                            criaXmlTransacaoErr(nomeArqGarrado, totalNotasPendentes);
                            contadorErro = 0;
                        }
                        //busca arquivos
                        List<String> lista_Arq = listNomeArq(@".\CalteNor//" + getCNPJ() + @"//Transacoes");

                        //ordena Lista de arquivos pela sequencia
                        lista_Arq.Sort();
                        totalNotasPendentes = lista_Arq.Count;

                        foreach (String nomeArq in lista_Arq)
                        {

                            XmlTransacaoManager oXmlTransacaoManager = new XmlTransacaoManager(nomeArq);

                            // An empty transaction file is deleted and the pass ends; the
                            // remaining files are handled on the next pass.
                            if (oXmlTransacaoManager.size() == 0)
                            {
                                apagarXml(@".\CalteNor//" + getCNPJ() + @"//Transacoes", nomeArq);
                                break;
                            }
                            else
                            {
                                String estadoXML = oXmlTransacaoManager.open();
                                String processo = "";
                                Hashtable ht;

                                if (estadoXML.Equals("DadosNFe"))
                                {
                                    DadosNFe dados = oXmlTransacaoManager.getDadosNFe();

                                    ht = new Hashtable();
                                    processo = dados.processo;
                                    //Dados na Nota
                                    ht.Add("chaveAcesso", dados.chaveAcesso);
                                    ht.Add("situacao", dados.situacao);
                                    ht.Add("motivo", dados.motivo);
                                    ht.Add("protocolo", dados.protocolo);
                                    ht.Add("status", dados.status);
                                    ht.Add("descricaoCompleta", dados.descricaoCompleta);
                                    ht.Add("idEmpresa", dados.idEmpresa);
                                    ht.Add("xml", dados.xml);
                                    ht.Add("digVal", dados.digVal);
                                }
                                else if (estadoXML.Equals("DadosConfirmaNFe"))
                                {
                                    DadosConfirmaNFe dados = oXmlTransacaoManager.getDadosConfirmaNFe();

                                    ht = new Hashtable();
                                    processo = dados.processo;
                                    //Dados na Nota
                                    ht.Add("chaveAcesso", dados.chaveAcesso);
                                    ht.Add("idEmpresa", dados.idEmpresa);

                                    String descricaoCompleta = "";
                                    String nomeMaquina = System.Environment.MachineName;

                                    // The confirmation payload's description names the local
                                    // machine.
                                    descricaoCompleta = "Emissor Local " + nomeMaquina + " - Versão 8.0";
                                    ht.Add("descricaoCompleta", descricaoCompleta);
                                }
                                else
                                {
                                    Thread.Sleep(5000);
                                    apagarXml(@".\CalteNor//" + getCNPJ() + @"//Transacoes", nomeArq);
                                    break;
                                }

                                JavaScriptSerializer serializer = new JavaScriptSerializer();
                                StringBuilder sb = new StringBuilder();
                                serializer.Serialize(ht, sb);

                                updateWebService();
                                if (oSyraRioWS.getStatus())
                                {
                                    updateWebService();

                                    // The file is logged before and after the post, so the log
                                    // shows which sends were confirmed.
                                    gravaLogsXML("XML ENVIADO", @".\CalteNor//" + getCNPJ() + @"//Transacoes//" + nomeArq);

                                    if (oSyraRioWS.updateNfe(processo, sb.ToString()))
                                    {
                                        gravaLogsXML("XML CONFIRMADO", @".\CalteNor//" + getCNPJ() + @"//Transacoes//" + nomeArq);
                                        apagarXml(@".\CalteNor//" + getCNPJ() + @"//Transacoes", nomeArq);
                                        contadorErro = 0;
                                        nomeArqGarrado = "";
                                    }
                                    else
                                    {
                                        // On a refused post, the file path is kept for the
                                        // recovery step and the pass stops, so the same file is
                                        // retried first next time.
                                        contadorErro++;
                                        nomeArqGarrado = @".\CalteNor//" + getCNPJ() + @"//Transacoes//" + nomeArq;
                                        break;
                                    }
                                }

                            }
                        }
                    }
                    catch (Exception erro)
                    {
                        gravaLogs("persistDadosXmlPendente() -> " + erro.Message);
                        Thread.Sleep(5000);
                        // Exceptions count as failures too, after a five-second pause.
                        contadorErro++;
                    }
                }
                // The loop sleeps timeEnviaXml seconds only when the queue is empty or a failure
                // is pending; otherwise it starts the next pass at once. A non-numeric setting is
                // logged and ends the thread loop.
                if (listNomeArq(@".\CalteNor//" + getCNPJ() + @"//Transacoes").Count == 0 || contadorErro > 0)
                {
                    try
                    {
                        Thread.Sleep(int.Parse(getOpcoesLocais().timeEnviaXml) * 1000);
                    }
                    catch (Exception erro)
                    {
                        gravaLogs("persistDadosXmlPendente() -> " + erro.Message);
                        break;
                    }

                }
                //limpa variaveis de memoria nao utilizadas
                GC.Collect();

            }

        }

        /// <summary>
        /// Counts entries exactly equal to conteudo, with a null list counting as 0; for ["a", "b",
        /// "a"] and "a" the result is 2.
        /// </summary>
        private static int qtdItensLIst(List<string> list_notas_qtd, String conteudo)
        {
            int cont = 0;
            if (list_notas_qtd != null)
            {
                foreach (string item in list_notas_qtd)
                {
                    if (item.Equals(conteudo)) ++cont;
                }
            }
            return cont;
        }

        #endregion

    }
}
