/*
 * Runs the background workers and file helpers for this static utility class. Two polling loops
 * fetch pending XML lists from the server web service, copy each file into a local pending folder,
 * delete it on the server and pass it on. The first loop sends NF-e files to the company's XML
 * send folder and confirms receipt by document type; the second handles XML without signature. A
 * third loop re-signs contingency NFC-e files every 10 seconds, and gerarQRCODE rewrites a file's
 * QR code from its digest. The loops share the Propriedade.EncerrarApp stop flag and set the
 * static "processing" flags, and the log helpers write, prune and zip daily log files.
 */
using SyraRio.Forms;
using SyraRio.GatNfesWS;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using NFe.Components;
using NFe.Settings;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using Unimake.Business.DFe.Servicos;

namespace SyraRio
{
    public static partial class Utils
    {
        #region Envia XML das Notas para o Emissor GDATA
        /// <summary>
        /// Worker loop, meant to run on its own thread, that polls the server for XML files and
        /// forwards them to the local NF-e send folder. Each pass checks server address, company
        /// config, connectivity, version, certificate token and SEFAZ status, and only when token
        /// and SEFAZ are both up does it move files. Any exception escaping the loop is logged,
        /// followed by a 30 second pause and a restart from the start label, which repeats the
        /// initial delay and resets the wait counters.
        /// </summary>
        private static void carregaXmlNfe(object param)
        {
        inicio:
            try
            {
                // Initial delay of 95 seconds before the first poll; a restart through the start
                // label waits again.
                Thread.Sleep(95 * 1000);

            }
            catch (Exception ex) { }

            Empresa oConfEmpresa = null;
            // These counters sit after the start label, so every restart sets them back to zero;
            // they count consecutive passes where the token or SEFAZ was not ready.
            int seAguarda = 0;
            int seAguardaSefaz = 0;

            try
            {

                while (true)
                {
                    // The stop flag is read once per pass, so shutdown can lag by up to one full
                    // pass plus its sleep.
                    if (Propriedade.EncerrarApp)
                    {
                        break;
                    }

                    // With no server address nothing can be fetched, so control jumps to the wait
                    // step rather than skipping it, keeping the polling interval.
                    if (getOpcoesLocais().enderecoServidor.Equals("")) { goto label1; }

                    oConfEmpresa = Empresas.FindConfEmpresa(getCNPJ(), TipoAplicativo.Envioxmlgdata);

                    // A missing company config or an empty send folder also skips straight to the
                    // wait, since there is nowhere to deliver files.
                    if (oConfEmpresa == null || oConfEmpresa.PastaXmlEnvio.Equals(""))
                    {
                        goto label1;
                    }

                    bool retStatusToken = false;
                    bool retStatusSefaz = false;

                    updateWebService();
                    DadosVersao dadosVersao = verificaVersaoLink();

                    // The rest of the pass runs only when online and the version check is valid;
                    // otherwise the wait counters are left as they are.
                    if (IsConnected() && dadosVersao.valido)
                    {
                        // When a restart is requested, all workers are stopped and the application
                        // is told to exit.
                        if (reiniciarEmissor())
                        {
                            mataThreads();
                            Application.Exit();
                        }

                        updateWebService();

                        // When verificaXmlPasta returns false, the server list is not read this
                        // pass; the only work left is a local cleanup request.
                        if (!oSyraRioWS.verificaXmlPasta())
                        {
                            FileInfo oFileInfoLimpa = new FileInfo(".\\CalteNor//" + getCNPJ() + "//XmlPendente//limpa.xml");

                            // Cleanup runs only when the limpa.xml marker is the single file left
                            // in the pending folder, so it waits until every other pending file
                            // has been handled.
                            if (oFileInfoLimpa.Exists && listNomeArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente").Count == 1)
                            {
                                xmlLimpaEmissor("Otimizando Emissor Online...", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.<br> Esse processo pode levar alguns minutos. Por favor aguarde...");
                                FrmLimpandoTudo oFrmLimpando = new FrmLimpandoTudo();
                                oFrmLimpando.Show();
                                oFrmLimpando.Update();
                                oFrmLimpando.limpando();
                                oFrmLimpando.Close();
                                // Deleting the marker after the cleanup keeps the cleanup from
                                // running again on the next pass.
                                oFileInfoLimpa.Delete();
                                xmlLimpaEmissor("Emissor Online otimizado com sucesso.", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.");
                            }

                            goto label1;
                        }

                        // Either a certificate reference or a certificate file path is enough to
                        // attempt token and SEFAZ checks.
                        if (!oConfEmpresa.Certificado.Equals("") || !oConfEmpresa.CertificadoArquivo.Equals(""))
                        {
                            // The counter is passed by reference, so verificaStatusToken can read
                            // and change it.
                            retStatusToken = verificaStatusToken(ref seAguarda);

                            // When tpEmis is 6, the SEFAZ status query is skipped and SEFAZ is
                            // taken as available.
                            if (oConfEmpresa.tpEmis == 6)
                            {
                                retStatusSefaz = true;
                            }
                            else
                            {
                                retStatusSefaz = verificaStatusSefaz(oConfEmpresa, ref seAguardaSefaz, true);
                            }

                            if (retStatusSefaz && !retStatusToken)
                            {
                                ConsultaStatusToken("Senha do Certificado Digital informada. Por favor aguarde resposta do Emissor NF-e", "");
                            }

                            // seAguarda grows by one on each failed pass (see the else branch
                            // below), so from the fifth consecutive failure onward this stronger
                            // message is shown on every pass.
                            if (seAguarda >= 5)
                            {
                                ConsultaStatusToken("A senha ainda não foi digitada ou o Certificado Digital não está respondendo. Remova o Certificado Digital e reinicie o computador. Assim que for reiniciado, insira o Token novamente e abra o Emissor NF-e.", "");
                            }
                        }
                        else
                        {
                            // Without any certificate, the user is told, the pass waits an extra
                            // 40 seconds, the SEFAZ counter is reset and pending XML files are
                            // rejected with an explanation.
                            SemTokenConfigurado();
                            retStatusSefaz = false;

                            Thread.Sleep(40 * 1000);

                            seAguardaSefaz = 0;

                            rejeitaXmlCertificadoInvalido(oConfEmpresa, "O Certificado Digital não foi indicado. É necessário configura-lo para assinar a(s) Nota(s). No Emissor NF-e, acesse o menu Configurações (ícone de engrenagem), selecione o nome da Empresa, a aba Certificado Digital e clique no botão de credencial (ícone de cartão).");
                        }

                        // Files are moved only when both token and SEFAZ checks passed on this
                        // pass.
                        if (retStatusSefaz & retStatusToken)
                        {
                            seAguardaSefaz = 0;
                            seAguarda = 0;
                            List<dadosXmlNfe> listaXmlNfeGdataEnvio = preencheListXmlNfe(GetXmlsNfe());
                            foreach (dadosXmlNfe dadosArqXml in listaXmlNfeGdataEnvio)
                            {
                                // The shared flag is only set here, once per file handled; this
                                // loop never clears it.
                                existeXmlNfeMdfeProcessando = true;

                                bool isLimpaPasta = false;
                                // In this pattern the dot matches any character and IsMatch looks
                                // anywhere in the name.
                                Regex regExDestinadas = new Regex(@"-con-dist-dfe.xml");

                                // A distribution query arriving while another one is already
                                // pending locally is not processed: for every matching pending
                                // file, the incoming one is deleted on the server and a status
                                // reply is sent.
                                if (regExDestinadas.IsMatch(dadosArqXml.nomeArq))
                                {
                                    List<string> listaXmlNaPastaTemp = listNomeArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente");
                                    foreach (string nomeArqPend in listaXmlNaPastaTemp)
                                    {
                                        if (regExDestinadas.IsMatch(nomeArqPend))
                                        {
                                            if (apagarXmlServidor(dadosArqXml.nomeArq))
                                            {
                                                enviaStatusConsultaNFeDest((int)tpStatusReenvio.Resposta, "", "");
                                            }

                                            isLimpaPasta = true;
                                        }
                                    }
                                }

                                // A limpa.xml marker coming from the server triggers the cleanup
                                // at once, is deleted on the server and is not copied into the
                                // pending folder.
                                if (new Regex("limpa.xml").IsMatch(dadosArqXml.nomeArq))
                                {
                                    xmlLimpaEmissor("Otimizando Emissor Online...", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.<br> Esse processo pode levar alguns minutos. Por favor aguarde...");
                                    FrmLimpandoTudo oFrmLimpando = new FrmLimpandoTudo();
                                    oFrmLimpando.Show();
                                    oFrmLimpando.Update();
                                    oFrmLimpando.limpando();
                                    oFrmLimpando.Close();
                                    apagarXmlServidor(dadosArqXml.nomeArq);
                                    isLimpaPasta = true;

                                    xmlLimpaEmissor("Emissor Online otimizado com sucesso.", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.");
                                }


                                // Order matters: the file is first copied locally, then deleted on
                                // the server; if that deletion fails or throws, the local copy is
                                // removed so the server copy is picked up again on a later pass.
                                if (!isLimpaPasta && copiaTempXml(dadosArqXml.arquivo, dadosArqXml.nomeArq, "XmlPendente"))
                                {
                                    try
                                    {
                                        if (apagarXmlServidor(dadosArqXml.nomeArq))
                                        {
                                            // editarXmls returns the file name after editing, and
                                            // that name, not the original, decides which receipt
                                            // confirmation is sent.
                                            string nomeXmlAposEdicao = XMLNFeUtils.editarXmls(".\\CalteNor//" + getCNPJ() + "//XmlPendente", dadosArqXml.nomeArq, false);
                                            if (copyXmlTempNfe(nomeXmlAposEdicao, oConfEmpresa.PastaXmlEnvio))
                                            {
                                                Regex regExCancelamento = new Regex(@"-env-canc.xml");
                                                // Cancellation and disablement are tested before the
                                                // generic NFe check because their names such as
                                                // pedCancNFe and pedInutNFe also contain "NFe" and
                                                // would otherwise be taken as a plain NF-e.
                                                if (regExCancelamento.IsMatch(nomeXmlAposEdicao) || new Regex("pedCancNFe").IsMatch(nomeXmlAposEdicao))
                                                {
                                                    ConfirmaRecebimentoPedidoCancelamentoNFe(trataChaveAcessoXml(nomeXmlAposEdicao));
                                                }
                                                else if (new Regex(@"-ped-inu.xml").IsMatch(nomeXmlAposEdicao) || new Regex("pedInutNFe").IsMatch(nomeXmlAposEdicao))
                                                {
                                                    ConfirmaRecebimentoPedidoInutilizacaoNFe(trataChaveAcessoXml(nomeXmlAposEdicao));
                                                }
                                                else if (new Regex(@"-nfe.xml").IsMatch(nomeXmlAposEdicao) || new Regex("NFe").IsMatch(nomeXmlAposEdicao))
                                                {
                                                    ConfirmaRecebimentoNFe(trataChaveAcessoXml(nomeXmlAposEdicao));
                                                }
                                                else if (new Regex(@"-env-cce.xml").IsMatch(nomeXmlAposEdicao) || new Regex("CCE").IsMatch(nomeXmlAposEdicao))
                                                {
                                                    ConfirmaRecebimentoCCE(nomeXmlAposEdicao);
                                                }
                                                else if (new Regex(@"-env-manif.xml").IsMatch(nomeXmlAposEdicao))
                                                {
                                                    ConfirmaRecebimentoManif(nomeXmlAposEdicao);
                                                }
                                                else if (new Regex(@"-con-dist-dfe.xml").IsMatch(nomeXmlAposEdicao))
                                                {
                                                    ConfirmaRecebimentoConsNFeDest(trataChaveAcessoXml(nomeXmlAposEdicao));
                                                }
                                                else if (new Regex(@"-nfe-down.xml").IsMatch(nomeXmlAposEdicao))
                                                {
                                                    // The key sent for a download confirmation is the
                                                    // text before the first dash; for a name like
                                                    // "123-nfe-down.xml" it is "123".
                                                    string[] confirmaDownNfe = Regex.Split(nomeXmlAposEdicao, "-");
                                                    if (confirmaDownNfe.Length > 0)
                                                    {
                                                        ConfirmaRecebimentoDownNFe(confirmaDownNfe[0]);
                                                    }
                                                }


                                            }
                                        }
                                        else
                                        {
                                            apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", dadosArqXml.nomeArq);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", dadosArqXml.nomeArq);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // While not ready, each counter grows by one per pass and stops at 19:
                            // a counter at 18 becomes 19 and then stays there until it is reset.
                            if (seAguardaSefaz <= 18)
                                seAguardaSefaz++;
                            if (seAguarda <= 18)
                                seAguarda++;
                            // On the first and tenth consecutive failed pass, the server list is
                            // still scanned for a limpa.xml cleanup request, so cleanup can run
                            // while SEFAZ or the token is down.
                            if (seAguardaSefaz == 1 || seAguardaSefaz == 10)
                            {
                                try
                                {
                                    List<dadosXmlNfe> listaXmlNfe = preencheListXmlNfe(GetXmlsNfe());
                                    foreach (dadosXmlNfe dadosArqXml in listaXmlNfe)
                                    {
                                        if (new Regex("limpa.xml").IsMatch(dadosArqXml.nomeArq))
                                        {
                                            xmlLimpaEmissor("Otimizando Emissor Online...", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.<br> Esse processo pode levar alguns minutos. Por favor aguarde...");
                                            FrmLimpandoTudo oFrmLimpando = new FrmLimpandoTudo();
                                            oFrmLimpando.Show();
                                            oFrmLimpando.Update();
                                            oFrmLimpando.limpando();
                                            oFrmLimpando.Close();
                                            apagarXmlServidor(dadosArqXml.nomeArq);
                                            xmlLimpaEmissor("Emissor Online otimizado com sucesso.", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.");
                                        }
                                    }

                                }
                                catch (Exception ex) { }
                            }

                        }


                    }


                label1:
                    try
                    {
                        // The polling interval in seconds comes from the local options; a value
                        // that cannot be parsed throws, is logged below and ends this worker.
                        int Time = int.Parse(getOpcoesLocais().timeBuscaXml);

                        try
                        {
                            DateTime oDateTime = System.DateTime.Now;
                            // With the invariant culture "tt" is "AM" for hours 0 to 11, so
                            // together with the hour test the 120 second interval applies from
                            // 01:00 to 07:59.
                            if (oDateTime.ToString("tt", CultureInfo.InvariantCulture).Equals("AM")) //24:00 até 11:59
                            {
                                if (oDateTime.Hour >= 1 && oDateTime.Hour <= 7)
                                {
                                    Time = 120;
                                }
                            }

                        }
                        catch (Exception ex) { }

                        Thread.Sleep(Time * 1000);
                    }
                    catch (Exception ex)
                    {
                        gravaLogs("carregaXmlNfe() -> " + ex.Message);
                        return;
                    }
                    GC.Collect();
                }

            }
            catch (StackOverflowException ex)
            {
                // Each handler logs the error, waits 30 seconds and jumps back to the start label,
                // which repeats the initial delay and resets the wait counters.
                gravaLogs("carregaXmlNfe() -> " + ex.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                goto inicio;
            }
            catch (LockRecursionException ex)
            {
                gravaLogs("carregaXmlNfe() -> " + ex.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                goto inicio;
            }
            catch (Exception exs)
            {
                gravaLogs("carregaXmlNfe() -> " + exs.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                goto inicio;
            }
        }

        /// <summary>
        /// Second worker loop, with the same checks and restart logic as carregaXmlNfe, that
        /// fetches XML files without signature from the server into a local folder and reports each
        /// one as received. Unlike the first loop, a missing certificate does not reject files, and
        /// its wait is counted in minutes.
        /// </summary>
        private static void carregaXMLSEMASSINATURA(object param)
        {
        inicio:
            try
            {
                // Initial delay of 120 seconds, repeated after each restart through the start
                // label.
                Thread.Sleep(120 * 1000);

            }
            catch (Exception ex) { }

            Empresa oConfEmpresa = null;
            int seAguarda = 0;
            int seAguardaSefaz = 0;

            try
            {

                while (true)
                {
                    if (Propriedade.EncerrarApp)
                    {
                        break;
                    }

                    if (getOpcoesLocais().enderecoServidor.Equals("")) { goto label1; }

                    oConfEmpresa = Empresas.FindConfEmpresa(getCNPJ(), TipoAplicativo.Envioxmlgdata);

                    if (oConfEmpresa == null || oConfEmpresa.PastaXmlEnvio.Equals(""))
                    {
                        goto label1;
                    }

                    bool retStatusToken = false;
                    bool retStatusSefaz = false;

                    updateWebService();
                    DadosVersao dadosVersao = verificaVersaoLink();

                    if (IsConnected() && dadosVersao.valido)
                    {
                        if (reiniciarEmissor())
                        {
                            mataThreads();
                            Application.Exit();
                        }

                        updateWebService();

                        // When verificaXmlSemAssinatura returns false, the server list is not
                        // read; only the local limpa.xml cleanup in the shared pending folder can
                        // run.
                        if (!oSyraRioWS.verificaXmlSemAssinatura())
                        {
                            FileInfo oFileInfoLimpa = new FileInfo(".\\CalteNor//" + getCNPJ() + "//XmlPendente//limpa.xml");

                            if (oFileInfoLimpa.Exists && listNomeArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente").Count == 1)
                            {
                                xmlLimpaEmissor("Otimizando Emissor Online...", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.<br> Esse processo pode levar alguns minutos. Por favor aguarde...");
                                FrmLimpandoTudo oFrmLimpando = new FrmLimpandoTudo();
                                oFrmLimpando.Show();
                                oFrmLimpando.Update();
                                oFrmLimpando.limpando();
                                oFrmLimpando.Close();
                                oFileInfoLimpa.Delete();
                                xmlLimpaEmissor("Emissor Online otimizado com sucesso.", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.");
                            }

                            goto label1;
                        }

                        if (!oConfEmpresa.Certificado.Equals("") || !oConfEmpresa.CertificadoArquivo.Equals(""))
                        {
                            retStatusToken = verificaStatusToken(ref seAguarda);

                            if (oConfEmpresa.tpEmis == 6)
                            {
                                retStatusSefaz = true;
                            }
                            else
                            {
                                retStatusSefaz = verificaStatusSefaz(oConfEmpresa, ref seAguardaSefaz, true);
                            }

                            if (retStatusSefaz && !retStatusToken)
                            {
                                ConsultaStatusToken("Senha do Certificado Digital informada. Por favor aguarde resposta do Emissor NF-e", "");
                            }

                            if (seAguarda >= 5)
                            {
                                ConsultaStatusToken("A senha ainda não foi digitada ou o Certificado Digital não está respondendo. Remova o Certificado Digital e reinicie o computador. Assim que for reiniciado, insira o Token novamente e abra o Emissor NF-e.", "");
                            }
                        }
                        else
                        {
                            SemTokenConfigurado();
                            retStatusSefaz = false;

                            Thread.Sleep(40 * 1000);

                            seAguardaSefaz = 0;
                        }

                        if (retStatusSefaz & retStatusToken)
                        {
                            seAguardaSefaz = 0;
                            seAguarda = 0;

                            // The shared flag is set once the fetched list has at least one entry
                            // and is never cleared in this loop.
                            var processa = preencheListXmlNfe(GetXmlsNfeSemAssinatura());
                            if (processa.Count > 0)
                            {
                                existeXmlSemAssinaturaProcessando = true;
                            }

                            List<dadosXmlNfe> listaXmlNfeGdataEnvio = processa;
                            foreach (dadosXmlNfe dadosArqXml in listaXmlNfeGdataEnvio)
                            {
                                if (copiaTempXml(dadosArqXml.arquivo, dadosArqXml.nomeArq, "SemAssinatura"))
                                {
                                    // Editing happens before the try block, so an exception here
                                    // goes to the outer handler and restarts the worker instead of
                                    // deleting the local copy.
                                    string nomeArqXmlEditado = XMLNFeUtils.editarXmls(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", dadosArqXml.nomeArq, true);

                                    try
                                    {
                                        // Only after the server copy is deleted is the "-111"
                                        // status with a message sent for the edited file; if the
                                        // deletion fails or throws, the local edited copy is
                                        // removed so the server copy can be fetched again.
                                        if (apagarXmlSemAssinaturaServidor(dadosArqXml.nomeArq))
                                        {
                                            enviaStatusLotes("-111", "", nomeArqXmlEditado, "", "Solicitação de XML recebida pelo Emissor, buscando XML com assinatura na SEFAZ.");
                                        }
                                        else
                                        {
                                            apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", nomeArqXmlEditado);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", nomeArqXmlEditado);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (seAguardaSefaz <= 18)
                                seAguardaSefaz++;
                            if (seAguarda <= 18)
                                seAguarda++;
                            // On the first and tenth consecutive failed pass, this loop scans the
                            // MDFe list, not the signature-less list, for limpa.xml cleanup
                            // requests.
                            if (seAguardaSefaz == 1 || seAguardaSefaz == 10)
                            {
                                try
                                {
                                    List<dadosXmlNfe> listaXmlMDFe = preencheListXmlNfe(GetXmlsMDFe());
                                    foreach (dadosXmlNfe dadosArqXml in listaXmlMDFe)
                                    {
                                        if (new Regex("limpa.xml").IsMatch(dadosArqXml.nomeArq))
                                        {
                                            xmlLimpaEmissor("Otimizando Emissor Online...", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.<br> Esse processo pode levar alguns minutos. Por favor aguarde...");
                                            FrmLimpandoTudo oFrmLimpando = new FrmLimpandoTudo();
                                            oFrmLimpando.Show();
                                            oFrmLimpando.Update();
                                            oFrmLimpando.limpando();
                                            oFrmLimpando.Close();
                                            apagarXmlServidor(dadosArqXml.nomeArq);
                                            xmlLimpaEmissor("Emissor Online otimizado com sucesso.", "A otimização do emissor online serve para deixa-lo mais rápido e corrigir problemas de notas que estão em processamento a muito tempo, removendo arquivos temporários e/ou com erros. Não se preocupe esse processo não apaga nenhuma nota do seu Sistema de Gestão Online.");
                                        }
                                    }

                                }
                                catch (Exception ex) { }
                            }

                        }


                    }


                label1:
                    try
                    {
                        // The interval here is in minutes: 1 minute normally and 60 minutes from
                        // 01:00 to 07:59.
                        int Time = 1;
                        try
                        {
                            DateTime oDateTime = System.DateTime.Now;
                            if (oDateTime.ToString("tt", CultureInfo.InvariantCulture).Equals("AM")) //24:00 até 11:59
                            {
                                if (oDateTime.Hour >= 1 && oDateTime.Hour <= 7)
                                {
                                    Time = 60;
                                }
                            }

                        }
                        catch (Exception ex) { }

                        Thread.Sleep(Time * 60 * 1000);
                    }
                    catch (Exception ex)
                    {
                        gravaLogs("carregaXMLSEMASSINATURA() -> " + ex.Message);
                        return;
                    }
                    GC.Collect();
                }

            }
            catch (StackOverflowException ex)
            {
                gravaLogs("carregaXMLSEMASSINATURA() -> " + ex.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                goto inicio;
            }
            catch (LockRecursionException ex)
            {
                gravaLogs("carregaXMLSEMASSINATURA() -> " + ex.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                goto inicio;
            }
            catch (Exception exs)
            {
                gravaLogs("carregaXMLSEMASSINATURA() -> " + exs.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                goto inicio;
            }
        }

        #endregion

        #region QR Code e XML em contingência

        /// <summary>
        /// Turns each character into its code written as lowercase hex with at least two digits;
        /// "AB" gives "4142". A 28-character digest yields 56 hex digits, the length the digVal
        /// pattern in gerarQRCODE expects.
        /// </summary>
        public static string ConvertStringToHex(String asciiString)
        {
            string hex = "";
            foreach (char c in asciiString)
            {
                int tmp = c;
                hex += String.Format("{0:x2}", Convert.ToUInt32(tmp.ToString()));
            }
            return hex;
        }

        /// <summary>
        /// Rewrites the QR code URL inside an XML file: it puts the hex form of the file's
        /// DigestValue into digVal, recomputes cHashQRCode and writes the whole file back in place.
        /// The file is left unchanged when there is no qrCode element or the URL does not fit the
        /// expected layout.
        /// </summary>
        public static void gerarQRCODE(string caminho)
        {
            string conteudo = XMLNFeUtils.getConteudoArq(caminho, Encoding.UTF8);

            // Takes the first DigestValue; without one, the value stays empty and digVal is later
            // written with nothing after the equals sign.
            Regex regexcDigVal = new Regex(@"(<DigestValue>)(.*?)(</DigestValue>)");
            Match match = regexcDigVal.Match(conteudo);

            string valornDigVal = "";
            string valorQrCode = "";

            if (match.Success)
            {
                valornDigVal = match.Groups[2].Value;
            }

            Regex regexQrCode = new Regex(@"(<qrCode>)(.*?)(</qrCode>)");
            Match matchQrcode = regexQrCode.Match(conteudo);
            if (matchQrcode.Success)
            {
                valorQrCode = matchQrcode.Groups[2].Value;
            }

            // With no qrCode content there is nothing to rewrite, so the file is not touched.
            if (valorQrCode.Equals("")) return;

            // Only a digVal followed by exactly 56 hex digits is replaced; any other length is
            // left as it is.
            valorQrCode = Regex.Replace(valorQrCode, @"digVal=[A-Fa-f0-9]{56}", "digVal=" + ConvertStringToHex(valornDigVal));

            // Group 1 is the text before "chNFe", group 2 runs from "chNFe" to the six-digit
            // cIdToken, group 3 runs up to "cHashQRCode=", group 4 is the hash text and group 5 is
            // the rest.
            Regex regexSHA1 = new Regex(@"(.*?)(chNFe.*?cIdToken=[0-9]{6})(.*?cHashQRCode=)([a-zA-Z0-9 ;:-]*)(.*)");
            Match matchSHA1 = regexSHA1.Match(valorQrCode);
            string p1 = "";
            string texto = "";
            string p3 = "";
            string p2 = "";

            if (matchSHA1.Success)
            {
                p3 = matchSHA1.Groups[1].Value;
                p1 = matchSHA1.Groups[2].Value;
                // Spaces are removed from the hash text before it takes part in the new hash.
                texto = Regex.Replace(matchSHA1.Groups[4].Value, " ", "");
                p2 = matchSHA1.Groups[5].Value;
            }
            else
            {
                return;
            }

            // The new hash is taken over group 2 followed by the space-free group 4 text.
            string hash = BaseConverter.sha1ApplyHash(p1 + texto);
            // Group 3 is dropped and replaced by a fixed "&cHashQRCode=" separator before the new
            // hash.
            string urlQrCodeNovo = p3 + p1 + "&cHashQRCode=" + hash + p2;

            // Every qrCode element on a single line is replaced by the rebuilt URL.
            string xmlModificado = Regex.Replace(conteudo, @"(<qrCode>.*?</qrCode>)", "<qrCode>" + urlQrCodeNovo + "</qrCode>");
            StreamWriter pastaTemp = null;
            try
            {
                // CreateText overwrites the original file; write errors are only logged, so the
                // caller gets no failure signal.
                pastaTemp = File.CreateText(caminho);
                pastaTemp.Write(xmlModificado);
                pastaTemp.Close();
            }
            catch (IOException exIO)
            {
                gravaLogs("gerarQRCODE() -> " + exIO.Message);
                if (pastaTemp != null) pastaTemp.Close();
            }
            catch (Exception ex)
            {
                gravaLogs("gerarQRCODE() -> " + ex.Message);
                if (pastaTemp != null) pastaTemp.Close();
            }
        }
        /// <summary>
        /// Worker loop that re-signs every file in the contingency folder every 10 seconds as an
        /// NFC-e, using the company certificate and CSC, and writes the signed XML back over the
        /// same file. When the company has no config, no send folder or no certificate, the
        /// folder's files are deleted instead. Exceptions restart the loop from the start label
        /// after logging and a 30 second pause.
        /// </summary>
        private static void VerificaXMLContigencia(object param)
        {
        inicio:
            try
            {
                Empresa oConfEmpresa = null;
                try
                {
                    Thread.Sleep(10 * 1000);

                }
                catch (Exception exT) { gravaLogs("VerificaXMLContigencia() -> " + exT.Message); }

                while (true)
                {
                    if (Propriedade.EncerrarApp)
                    {
                        break;
                    }

                    oConfEmpresa = Empresas.FindConfEmpresa(getCNPJ(), TipoAplicativo.Envioxmlgdata);

                    // Without a company config or send folder, every contingency file is deleted
                    // rather than kept for later.
                    if (oConfEmpresa == null || oConfEmpresa.PastaXmlEnvio.Equals(""))
                    {
                        List<string> listXmlTemp0 = listNomeArq(".\\CalteNor//Contigencias//");
                        listXmlTemp0.Sort();

                        foreach (string cont0 in listXmlTemp0)
                        {
                            apagarXml(".\\CalteNor//Contigencias//", cont0);
                        }

                        goto label;
                    }

                    // The same deletion happens when neither a certificate reference nor a
                    // certificate file is set.
                    if (oConfEmpresa.Certificado.Equals("") && oConfEmpresa.CertificadoArquivo.Equals(""))
                    {
                        List<string> listXmlTemp0 = listNomeArq(".\\CalteNor//Contigencias//");
                        listXmlTemp0.Sort();

                        foreach (string cont0 in listXmlTemp0)
                        {
                            apagarXml(".\\CalteNor//Contigencias//", cont0);
                        }

                        goto label;
                    }

                    // Files are handled in sorted name order, and each pass re-signs every file
                    // still in the folder.
                    List<string> listXmlTemp = listNomeArq(".\\CalteNor//Contigencias//");
                    listXmlTemp.Sort();

                    foreach (String cont in listXmlTemp)
                    {
                        FileInfo fileInfoFrom = new FileInfo(".\\CalteNor//Contigencias//" + cont);

                        // The company index comes from the current thread and selects the
                        // certificate and CSC settings used below.
                        int empresa = Functions._FindEmpresaByThread();
                        XmlDocument oXmldoc = new XmlDocument();
                        oXmldoc.Load(fileInfoFrom.FullName);

                        Configuracao configuracao = new Configuracao();
                        configuracao.TipoEmissao = TipoEmissao.Normal;
                        configuracao.CertificadoDigital = Empresas.Configuracoes[empresa].X509Certificado;

                        // Each file is wrapped alone in a batch with version "4.00" and a fixed
                        // batch id so the library's NFC-e authorization object can build the
                        // signed content.
                        Unimake.Business.DFe.Xml.NFe.EnviNFe enviNFe = new Unimake.Business.DFe.Xml.NFe.EnviNFe()
                        {
                            Versao = "4.00",
                            IdLote = "000000000000001",
                            NFe = new List<Unimake.Business.DFe.Xml.NFe.NFe> {
                            Unimake.Business.DFe.Utility.XMLUtility.Deserializar<Unimake.Business.DFe.Xml.NFe.NFe>(oXmldoc)
                        }
                        };

                        configuracao.TipoDFe = TipoDFe.NFCe;
                        configuracao.CSC = Empresas.Configuracoes[empresa].TokenCSC;
                        // An empty or blank CSC identifier becomes 0; a non-numeric one throws and
                        // is handled by the outer restart logic.
                        configuracao.CSCIDToken = Convert.ToInt32(String.IsNullOrWhiteSpace(Empresas.Configuracoes[empresa].IdentificadorCSC) ? "0" : Empresas.Configuracoes[empresa].IdentificadorCSC);
                        // Only the signed XML from the authorization object is used; it replaces
                        // the loaded document.
                        oXmldoc = new Unimake.Business.DFe.Servicos.NFCe.Autorizacao(enviNFe, configuracao).ConteudoXMLAssinado;

                        // The signed XML overwrites the contingency file in place.
                        StreamWriter escrever_arquivo = File.CreateText(fileInfoFrom.FullName);
                        escrever_arquivo.Write(oXmldoc.OuterXml);
                        escrever_arquivo.Close();
                    }

                label:
                    try
                    {
                        // If this 10 second sleep throws, the error is logged and the worker ends.
                        Thread.Sleep(10 * 1000);
                    }
                    catch (Exception ex)
                    {
                        gravaLogs("VerificaXMLContigencia() -> " + ex.Message);
                        return;
                    }
                    GC.Collect();
                }
            }
            catch (StackOverflowException ex)
            {
                gravaLogs("VerificaXMLContigencia() -> " + ex.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                // Each handler logs, waits 30 seconds and jumps to the start label, which repeats
                // the 10 second delay.
                goto inicio;
            }
            catch (LockRecursionException ex)
            {
                gravaLogs("VerificaXMLContigencia() -> " + ex.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                goto inicio;
            }
            catch (Exception exs)
            {
                gravaLogs("VerificaXMLContigencia() -> " + exs.Message);
                GC.Collect();
                try
                {
                    Thread.Sleep(1000 * 30);
                }
                catch (Exception exT) { }

                goto inicio;
            }
        }

        #endregion

        #region Zipar os arquivos de LOG

        /// <summary>
        /// Zips every file in the company's Log folder into the given path; returns false on any
        /// exception and true otherwise.
        /// </summary>
        public static bool zipArqs(string arquivoZip)
        {
            try
            {
                List<string> listaxml = listNomeFULLArq(".\\CalteNor//" + getCNPJ() + "//Log");
                Zip(arquivoZip, listaxml);
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes each listed file as one entry in a new zip at the given path, using its name
        /// without folder; null entries are skipped.
        /// </summary>
        private static void Zip(string arquivoZip, List<string> arquivos)
        {
            Crc32 crc = new Crc32();
            // File.Create replaces any existing zip at that path.
            ZipOutputStream zos = new ZipOutputStream(File.Create(arquivoZip));
            // Level 9 is the highest compression setting of the zip stream.
            zos.SetLevel(9);
            foreach (string file in arquivos)
            {
                if (file != null)
                {
                    FileStream fs = File.OpenRead(file);
                    // Each file is read fully into memory so its size and CRC can be set on the
                    // entry before writing.
                    byte[] Buffer = new byte[fs.Length];
                    fs.Read(Buffer, 0, Buffer.Length);
                    // The entry date is the time of zipping, not the file's own timestamp.
                    ZipEntry ze = new ZipEntry(new FileInfo(file).Name);
                    ze.DateTime = DateTime.Now;
                    ze.Size = fs.Length;

                    fs.Close();

                    crc.Reset();
                    crc.Update(Buffer);


                    // CRC and size are set explicitly from the buffer, reset for every file so
                    // values do not carry over.
                    ze.Crc = crc.Value;
                    zos.PutNextEntry(ze);
                    zos.Write(Buffer, 0, Buffer.Length);
                }
            }
            // Finish writes the zip's closing directory; Close then closes the underlying file.
            zos.Finish();
            zos.Close();
        }

        #endregion

        #region Funções manipulação de arquivos
        #region Apaga logs
        /// <summary>
        /// Deletes files in the company's Log folder that were last written more than 30 days ago;
        /// errors are logged and the method returns true in every case.
        /// </summary>
        public static bool apagaLogs()
        {
            try
            {
                DirectoryInfo oDir = new DirectoryInfo(".\\CalteNor//" + getCNPJ() + "//Log");
                FileInfo[] arqs = oDir.GetFiles();

                foreach (FileInfo arq in arqs)
                {
                    DateTime data_criacao = arq.LastWriteTime;
                    DateTime agoraTime = DateTime.Now;

                    data_criacao = data_criacao.AddDays(30);

                    // A file last written 31 days ago is deleted; one written 29 days ago stays.
                    if (DateTime.Compare(agoraTime, data_criacao) > 0)
                    {
                        arq.Delete();
                    }

                }
            }
            catch (Exception ex)
            {
                // gravaLogs calls apagaLogs only when it creates a new day's file, so logging an
                // error from here does not loop back into this method.
                gravaLogs("apagaLogs() -> " + ex.Message);
            }
            return true;
        }
        #endregion
        #region Grava logs
        /// <summary>
        /// Appends a timestamped line to today's log file, creating the folder and file when
        /// needed; all errors are ignored and it returns true in every case.
        /// </summary>
        public static bool gravaLogs(string conteudo)
        {
            try
            {
                DateTime agora = System.DateTime.Now;
                CultureInfo culture = new CultureInfo("pt-BR");
                // Title-casing has no effect on these numeric parts; they only supply the pt-BR
                // formatted day, month and year.
                string dia = culture.TextInfo.ToTitleCase(String.Format(culture, "{0:dd}", agora));
                string mes = culture.TextInfo.ToTitleCase(String.Format(culture, "{0:MM}", agora));
                string ano = culture.TextInfo.ToTitleCase(String.Format(culture, "{0:yyyy}", agora));
                string data = culture.TextInfo.ToTitleCase(String.Format(culture, "{0:dd/MM/yyyy}", agora));
                string horas = String.Format(culture, "{0:HH:mm:ss tt}", agora);

                // One file per day, named Log_ with year, month and day joined by underscores.
                string arqlogs = ".\\CalteNor//" + getCNPJ() + "//Log//Log_" + ano + "_" + mes + "_" + dia + ".gat";
                Directory.CreateDirectory(".\\CalteNor//" + getCNPJ() + "//Log");
                // The first write of each day creates the file and prunes logs older than 30 days.
                if (!File.Exists(arqlogs))
                {
                    File.Create(arqlogs).Close();
                    apagaLogs();
                }

                TextWriter arquivoErros = File.AppendText(arqlogs);
                // Each line has the form "dd/MM/yyyy HH:mm:ss tt - message".
                arquivoErros.WriteLine(data + " " + horas + " - " + conteudo);

                arquivoErros.Close();
            }
            catch (Exception ex) { }

            return true;
        }
        #endregion

        #region Grava dados da conectividade/webservice (conexao.gat)
        /// <summary>
        /// Appends the connection settings to conexao.gat as six lines: server address, user,
        /// password, company, fetch interval and send interval. Existing content is kept, so
        /// repeated calls add further blocks; returns false on any error.
        /// </summary>
        public static bool gravaDadosWebService(OpcoesLocais opcoes)
        {
            try
            {
                string arqConexao = ".\\CalteNor//conexao.gat";
                if (!File.Exists(arqConexao))
                {
                    // Creating the file for the first time also triggers the log pruning.
                    File.Create(arqConexao).Close();
                    apagaLogs();
                }

                TextWriter arquivoConexao = File.AppendText(arqConexao);
                arquivoConexao.WriteLine(opcoes.enderecoServidor);
                arquivoConexao.WriteLine(opcoes.usuario);
                arquivoConexao.WriteLine(opcoes.senha);
                arquivoConexao.WriteLine(opcoes.empresa);
                arquivoConexao.WriteLine(opcoes.timeBuscaXml);
                arquivoConexao.WriteLine(opcoes.timeEnviaXml);

                arquivoConexao.Close();
            }
            catch (Exception ex) { return false; }

            return true;
        }
        #endregion

        #region Limpa arquivos auxiliares

        /// <summary>
        /// Deletes three auxiliary connection files if present, two relative to the working folder
        /// and one in the data folder; exceptions from a deletion are not caught here.
        /// </summary>
        public static void limpa_arqs_aux()
        {
            FileInfo oFileInfo = new FileInfo("path_conect.gat");
            if (oFileInfo.Exists)
            {
                oFileInfo.Delete();
            }

            FileInfo oFileInfoConect = new FileInfo(".\\CalteNor//conexao.gat");
            if (oFileInfoConect.Exists)
            {
                oFileInfoConect.Delete();
            }

            FileInfo oFileInfoLicCli = new FileInfo("conect.gat");
            if (oFileInfoLicCli.Exists)
            {
                oFileInfoLicCli.Delete();
            }


        }
        #endregion
        #endregion
    }
}
