/*
 * Runs two polling loops that move tax-document XML between a server queue, a local pending folder
 * and the company's send folder, plus two helpers that reject whatever is queued on the server.
 * carregaXMLMDFE checks the web service, the certificate token and the Sefaz status, then pulls
 * MDFe XMLs from the server into the XmlPendente folder under the CNPJ directory and confirms
 * receipt. processaResultadoXml scans that same folder, hands each file to a processor chosen by
 * its name suffix, and re-copies and re-reports files after enough error-free passes. The two
 * loops share the existeXmlNfeMdfeProcessando and existeXmlSemAssinaturaProcessando flags, which
 * cut processaResultadoXml's idle wait short when work is pending. Each loop waits on start, stops
 * when Propriedade.EncerrarApp is set, and restarts from its inicio label after an unexpected
 * exception.
 */
using SyraRio.GatNfesWS;
using SyraRio.Forms;
using NFe.Components;
using NFe.Settings;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.ServiceModel;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace SyraRio
{
    public static partial class Utils
    {
        /// <summary>
        /// Método responsável em processar o resultado (xml de resposta da Sefaz)
        /// e passar para o Emissor de NFe o resultado da transmissão.
        /// </summary>
        static void processaResultadoXml(object param)
        {
        // Restart point for the outer catch; jumping here re-creates the counters below and
        // repeats the initial delay, so a restart drops all retry state.
        inicio:
            int ercNFe = 0;
            // Plays the same 0 to 9 role as ercNFe, but for the MDFe branches, and is passed to
            // precessaXMLMDFeSincrono.
            int ercNFCe = 0;
            // Only ever passed by ref to processaConsNFeDest, so that method keeps its own count
            // across passes; this method does not change it itself.
            int ercNFDest = 0;

            try
            {
                // Initial 85-second delay before the first scan; an interruption during it is
                // swallowed so the loop still starts.
                Thread.Sleep(85000);
            }
            catch (Exception) { }

            try
            {
                Empresa emp = null;

                // Grows by one on each SemAssinatura round in which any revalidation call returned
                // false, resets to 0 when every call returned true, and is handed to
                // revalidarXmlsSemAssinatura on the next round.
                int ercAssinaturaErrada = 0;

                // Holds NFe ids, one entry added each time a still-pending NFe is seen while
                // ercNFe is 9, so the count qtdItensLIst returns for an id rises by one per resend
                // cycle. Entries for an id are removed once its pending file is gone, and the
                // whole list is cleared when XmlPendente is empty.
                List<String> listFileNFeNaoEncontrado = new List<String>();

                // One scan of the pending folder per iteration, followed by a wait of at most 25
                // seconds.
                while (true)
                {
                    // The normal exit, checked once per iteration, so shutdown can wait for the
                    // current pass and its sleep to finish.
                    if (Propriedade.EncerrarApp)
                        break;

                    // With no server address configured nothing is scanned, but the loop still
                    // sleeps and checks again.
                    if (!getOpcoesLocais().enderecoServidor.Equals(""))
                    {
                        // The company settings are looked up again on every pass, so configuration
                        // changes take effect on the next scan.
                        emp = Empresas.FindConfEmpresa(getCNPJ(), TipoAplicativo.Todos);
                        if ((emp != null) && (!emp.PastaXmlEnvio.Equals("")))
                        {
                            verificiaErroArqConfigUniNFe(emp);
                            
                            // The path is relative to the process working directory; Windows
                            // accepts the mixed backslash and forward-slash separators.
                            List<String> strFileNfe = listNomeArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente");

                            // Becomes true when any NFe-family processor in this pass returns
                            // true, and the if (!erroServico) guards keep it true for the rest of
                            // the pass.
                            bool erroServico = false;

                            // Same sticky flag for the three MDFe-family processors, kept apart so
                            // an MDFe failure does not hold back NFe resends and vice versa.
                            bool erroServicoMDFe = false;

                            // Cleared each pass and set again only while files are pending;
                            // carregaXMLMDFE also sets it, and the wait at the end of the loop
                            // reads it.
                            existeXmlNfeMdfeProcessando = false;
                            if (strFileNfe.Count > 0)
                            {
                                existeXmlNfeMdfeProcessando = true;

                                // While offline the pending files stay where they are and neither
                                // counter changes for this pass.
                                if (IsConnected())
                                {
                                    foreach (String nomeArqPend in strFileNfe)
                                    {
                                        FileInfo IFile = new FileInfo(".\\CalteNor//" + getCNPJ() + "//XmlPendente//" + nomeArqPend);
                                        DateTime data = IFile.LastWriteTime;

                                        DateTime now = DateTime.Now;
                                        // Six-second settle window: a file still being written is
                                        // left for a later pass. Example: written at 10:00:00 and
                                        // checked at 10:00:04, now is before 10:00:06, so the file
                                        // goes to the else branch, which marks both families as
                                        // errored.
                                        data = data.AddSeconds(6);

                                        bool resultTeste = false;

                                        if (DateTime.Compare(now, data) > 0)
                                        {
                                            // These patterns are unanchored and their dot matches
                                            // any character, so a pattern counts as matched
                                            // anywhere in the name; the first matching branch
                                            // wins, and a name matching none is not processed but
                                            // still reaches the resend checks below.
                                            if ((new Regex(@"-env-canc.xml")).IsMatch(nomeArqPend))
                                            {
                                                // A true return from any processor is treated as a
                                                // service error for its family.
                                                resultTeste = processaXMLPedCan(emp, trataChaveAcessoXml(nomeArqPend));
                                                if (!erroServico)
                                                    erroServico = resultTeste;
                                            }
                                            else if ((new Regex(@"-ped-inu.xml")).IsMatch(nomeArqPend))
                                            {
                                                resultTeste = processaXMLPeInut(emp, trataChaveAcessoXml(nomeArqPend));
                                                if (!erroServico)
                                                    erroServico = resultTeste;
                                            }
                                            else if ((new Regex(@"-nfe.xml")).IsMatch(nomeArqPend))
                                            {
                                                // qtd is the number of earlier resend cycles
                                                // recorded for this id, and the processor receives
                                                // it together with ercNFe.
                                                String idArq_aux = trataChaveAcessoXml(nomeArqPend);
                                                int qtd = qtdItensLIst(listFileNFeNaoEncontrado, idArq_aux);
                                                // The synchronous path is the default; only when
                                                // verificaNotaNFe returns true does the company's
                                                // IndSinc choose between the two processors.
                                                bool isSincrono = true;

                                                //verifica se a consulta é sincrona
                                                if (verificaNotaNFe(idArq_aux))
                                                    isSincrono = emp.IndSinc;

                                                if (isSincrono)
                                                    resultTeste = precessaXMLNFeSincrono(emp, idArq_aux, ercNFe, qtd);
                                                else
                                                    resultTeste = precessaXMLNFe(emp, idArq_aux, ercNFe, qtd);

                                                if (!erroServico)
                                                    erroServico = resultTeste;

                                                // ercNFe never goes above 9, so this is true only on
                                                // the resend pass, and it adds one more entry for
                                                // this id.
                                                if (ercNFe >= 9)
                                                    listFileNFeNaoEncontrado.Add(idArq_aux);

                                                //Quando apagar o XML em processo, apagar da lista de arquivos com erros
                                                if (!new FileInfo(".\\CalteNor//" + getCNPJ() + "//XmlPendente//" + nomeArqPend).Exists)
                                                    listFileNFeNaoEncontrado.RemoveAll(x => x.Equals(idArq_aux));
                                            }
                                            else if ((new Regex(@"-env-cce.xml")).IsMatch(nomeArqPend))
                                            {
                                                // CCE and manifestation processors get the raw file
                                                // name rather than the id derived by
                                                // trataChaveAcessoXml.
                                                resultTeste = processaXMLCCE(emp, nomeArqPend);
                                                if (!erroServico)
                                                    erroServico = resultTeste;
                                            }
                                            else if ((new Regex(@"-env-manif.xml")).IsMatch(nomeArqPend))
                                            {
                                                resultTeste = processaXMLManif(emp, nomeArqPend);
                                                if (!erroServico)
                                                    erroServico = resultTeste;
                                            }
                                            else if ((new Regex(@"-con-dist-dfe.xml")).IsMatch(nomeArqPend))
                                            {
                                                // Passed by ref, so the processor can update the
                                                // counter that persists across passes.
                                                resultTeste = processaConsNFeDest(emp, trataChaveAcessoXml(nomeArqPend), ref ercNFDest);
                                                if (!erroServico)
                                                    erroServico = resultTeste;
                                            }
                                            else if ((new Regex(@"-nfe-down.xml")).IsMatch(nomeArqPend))
                                            {
                                                // The download processor also receives the raw file
                                                // name.
                                                resultTeste = processaDownloadNFe(emp, nomeArqPend);
                                                if (!erroServico)
                                                    erroServico = resultTeste;
                                            }
                                            else if ((new Regex(@"-mdfe.xml")).IsMatch(nomeArqPend))
                                            {
                                                // Receives ercNFCe instead of ercNFe and reports
                                                // into erroServicoMDFe.
                                                resultTeste = precessaXMLMDFeSincrono(emp, trataChaveAcessoXml(nomeArqPend), ercNFCe);
                                                if (!erroServicoMDFe)
                                                    erroServicoMDFe = resultTeste;
                                            }
                                            else if ((new Regex(@"-ped-cons-mdfe-naoenc.xml")).IsMatch(nomeArqPend))
                                            {
                                                resultTeste = processaConsMDFeNaoEncerrado(emp, trataChaveAcessoXml(nomeArqPend));
                                                if (!erroServicoMDFe)
                                                    erroServicoMDFe = resultTeste;
                                            }
                                            else if ((new Regex(@"-ped-eve.xml")).IsMatch(nomeArqPend))
                                            {
                                                resultTeste = processaConsMDFeEVENT(emp, trataChaveAcessoXml(nomeArqPend));
                                                if (!erroServicoMDFe)
                                                    erroServicoMDFe = resultTeste;
                                            }

                                            // Resend block for the NFe family: it runs on the pass
                                            // where ercNFe is 9, but only while no earlier file in
                                            // this pass has set erroServico, so one failure stops
                                            // resends for every later file in the same pass. The
                                            // file is copied to PastaXmlEnvio first, and a status
                                            // is reported only if the copy succeeds; -nfe.xml and
                                            // unmatched names are copied but get no status call
                                            // here.
                                            if ((ercNFe >= 9) && (!erroServico))
                                            {
                                                // Computed for every name, although only some
                                                // branches below use it.
                                                String ID_ = trataChaveAcessoXml(nomeArqPend);
                                                if (copyXmlTempNfe(nomeArqPend, emp.PastaXmlEnvio))
                                                {
                                                    if ((new Regex(@"-env-cce.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        // For CCE the id is taken with trataChavePadrao and
                                                        // a digits-hyphen-one-or-two-digits pattern instead
                                                        // of trataChaveAcessoXml.
                                                        statusReenvioXML((int)tpStatusReenvio.CCE, trataChavePadrao(nomeArqPend, @"[0-9]*[-][0-9]{1,2}"));
                                                    }
                                                    else if ((new Regex(@"-env-canc.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        statusReenvioXML((int)tpStatusReenvio.Cancelamento, ID_);
                                                    }
                                                    else if ((new Regex(@"-ped-inu.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        statusReenvioXML((int)tpStatusReenvio.Inutilizacao, ID_);
                                                    }
                                                    else if ((new Regex(@"-env-manif.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        statusReenvioXML((int)tpStatusReenvio.Manifestacao, ID_);
                                                    }

                                                    else if ((new Regex(@"-nfe-down.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        // The id is the text before the first hyphen; for
                                                        // example "123-nfe-down.xml" gives "123".
                                                        // Regex.Split returns at least one element, so the
                                                        // length check holds.
                                                        String[] strId = Regex.Split(nomeArqPend, @"-");
                                                        if (strId.Length > 0)
                                                            statusReenvioXML((int)tpStatusReenvio.DownloadNFe, strId[0]);
                                                    }
                                                    else if ((new Regex(@"-con-dist-dfe.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        statusReenvioXML((int)tpStatusReenvio.DistribuicaoDFe, ID_);
                                                    }
                                                }
                                            }

                                            // Matching resend block for the MDFe family, gated by
                                            // ercNFCe and erroServicoMDFe.
                                            if ((ercNFCe >= 9) && (!erroServicoMDFe))
                                            {
                                                if (copyXmlTempNfe(nomeArqPend, emp.PastaXmlEnvio))
                                                {
                                                    if ((new Regex(@"-mdfe.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        statusReenvioXML((int)tpStatusReenvio.MDFe, trataChaveAcessoXml(nomeArqPend));
                                                    }
                                                    else if ((new Regex(@"-ped-cons-mdfe-naoenc.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        statusReenvioXML((int)tpStatusReenvio.MDFeNaoEncerrado, trataChaveAcessoXml(nomeArqPend));
                                                    }
                                                    else if ((new Regex(@"-ped-eve.xml")).IsMatch(nomeArqPend))
                                                    {
                                                        statusReenvioXML((int)tpStatusReenvio.EventoMDFe, trataChaveAcessoXml(nomeArqPend));
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A file that is too recent counts as an error for
                                            // both families, which resets both counters to 0 at
                                            // the end of the pass.
                                            erroServico = true;
                                            erroServicoMDFe = true;
                                        }
                                    }

                                    // Counter cycle: nine clean passes take ercNFe from 0 to 9,
                                    // the tenth runs the resend block, and because 9 < 9 fails the
                                    // counter then drops back to 0. Any pass with erroServico set
                                    // also resets it to 0.
                                    if (!erroServico && ercNFe < 9)
                                        ercNFe++;
                                    else
                                        ercNFe = 0;

                                    // Same cycle for the MDFe family.
                                    if (!erroServicoMDFe && ercNFCe < 9)
                                        ercNFCe++;
                                    else
                                        ercNFCe = 0;
                                }
                            }
                            else
                            {
                                // When XmlPendente is empty, this pass works on the SemAssinatura
                                // folder instead.
                                List<String> strFileNfeSemAssinatura = listNomeArq(".\\CalteNor//" + getCNPJ() + "//SemAssinatura");
                                // Shared flag: while unsigned files remain, the idle wait below
                                // ends after its first five-second slice.
                                existeXmlSemAssinaturaProcessando = false;
                                if (strFileNfeSemAssinatura.Count > 0)
                                {
                                    existeXmlSemAssinaturaProcessando = true;
                                    // Starts true, and any false return from
                                    // revalidarXmlsSemAssinatura flips it to false for the round.
                                    bool erroRevalidarAssinatura = true;
                                    foreach (String nomeArqPend in strFileNfeSemAssinatura)
                                    {
                                        if (!revalidarXmlsSemAssinatura(trataChaveAcessoXml(nomeArqPend), ercAssinaturaErrada))
                                            erroRevalidarAssinatura = false;
                                        // A one-second pause between files, so each revalidation
                                        // call is spaced out.
                                        Thread.Sleep(1000);
                                    }
                                    if (!erroRevalidarAssinatura)
                                    {
                                        ercAssinaturaErrada++;
                                    }
                                    else
                                    {
                                        ercAssinaturaErrada = 0;
                                    }
                                }

                                try
                                {
                                    // With nothing pending, the NFe resend history is dropped, so
                                    // the qtd counts start again from zero for the next notes.
                                    listFileNFeNaoEncontrado.Clear();
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                    try
                    {
                        // Waits up to 5 × 5 = 25 seconds, ending after any five-second slice if
                        // either shared flag is set; with work pending the folder is rescanned
                        // about every 5 seconds.
                        for (int i = 0; i < 05; i++)
                        {
                            Thread.Sleep(5000);
                            if (existeXmlNfeMdfeProcessando || existeXmlSemAssinaturaProcessando)
                                break;
                        }
                    }
                    catch (Exception error)
                    {
                        // An exception while sleeping ends this thread for good, unlike the outer
                        // catch, which restarts the loop.
                        gravaLogs("processaResultadoXml() -> " + error.Message);
                        return;
                    }
                }

            }
            catch (Exception error)
            {
                // Any other exception is logged, a collection is forced, and after one second the
                // method restarts from inicio, repeating the 85-second delay with fresh counters
                // and an empty list.
                gravaLogs("processaResultadoXml() -> " + error.Message);

                GC.Collect();
                Thread.Sleep(1000);
                goto inicio;
            }
        }

        #region MDFe

        /// <summary>
        /// Método responsável em carregar os XML e enviar os resultados para o emissor
        /// </summary>
        static void carregaXMLMDFE(object param)
        {
        // Restart point for all three catch handlers; the counters below are re-created on each
        // restart.
        inicio:
            try
            {
                // Initial two-minute delay before the first server poll; an interruption during it
                // is ignored.
                Thread.Sleep(120000);
            }
            catch (Exception) { }

            try
            {
                Empresa emp = null;

                // Counts consecutive rounds in which the signing or token check failed. It rises
                // only while it is 18 or less, so it stops at 19, is passed by ref to
                // verificaStatusSefazMDFe, and returns to 0 after a successful round or a round
                // with no certificate.
                int ercEnvioXml = 0;
                // Passed by ref to verificaStatusToken and also raised on failed rounds up to 19;
                // at 5 or more the user is told to remove and reinsert the certificate.
                int ercAssinaturaErradaMDFE = 0;
                while (true)
                {
                    if (Propriedade.EncerrarApp)
                        break;

                    if (!getOpcoesLocais().enderecoServidor.Equals(""))
                    {
                        emp = Empresas.FindConfEmpresa(getCNPJ(), TipoAplicativo.Todos);
                        if ((emp != null) && (!emp.PastaXmlEnvio.Equals("")))
                        {
                            // Both flags must end the round true for server files to be
                            // downloaded; any other combination takes the failure branch.
                            bool resultXmlAssinado = false;
                            bool resultTokenOk = false;
                            // The web service is refreshed before the version and connection
                            // checks and again after the restart check, and files are fetched only
                            // when connected and verificaVersaoLink reports a valid version.
                            updateWebService();
                            DadosVersao verLink = verificaVersaoLink();
                            if (IsConnected() && verLink.valido)
                            {
                                // When reiniciarEmissor returns true, worker threads are stopped
                                // through mataThreads and the application is asked to exit.
                                if (reiniciarEmissor())
                                {
                                    mataThreads();
                                    Application.Exit();
                                }
                                updateWebService();

                                // The web service decides whether any MDFe XML is waiting; if not,
                                // only the local limpa.xml check in the else branch runs.
                                if (oSyraRioWS.verificaXmlPastaMDFe())
                                {
                                    //teste de token válido para assinar o XML - Obrigatório o uso do token
                                    if (!emp.Certificado.Equals("") || !emp.CertificadoArquivo.Equals(""))
                                    {
                                        // The token status is checked on every round in which a
                                        // certificate or certificate file is configured.
                                        resultTokenOk = verificaStatusToken(ref ercAssinaturaErradaMDFE);
                                        // When tpEmis is 6 the Sefaz status check is skipped and
                                        // signing is taken as ready.
                                        if (emp.tpEmis == 6)
                                        {
                                            resultXmlAssinado = true;
                                        }
                                        else
                                        {
                                            resultXmlAssinado = verificaStatusSefazMDFe(emp, ref ercEnvioXml, true);
                                        }

                                        // Shown when the Sefaz side is ready but the token check
                                        // failed.
                                        if (resultXmlAssinado && !resultTokenOk)
                                            ConsultaStatusToken("Senha do Certificado Digital informada. Por favor aguarde resposta do Emissor NF-e", "");

                                        if (ercAssinaturaErradaMDFE >= 5)
                                            ConsultaStatusToken("A senha ainda não foi digitada ou o Certificado Digital não está respondendo. Remova o Certificado Digital e reinicie o computador. Assim que for reiniciado, insira o Token novamente e abra o Emissor NF-e.", "");

                                    }
                                    else
                                    {
                                        // With no certificate configured: notify, wait 40 seconds,
                                        // reset ercEnvioXml and reject every queued MDFe on the
                                        // server with the given reason. resultTokenOk stays false
                                        // here, so the failure branch then raises ercEnvioXml from
                                        // 0 to 1 and the limpa.xml check runs on every such round.
                                        SemTokenConfigurado();
                                        resultXmlAssinado = false;
                                        Thread.Sleep(40000);
                                        ercEnvioXml = 0;
                                        rejeitaXmlCertificadoInvalidoMDFe(emp, "O Certificado Digital não foi indicado. É necessário configura-lo para assinar a(s) Nota(s). No Emissor NF-e, acesse o menu Configurações (ícone de engrenagem), selecione o nome da Empresa, a aba Certificado Digital e clique no botão de credencial (ícone de cartão).");
                                    }

                                    // The round fails if either the signing check or the token
                                    // check fails.
                                    if ((!resultXmlAssinado) || (!resultTokenOk))
                                    {
                                        if (ercEnvioXml <= 18)
                                            ercEnvioXml++;

                                        if (ercAssinaturaErradaMDFE <= 18)
                                            ercAssinaturaErradaMDFE++;

                                        // The cleanup check runs only on the first and tenth
                                        // consecutive failed rounds. Example: failures 1 through
                                        // 19 trigger it at counts 1 and 10, after which the
                                        // counter stays at 19 and it does not run again until a
                                        // reset.
                                        if ((ercEnvioXml == 1) || (ercEnvioXml == 10))
                                        {
                                            try
                                            {
                                                // In failed rounds only limpa.xml entries are acted
                                                // on; other queued XMLs stay on the server.
                                                List<dadosXmlNfe> retArqXmlNFe = preencheListXmlNfe(GetXmlsMDFe());

                                                foreach (dadosXmlNfe arqXmlNFe in retArqXmlNFe)
                                                {
                                                    if ((new Regex(@"limpa.xml")).IsMatch(arqXmlNFe.nomeArq))
                                                    {
                                                        // Cleanup sequence: show the start message, paint
                                                        // the form once and run limpando on this thread,
                                                        // delete limpa.xml from the server, then show the
                                                        // finished message.
                                                        xmlLimpaEmissor("Otimizando Emissor Online...", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.<br> Esse processo pode levar alguns minutos. Por favor aguarde...");

                                                        FrmLimpandoTudo frm = new FrmLimpandoTudo();
                                                        frm.Show();
                                                        frm.Update();
                                                        frm.limpando();
                                                        frm.Close();

                                                        apagarXmlServidor(arqXmlNFe.nomeArq);
                                                        xmlLimpaEmissor("Emissor Online otimizado com sucesso.", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.");
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                        }
                                    }
                                    else
                                    {
                                        // A successful round resets both failure counters before
                                        // the queue is downloaded.
                                        ercEnvioXml = 0;
                                        ercAssinaturaErradaMDFE = 0;

                                        List<dadosXmlNfe> retArqXmlNFe = preencheListXmlNfe(GetXmlsMDFe());

                                        // Setting the shared flag ends processaResultadoXml's idle
                                        // wait early, so the new pending files are picked up
                                        // within about five seconds.
                                        if (retArqXmlNFe.Count > 0)
                                            existeXmlNfeMdfeProcessando = true;
                                        foreach (dadosXmlNfe arqXmlNFe in retArqXmlNFe)
                                        {
                                            bool resultLimpaEmissor = false;

                                            // limpa.xml is treated as a cleanup request and is
                                            // never copied into the pending folder.
                                            if ((new Regex(@"limpa.xml")).IsMatch(arqXmlNFe.nomeArq))
                                            {
                                                xmlLimpaEmissor("Otimizando Emissor Online...", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.<br> Esse processo pode levar alguns minutos. Por favor aguarde...");

                                                FrmLimpandoTudo frm = new FrmLimpandoTudo();
                                                frm.Show();
                                                frm.Update();
                                                frm.limpando();
                                                frm.Close();

                                                apagarXmlServidor(arqXmlNFe.nomeArq);
                                                resultLimpaEmissor = true;

                                                xmlLimpaEmissor("Emissor Online otimizado com sucesso.", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.");
                                            }

                                            if (!resultLimpaEmissor)
                                            {
                                                // Order matters: copy locally into XmlPendente,
                                                // delete the server copy, and only then copy to
                                                // PastaXmlEnvio and confirm receipt. If the server
                                                // deletion fails or throws, the local copy is
                                                // removed, so the file stays on the server to be
                                                // fetched in a later round.
                                                if (copiaTempXml(arqXmlNFe.arquivo, arqXmlNFe.nomeArq, "XmlPendente"))
                                                {
                                                    try
                                                    {
                                                        if (apagarXmlMDFeServidor(arqXmlNFe.nomeArq))
                                                        {
                                                            if (copyXmlTempNfe(arqXmlNFe.nomeArq, emp.PastaXmlEnvio))
                                                            {
                                                                // Receipt is confirmed according to the name suffix;
                                                                // names matching none of the three patterns get no
                                                                // confirmation.
                                                                if ((new Regex(@"-mdfe.xml")).IsMatch(arqXmlNFe.nomeArq))
                                                                {
                                                                    ConfirmaRecebimentoMDFe(arqXmlNFe.nomeArq);
                                                                }
                                                                else if ((new Regex(@"-ped-cons-mdfe-naoenc.xml")).IsMatch(arqXmlNFe.nomeArq))
                                                                {
                                                                    ConfirmaRecebimentoMDFeNaoEncerrandos(arqXmlNFe.nomeArq);
                                                                }
                                                                else if ((new Regex(@"-ped-eve.xml")).IsMatch(arqXmlNFe.nomeArq))
                                                                {
                                                                    ConfirmaRecebimentoMDFeEvent(arqXmlNFe.nomeArq);
                                                                }
                                                            }
                                                        }
                                                        else
                                                            apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", arqXmlNFe.nomeArq);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", arqXmlNFe.nomeArq);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // When the server reports nothing waiting, a local limpa.xml
                                    // that is the only entry in XmlPendente triggers the same
                                    // cleanup and is then deleted.
                                    FileInfo fi = new FileInfo(".\\CalteNor//" + getCNPJ() + "//XmlPendente//limpa.xml");
                                    if (fi.Exists && listNomeArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente").Count == 1)
                                    {
                                        xmlLimpaEmissor("Otimizando Emissor Online...", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.<br> Esse processo pode levar alguns minutos. Por favor aguarde...");

                                        FrmLimpandoTudo frm = new FrmLimpandoTudo();
                                        frm.Show();
                                        frm.Update();
                                        frm.limpando();
                                        frm.Close();

                                        fi.Delete();
                                        xmlLimpaEmissor("Emissor Online otimizado com sucesso.", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.");
                                    }
                                }
                            }
                        }
                    }
                    try
                    {
                        // The wait is twice timeBuscaXml, in seconds; for example "15" gives 30
                        // seconds. A value that int.Parse rejects is caught below, logged, and
                        // ends the thread.
                        int tempSleepXml = (2 * int.Parse(getOpcoesLocais().timeBuscaXml));

                        //Verifica se está na faixa de horário entre 1 e 7hrs
                        try
                        {
                            DateTime agora = DateTime.Now;
                            // With the invariant culture, "tt" gives "AM" for hours 0 to 11, so
                            // combined with the hour test the override applies from 01:00 to
                            // 07:59. For example, at 03:30 the wait becomes 120 seconds, replacing
                            // the configured value even when that value is larger.
                            bool isAM = (agora.ToString("tt", System.Globalization.CultureInfo.InvariantCulture) == "AM");
                            if (isAM)
                            {
                                int outHora = agora.Hour;
                                if (outHora >= 1 && outHora <= 7)
                                {
                                    tempSleepXml = 120;
                                }
                            }
                        }
                        catch (Exception) { }

                        Thread.Sleep(tempSleepXml * 1000);
                    }
                    catch (Exception error)  {
                        // An exception in the wait logic ends this thread without restarting.
                        gravaLogs("carregaXMLMDFE() -> " + error.Message);
                        return;
                    }
                    // A full collection is forced after every round.
                    GC.Collect();
                }
            }
            catch (StackOverflowException error) {
                // All three handlers do the same thing: log, collect, wait 30 seconds and restart
                // from inicio, which repeats the 120-second delay with fresh counters.
                gravaLogs("carregaXMLMDFE() -> " + error.Message);

                GC.Collect();
                try
                {
                    Thread.Sleep(30000);
                }
                catch (Exception) { }
                goto inicio;
            }
            catch (LockRecursionException error)
            {
                gravaLogs("carregaXMLMDFE() -> " + error.Message);

                GC.Collect();
                try
                {
                    Thread.Sleep(30000);
                }
                catch (Exception) { }
                goto inicio;
            }
            catch (Exception error)
            {
                gravaLogs("carregaXMLMDFE() -> " + error.Message);

                GC.Collect();
                try
                {
                    Thread.Sleep(30000);
                }
                catch (Exception) { }
                goto inicio;
            }
        }

        /// <summary>
        /// Empties the server's MDFe queue. Each entry is deleted there first, and only after a
        /// successful deletion is a "299" result with the given reason reported for -mdfe.xml and
        /// -ped-eve.xml names; -ped-cons-mdfe-naoenc.xml entries are deleted with no result
        /// reported. Exceptions are swallowed per entry, so one failure does not stop the rest.
        /// </summary>
        static void rejeitaXmlCertificadoInvalidoMDFe(Empresa emp, String xMotivo)
        {
            List<dadosXmlNfe> retArqXmlNFe = preencheListXmlNfe(GetXmlsMDFe());

            foreach (dadosXmlNfe arqXmlNFe in retArqXmlNFe)
            {
                try
                {
                    if (apagarXmlMDFeServidor(arqXmlNFe.nomeArq))
                    {
                        if ((new Regex(@"-mdfe.xml")).IsMatch(arqXmlNFe.nomeArq))
                        {
                            ProcessaResultadoMDFe(arqXmlNFe.nomeArq, "299", xMotivo, "", "", "", "", "", "");
                        }
                        else if ((new Regex(@"-ped-eve.xml")).IsMatch(arqXmlNFe.nomeArq))
                        {
                            ProcessaResultadoConsMDFeEVENT(arqXmlNFe.nomeArq, "299", xMotivo, "", "", "");
                        }
                    }
                }
                catch (Exception) { }
            }
        }
        #endregion

        /// <summary>
        /// Empties the server's NFe queue and reports each entry as failed with xMotivo. A
        /// -con-dist-dfe.xml entry with a matching local pending file takes a separate path: a
        /// Resposta status is sent instead of an error.
        /// </summary>
        static void rejeitaXmlCertificadoInvalido(Empresa emp, String xMotivo)
        {
            foreach (dadosXmlNfe arqXmlNFe in preencheListXmlNfe(GetXmlsNfe()))
            {
                bool ret_aux = false;
                if ((new Regex(@"-con-dist-dfe.xml")).IsMatch(arqXmlNFe.nomeArq))
                {
                    // The server deletion and status call repeat for each local -con-dist-dfe.xml
                    // match, and any match skips the generic error path for this entry.
                    foreach (String nomeArqPend in listNomeArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente"))
                    {
                        if ((new Regex(@"-con-dist-dfe.xml")).IsMatch(nomeArqPend))
                        {
                            if (apagarXmlServidor(arqXmlNFe.nomeArq))
                                enviaStatusConsultaNFeDest((int)tpStatusReenvio.Resposta, "", "");

                            ret_aux = true;
                        }
                    }
                }

                if (!ret_aux)
                {
                    try
                    {
                        if (apagarXmlServidor(arqXmlNFe.nomeArq))
                        {
                            String nomeArqPend = arqXmlNFe.nomeArq;
                            // Each branch also accepts a broader name fragment. The branches are
                            // checked in order, so a name containing pedCancNFe or pedInutNFe is
                            // handled before the case-sensitive NFe test can claim it.
                            if ((new Regex(@"-env-canc.xml")).IsMatch(nomeArqPend) || (new Regex(@"pedCancNFe")).IsMatch(nomeArqPend))
                            {
                                ErroProcessandoPedidoCancelamentoNFe(trataChaveAcessoXml(nomeArqPend), xMotivo, xMotivo);
                            }
                            else if ((new Regex(@"-ped-inu.xml")).IsMatch(nomeArqPend) || (new Regex(@"pedInutNFe")).IsMatch(nomeArqPend))
                            {
                                ErroProcessandoPedidoInutilizacaoNFe(trataChaveAcessoXml(nomeArqPend), xMotivo, xMotivo);
                            }
                            else if ((new Regex(@"-nfe.xml")).IsMatch(nomeArqPend) || (new Regex(@"NFe")).IsMatch(nomeArqPend))
                            {
                                // An NFe is reported through ProcessaResultadoNFe with code "14"
                                // and xMotivo, not through an error method.
                                ProcessaResultadoNFe(trataChaveAcessoXml(nomeArqPend), "14", xMotivo, "", "", "", "", "", "");
                            }
                            else if ((new Regex(@"-env-cce.xml")).IsMatch(nomeArqPend) || (new Regex(@"CCE")).IsMatch(nomeArqPend))
                            {
                                ErroProcessandoCCE(nomeArqPend, xMotivo, xMotivo);
                            }
                            else if ((new Regex(@"-env-manif.xml")).IsMatch(nomeArqPend))
                            {
                                ErroProcessandoManif(nomeArqPend, xMotivo, xMotivo);
                            }
                            else if ((new Regex(@"-con-dist-dfe.xml")).IsMatch(nomeArqPend))
                            {
                                ErroProcessandoConsNFeDest(trataChaveAcessoXml(nomeArqPend), xMotivo, xMotivo, "", "");
                            }
                            else if ((new Regex(@"-nfe-down.xml")).IsMatch(nomeArqPend))
                            {
                                // As in the resend block, the id is the text before the first
                                // hyphen of the download file name.
                                String[] strId = Regex.Split(nomeArqPend, @"-");
                                if (strId.Length > 0)
                                    ErroProcessandoDownNFe(strId[0], xMotivo, xMotivo);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
        }
    }
}
