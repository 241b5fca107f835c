/*
 * Turns the return and error files left in a company's return folder into records for the ERP.
 * Each private process method takes one pending request id and looks for a return XML first, then
 * an .err file. It reads the status code, passes the outcome to a result or error writer, and
 * deletes the pending request in the local XmlPendente folder and the return file once the case is
 * settled. The writers shown fill a DadosNFe or DadosConfirmaNFe and push it through a new
 * XmlTransacaoManager with open, add and close in that order. The distribution paths also sweep
 * the dfe subfolder, forwarding full documents before summaries and deleting what they read. A
 * false result comes from finding no file, from codes answered with false, or from a logged
 * exception.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using NFe.Components;
using NFe.Settings;

using System.Text;

namespace SyraRio
{
    public static partial class Utils
    {
        #region MDF-e(CONSULTA MDF-e - DEST -> SEFAZ)

        /// <summary>
        /// Records a failed non-closed MDF-e query for one access key: situacao is always "64",
        /// motivo is a fixed text and the detailed error goes to descricaoCompleta, while protocol,
        /// status and xml stay empty.
        /// </summary>
        public static void ErroProcessandoConsMDFeNaoEnc(string chaveAcesso, string motivo)
        {
            var dadosNFe = new DadosNFe();
            dadosNFe.processo = "ProcessaResultadoConsMDFeNaoEnc";
            dadosNFe.chaveAcesso = chaveAcesso;
            dadosNFe.motivo = "XML não processado por erro";
            dadosNFe.protocolo = "";
            dadosNFe.situacao = "64";
            dadosNFe.status = "";
            dadosNFe.descricaoCompleta = motivo;
            // The company id is read from the local options on every call, so the record carries
            // whatever company is configured at that moment.
            dadosNFe.idEmpresa = getOpcoesLocais().empresa;
            dadosNFe.xml = "";
            // The manager is opened on the record name, given one record and then closed; every
            // writer here keeps that open, add, close order.
            var xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        #endregion

        #region NFE(CONFIRMAR RECEBIMENTO DO DOWN NFE -> SEFAZ)

        /// <summary>
        /// Queues a confirmation for a downloaded NF-e. Unlike the other writers, which store the
        /// key as received, this one passes the key through trataChaveAcessoXml first.
        /// </summary>
        public static void ConfirmaRecebimentoDownNFe(string chaveAcesso)
        {
            var dadosConfirmaNFe = new DadosConfirmaNFe();
            dadosConfirmaNFe.processo = "ConfirmaRecebimentoDownNFe";
            dadosConfirmaNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosConfirmaNFe.idEmpresa = getOpcoesLocais().empresa;

            var xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConfirmaNFe);
            xmlTransacaoManager.close();
        }

        #endregion

        #region NFE(DOWN NFe -> SEFAZ E SEFAZ -> ERP)

        /// <summary>
        /// Writes the result of a download request, keeping cStat as the status and the XML exactly
        /// as received.
        /// </summary>
        public static void ProcessaResultadoDownNFe(string chaveAcesso, string cStat, string xMotivo, string xml)
        {
            var dadosNFe = new DadosNFe();
            dadosNFe.processo = "ProcessaResultadoDownNFe";
            dadosNFe.chaveAcesso = chaveAcesso;
            dadosNFe.motivo = xMotivo;
            dadosNFe.protocolo = "";

            // situacao is "21" when cStat is "140" or xml has content. It is "66" only when cStat
            // differs from "140" and xml is empty. Example: cStat "138" with empty xml gives "66",
            // and the same cStat with a document gives "21". The xml test runs only when cStat is
            // not "140".
            if (cStat.Equals("140"))
            {
                dadosNFe.situacao = "21";
            }
            else if (xml.Equals(""))
            {
                dadosNFe.situacao = "66";
            }
            else
            {
                dadosNFe.situacao = "21";
            }

            dadosNFe.status = cStat;
            dadosNFe.descricaoCompleta = "";
            dadosNFe.idEmpresa = getOpcoesLocais().empresa;
            dadosNFe.xml = xml;

            var xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Error variant of the download result: situacao "64", empty status and xml, the detail in
        /// descricaoCompleta and motivo_principal as the headline.
        /// </summary>
        public static void ErroProcessandoDownNFe(string chaveAcesso, string motivo, string motivo_principal)
        {
            var dadosNFe = new DadosNFe();
            dadosNFe.processo = "ProcessaResultadoDownNFe";
            dadosNFe.chaveAcesso = chaveAcesso;

            // An empty motivo_principal falls back to the fixed text. The .err branch of
            // processaDownloadNFe passes "" to get this default.
            if (motivo_principal.Equals(""))
            {
                dadosNFe.motivo = "XML não processado por erro";
            }
            else
            {
                dadosNFe.motivo = motivo_principal;
            }
            
            dadosNFe.protocolo = "";
            dadosNFe.situacao = "64";
            dadosNFe.status = "";
            dadosNFe.descricaoCompleta = motivo;
            dadosNFe.idEmpresa = getOpcoesLocais().empresa;
            dadosNFe.xml = "";
            var xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        #endregion

        #region NFE(NOTAS SEM ASSINATURA -> ERP)

        /// <summary>
        /// Forwards a note that arrived without signature. tipo selects the processo name, and
        /// situacao and xml pass through unchanged.
        /// </summary>
        public static void ProcessaNotaSemAssinatura(string chaveAcesso, string motivo, string tipo, string xml,
            string situacao)
        {
            var dadosNFe = new DadosNFe();

            // The comparisons are case-sensitive. Any tipo other than the four listed leaves
            // processo as DadosNFe initializes it.
            if (tipo.Equals("NFE_APROV")) { dadosNFe.processo = "ProcessaResultadoNfeApro"; }
            else if (tipo.Equals("NFE_CANC")) { dadosNFe.processo = "ProcessaResultadoNfeCanc"; }
            else if (tipo.Equals("NFE_DENE")) { dadosNFe.processo = "ProcessaResultadoNfeDene"; }
            else if (tipo.Equals("NFE_INU")) { dadosNFe.processo = "ProcessaResultadoNfeInut"; }

            dadosNFe.chaveAcesso = chaveAcesso;
            dadosNFe.motivo = motivo;
            dadosNFe.protocolo = "";
            dadosNFe.situacao = situacao;
            dadosNFe.status = "";
            dadosNFe.descricaoCompleta = "";
            dadosNFe.idEmpresa = getOpcoesLocais().empresa;
            dadosNFe.xml = xml;

            var xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }


        #endregion

        #region MDF-e(PEDIDO NAO ENCERRADO MDF-e -> SEFAZ E SEFAZ -> ERP)

        /// <summary>
        /// Settles one non-closed MDF-e query identified by idArq. A return XML takes precedence
        /// over the .err file, and if neither exists the result is false.
        /// </summary>
        private static bool processaConsMDFeNaoEncerrado(Empresa emp, string idArq)
        {
            try
            {
                if (new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-ret-cons-mdfe-naoenc.xml").Exists)
                {
                    //ArqRetorno
                    var dadosInfoXML = XMLNFeUtils.lerXMLRetConsMDFeNaoEnc(emp.PastaXmlRetorno + "\\" + idArq + "-ret-cons-mdfe-naoenc.xml");
                    // Codes 132 and 609 take the same steps as the catch-all branch below: forward
                    // the list of MDF-e keys, then delete the pending request and the return file.
                    if (dadosInfoXML.cStat.Equals("132") || dadosInfoXML.cStat.Equals("609"))
                    {
                        ProcessaResultadoConsMDFeNaoEnc(idArq, dadosInfoXML.cStat, dadosInfoXML.xMotivo, "", dadosInfoXML._list_chMDFe);
                        // The deletions come after the writer call, so if the writer throws, both
                        // files remain and the handler below logs the error and returns false.
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-cons-mdfe-naoenc.xml");
                        apagarXml(emp.PastaXmlRetorno, idArq + "-ret-cons-mdfe-naoenc.xml");
                        return true;
                    }
                    // For 103 and 105 both files are left in place and true is returned.
                    if (dadosInfoXML.cStat.Equals("103") || dadosInfoXML.cStat.Equals("105"))
                    {
                        return true;
                    }
                    // For 106 and 137 the files are also left in place, but the result is false.
                    if (dadosInfoXML.cStat.Equals("106") || dadosInfoXML.cStat.Equals("137"))
                    {
                        return false;
                    }

                    //Todos demais erros
                    ProcessaResultadoConsMDFeNaoEnc(idArq, dadosInfoXML.cStat, dadosInfoXML.xMotivo, "", dadosInfoXML._list_chMDFe);
                    apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-cons-mdfe-naoenc.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-ret-cons-mdfe-naoenc.xml");
                    return true;
                }

                //ArqErro
                if (new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-ret-cons-mdfe-naoenc.err").Exists)
                {
                    // The message read from the .err file becomes the detail text, and then the
                    // pending request and the .err file are deleted. This branch runs only when no
                    // return XML exists.
                    var motivo = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + idArq + "-ret-cons-mdfe-naoenc.err");
                    ErroProcessandoConsMDFeNaoEnc(idArq, motivo);
                    apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-cons-mdfe-naoenc.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-ret-cons-mdfe-naoenc.err");
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception from the file reads, the parsing or the writers is logged with the
                // method name and ends in false. Files already deleted stay deleted.
                gravaLogs("processaConsMDFeNaoEncerrado() -> " + e.Message);
            }
            return false;
        }



        #endregion

        #region MDF-e(PEDIDO EVENT MDF-e -> SEFAZ E SEFAZ -> ERP)

        /// <summary>
        /// Settles one MDF-e event request in a fixed order: first the situation check, then the
        /// "-eve.xml" return by cStat, then the "-eve.err" file.
        /// </summary>
        private static bool processaConsMDFeEVENT(Empresa emp, string idArq)
        {
            try
            {
                // When verificaDadosSituacaoMDFe reports true, nothing else is done for this id.
                if (verificaDadosSituacaoMDFe(idArq, emp, "-ped-eve.xml")) { return true; }

                if (new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-eve.xml").Exists)
                {
                    //ArqRetorno
                    var dadosInfoXML = XMLNFeUtils.lerXMLRetConsMDFeEVENT(emp.PastaXmlRetorno + "\\" + idArq + "-eve.xml");
                    // For 103, 104, 105 and 107 nothing further is read or deleted.
                    if (dadosInfoXML.cStat.Equals("103") || dadosInfoXML.cStat.Equals("104")
                                                            || dadosInfoXML.cStat.Equals("105") || dadosInfoXML.cStat.Equals("107"))
                    {
                        return true;
                    }

                    // xml stays empty unless a branch below loads a document, so the 631 branch
                    // and the catch-all forward an empty document.
                    string xml = "";
                    // For 101, the authorized event file is looked up in the sent folder that
                    // DiretorioSalvarComo names for the current date, under the name
                    // idArq_tpEvento_nSeq-procEventoMDFe.xml.
                    if (dadosInfoXML.cStat.Equals("101"))
                    {
                        var pastaenviados = emp.PastaXmlEnviado + "\\" +
                                 PastaEnviados.Autorizados.ToString() + "\\" +
                                 emp.DiretorioSalvarComo.ToString(DateTime.Now);

                        string nSeqEvento = dadosInfoXML.nSeqEvento;
                        // Normalizes the sequence to two characters. "1" becomes "01", "012"
                        // becomes "12" because the first character is dropped, and values of
                        // length 2 or any other length pass through unchanged.
                        if (nSeqEvento.Length == 1) { nSeqEvento = "0" + nSeqEvento; }
                        else if (nSeqEvento.Length == 3) { nSeqEvento = nSeqEvento.Substring(1, 2); }

                        xml = XMLNFeUtils.getConteudoArq(pastaenviados + "\\" + idArq + "_"
                                                         + dadosInfoXML.tpEvento + "_"
                                                         + nSeqEvento + "-procEventoMDFe.xml", Encoding.UTF8);
                        //Procura o MDF-e no dia 1 do mes atual
                        if (xml.Equals(""))
                        {
                            //Tratamento efetuado nos dias 01 de cada mes, pois o sistema NFETools trata gravando os arquivos enviados e retornos com base na data de 01 do mes anterior, como se constuma ter os mesmos lotes que foram enviados no mês anterior, nesse caso vamos verificar na pasta do mes anterior o arquivo foi autorizado, assim caso não encontre no dia 01 do mes atual a pasta atual do sistema NFeTools, iremos buscar no mes atual -1
                            var data = DateTime.Now;
                            // Previous-month fallback: the month is decremented, and month 1 wraps
                            // to 12 with the year reduced by one. The folder name is the year as
                            // four digits followed by the month as two, so month 3 of a year gives
                            // that year followed by "02".
                            int mes_retroativo = data.Month; 
                            int ano = data.Year; 
                            mes_retroativo = mes_retroativo - 1;
                            if (mes_retroativo == 0) { mes_retroativo = 12; ano = ano - 1; }
                            // This folder string ends with "//" and idArq is appended to it
                            // directly, whereas the first lookup inserts "\\" before idArq itself.
                            string patchData = ano.ToString("0000") + mes_retroativo.ToString("00") + @"//";
                            pastaenviados = emp.PastaXmlEnviado + "\\" +
                                 PastaEnviados.Autorizados.ToString() + @"\" +
                                 patchData;
                            xml = XMLNFeUtils.getConteudoArq(pastaenviados + idArq + "_"
                                                         + dadosInfoXML.tpEvento + "_"
                                                         + nSeqEvento + "-procEventoMDFe.xml", Encoding.UTF8);
                        }

                        // The result is forwarded whether or not a file was found, possibly with
                        // an empty xml, and then both the pending request and the return file are
                        // deleted.
                        ProcessaResultadoConsMDFeEVENT(idArq, dadosInfoXML.cStat, dadosInfoXML.xMotivo, "", xml, "");
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-eve.xml");
                        apagarXml(emp.PastaXmlRetorno, idArq + "-eve.xml");
                        return true;
                    }
                    // For 134, 135 and 136, the event type and sequence are read from the return
                    // XML by regex, taking the first occurrence of each tag. The sequence is
                    // normalized as in the 101 branch.
                    if (dadosInfoXML.cStat.Equals("134") || dadosInfoXML.cStat.Equals("135") || dadosInfoXML.cStat.Equals("136"))
                    {
                        xml = XMLNFeUtils.getConteudoArq(emp.PastaXmlRetorno + "\\" + idArq + "-eve.xml", Encoding.UTF8);

                        var exTPEVENTO = new Regex(@"(<tpEvento>)(.*?)(</tpEvento>)");
                        var exNSEQEVENTO = new Regex(@"(<nSeqEvento>)(.*?)(</nSeqEvento>)");

                        Match maTPEVENTO = exTPEVENTO.Match(xml);
                        Match maNSEQEVENTO = exNSEQEVENTO.Match(xml);

                        string tpEvento = ""; string nSeqEvento = "";
                        if (maTPEVENTO.Success) { tpEvento = maTPEVENTO.Groups[2].Value; }
                        if (maNSEQEVENTO.Success) { nSeqEvento = maNSEQEVENTO.Groups[2].Value;
                            if (nSeqEvento.Length == 1) { nSeqEvento = "0" + nSeqEvento; }
                            else if (nSeqEvento.Length == 3) { nSeqEvento = nSeqEvento.Substring(1, 2); }
                        }

                        // Only these three event types are looked up in the sent folders. The
                        // branch is chosen by the regex value, while the file name uses
                        // dadosInfoXML.tpEvento.
                        if (tpEvento.Equals("110112") || tpEvento.Equals("110114") || tpEvento.Equals("110115"))
                        {
                            var pastaenviados = emp.PastaXmlEnviado + "\\" +
                                     PastaEnviados.Autorizados.ToString() + "\\" +
                                     emp.DiretorioSalvarComo.ToString(DateTime.Now);

                            var patchLugarArquivo = pastaenviados + "\\" + idArq + "_"
                                                        + dadosInfoXML.tpEvento + "_" + nSeqEvento + "-procEventoMDFe.xml";

                            xml = XMLNFeUtils.getConteudoArq(patchLugarArquivo, Encoding.UTF8);
                            //Procura o MDF-e no dia 1 do mes atual
                            if (xml.Equals(""))
                            {
                                //Tratamento efetuado nos dias 01 de cada mes, pois o sistema NFETools trata gravando os arquivos enviados e retornos com base na data de 01 do mes anterior, como se constuma ter os mesmos lotes que foram enviados no mês anterior, nesse caso vamos verificar na pasta do mes anterior o arquivo foi autorizado, assim caso não encontre no dia 01 do mes atual a pasta atual do sistema NFeTools, iremos buscar no mes atual -1
                                var data = DateTime.Now;
                                // Same previous-month fallback as in the 101 branch, with the same
                                // folder naming.
                                int mes_retroativo = data.Month;
                                int ano = data.Year;
                                mes_retroativo = mes_retroativo - 1;
                                if (mes_retroativo == 0) { mes_retroativo = 12; ano = ano - 1; }
                                string patchData = ano.ToString("0000") + mes_retroativo.ToString("00") + @"//";
                                pastaenviados = emp.PastaXmlEnviado + "\\" +
                                     PastaEnviados.Autorizados.ToString() + @"\" +
                                     patchData;
                                xml = XMLNFeUtils.getConteudoArq(pastaenviados + idArq + "_"
                                                             + dadosInfoXML.tpEvento + "_"
                                                             + nSeqEvento + "-procEventoMDFe.xml", Encoding.UTF8);
                            }


                            // The forwarded cStat and message are replaced by fixed values chosen
                            // by event type: 110115 gives "98", 110112 gives "132", and 110114
                            // keeps the default "99".
                            var msg = "Condutor registrado e incluido a MDF-e";
                            var cStat = "99";

                            if (tpEvento.Equals("110115"))
                            {
                                msg = "DF-e registrado e incluido a MDF-e";
                                cStat = "98";
                            }
                            else if (tpEvento.Equals("110112"))
                            {
                                msg = "Encerramento de MDF-e homologado";
                                cStat = "132";
                            }

                            // After forwarding, both the pending request and the return file are
                            // deleted, as in the 101 branch.
                            ProcessaResultadoConsMDFeEVENT(idArq, cStat, msg, "", xml, "");
                            apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-eve.xml");
                            apagarXml(emp.PastaXmlRetorno, idArq + "-eve.xml");
                            return true;

                        }

                        // Other event types first go through trataSituacaoMDFe, and then the
                        // return XML text is forwarded. This branch itself deletes only the return
                        // file, not the pending request.
                        trataSituacaoMDFe(idArq, emp, "-ped-eve.xml");
                        ProcessaResultadoConsMDFeEVENT(idArq, dadosInfoXML.cStat, dadosInfoXML.xMotivo, "", xml, "");
                        apagarXml(emp.PastaXmlRetorno, idArq + "-eve.xml");
                        return true;
                    }
                    // 631 takes the same steps as the branch above, but xml is still empty at this
                    // point.
                    if (dadosInfoXML.cStat.Equals("631"))
                    {
                        trataSituacaoMDFe(idArq, emp, "-ped-eve.xml");
                        ProcessaResultadoConsMDFeEVENT(idArq, dadosInfoXML.cStat, dadosInfoXML.xMotivo, "", xml, "");
                        apagarXml(emp.PastaXmlRetorno, idArq + "-eve.xml");
                        return true;
                    }

                    // For any other code, the event type is read from the pending request rather
                    // than the return. It is passed as the writer's last argument, and it is ""
                    // when the tag is absent.
                    var xmlsol = XMLNFeUtils.getConteudoArq(@".\CalteNor//" + getCNPJ() + "//XmlPendente//" + idArq + "-ped-eve.xml", Encoding.UTF8);

                    var exTPEVENTOEX = new Regex(@"(<tpEvento>)(.*?)(</tpEvento>)");
                    var exNSEQEVENTOEX = new Regex(@"(<nSeqEvento>)(.*?)(</nSeqEvento>)");

                    Match maTPEVENTOEX = exTPEVENTOEX.Match(xmlsol);
                    Match maNSEQEVENTOEX = exNSEQEVENTOEX.Match(xmlsol);

                    string tpEventoEX = ""; string nSeqEventoEX = "";
                    if (maTPEVENTOEX.Success) { tpEventoEX = maTPEVENTOEX.Groups[2].Value; }
                    if (maNSEQEVENTOEX.Success) { nSeqEventoEX = maNSEQEVENTOEX.Groups[2].Value; if (nSeqEventoEX.Length == 1) { nSeqEventoEX = "0" + nSeqEventoEX; } }
                    //Todos demais erros
                    ProcessaResultadoConsMDFeEVENT(idArq, dadosInfoXML.cStat, dadosInfoXML.xMotivo, "", xml, tpEventoEX);
                    apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-eve.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-eve.xml");
                    return true;
                }

                //ArqErro
                if (new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-eve.err").Exists)
                {
                    // The .err branch hands the file's message to ErroProcessandoConsNFeEVENT,
                    // then deletes the pending request and the .err file.
                    var motivo = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + idArq + "-eve.err");
                    ErroProcessandoConsNFeEVENT(idArq, motivo);
                    apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-eve.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-eve.err");
                    return true;
                }
            }
            catch (Exception e)
            {
                gravaLogs("processaConsMDFeEVENT() -> " + e.Message);
            }
            return false;
        }

        #endregion

        #region SEFAZ -> ERP E NFE E NFC-E DESTINATÁRIO

        /// <summary>
        /// Settles one NF-e download request. idArq carries the access key and the lot number
        /// joined by "-".
        /// </summary>
        private static bool processaDownloadNFe(Empresa emp, string idArq)
        {
            try
            {
                // Example: "K-42" gives chave "K" and numLote "42". An idArq without "-" makes
                // partes[1] throw, which is logged and yields false. An idArq that starts with "-"
                // gives an empty chave.
                var partes = Regex.Split(idArq, "-");
                var numLote = partes[1];
                var chave = partes[0];

                // The return and error files are named by lot number, while the pending request is
                // named key-lot-nfe-down.xml.
                if (new FileInfo(emp.PastaXmlRetorno + "\\" + numLote + "-dist-dfe.xml").Exists)
                {
                    //ArqRetorno
                    var dadosInfoXML = XMLNFeUtils.lerXMLRetConsNFeDest(emp.PastaXmlRetorno + "\\" + numLote + "-dist-dfe.xml");
                    // For 138 with a key, the key's own document is taken from the dfe folder. 138
                    // with an empty key skips to the summary sweep below.
                    if (dadosInfoXML.cStat.Equals("138"))
                    {
                        if (!chave.Equals(""))
                        {
                            // getXmlDownNFeDest deletes the file it returns, so the later sweep
                            // cannot forward this key a second time.
                            var xml = getXmlDownNFeDest(emp.PastaXmlRetorno + "//dfe", chave);
                            if (!xml.Equals(""))
                            {
                                ProcessaResultadoDownNFe(chave, dadosInfoXML.cStat, dadosInfoXML.xMotivo, xml);
                                apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", chave + "-" + numLote + "-nfe-down.xml");
                                apagarXml(emp.PastaXmlRetorno, numLote + "-dist-dfe.xml");
                                // Also removes the dfe entry named after the lot and the returned
                                // ultNSU.
                                apagarXml(emp.PastaXmlRetorno + @"\dfe\", numLote + "-" + dadosInfoXML.ultNSU);
                                // Pauses 60000 ms, which is one minute, then sweeps dfe for other
                                // full documents and forwards each with the same cStat and
                                // message.
                                Thread.Sleep(60000);
                                getXmlDownNFeDestEnviaErp(emp.PastaXmlRetorno + "//dfe", dadosInfoXML.cStat, dadosInfoXML.xMotivo);

                                return true;
                            }
                            else
                            {
                                //Efetua a baixa na chave em questão e tambem considera os outros documentos que possam ter chegado.
                                Thread.Sleep(60000);
                                // When the key's own document is missing, the other documents are
                                // still forwarded after the same one-minute pause, and then the
                                // key is reported as an error with both texts.
                                getXmlDownNFeDestEnviaErp(emp.PastaXmlRetorno + "//dfe", dadosInfoXML.cStat, dadosInfoXML.xMotivo);

                                ErroProcessandoDownNFe(chave, "XML de Download não localizado. Por favor faça uma nova requisição.", "XML de Download não localizado. Por favor faça uma nova requisição em 1 Hora para evitar consumo indevido.");
                                apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", chave + "-" + numLote + "-nfe-down.xml");
                                apagarXml(emp.PastaXmlRetorno, numLote + "-dist-dfe.xml");
                                // The full-document sweep has already run and deleted its files,
                                // so getXmlConsNFeDest now collects only what is left. That
                                // remainder is sent as a 138 summary list under the company CNPJ.
                                var xmlRef = getXmlConsNFeDest(emp.PastaXmlRetorno + "\\dfe");
                                if(!xmlRef.Equals("")) {
                                    ProcessaResultadoConsNFeDest(getCNPJ(), "138", "Documento(s) localizado(s) juntamente na Requisição XML.", xmlRef);
                                }

                                return true;
                            }
                        }

                        //Tratamento para caso chegue xml para baixar no meio da consulta.
                        var xmlDownAbertura = getXmlConsNFeDest(emp.PastaXmlRetorno + "\\dfe");

                        // With an empty key, leftover dfe files are still sent as a summary list.
                        // Because no return statement follows, this path ends in false and keeps
                        // the pending request and the return file.
                        if (!xmlDownAbertura.Equals(""))
                        {
                            ProcessaResultadoConsNFeDest(getCNPJ(), "138", "Documento(s) localizado(s) juntamente na Requisição XML.", xmlDownAbertura);
                        }
                    }
                    else if (dadosInfoXML.cStat.Equals("103") || dadosInfoXML.cStat.Equals("105"))
                    {
                        // For 103 and 105 nothing is deleted and true is returned. 106 returns
                        // false, and any unlisted code falls through to false as well.
                        return true;
                    }
                    else if (dadosInfoXML.cStat.Equals("106"))
                    {
                        return false;
                    }
                    else if (dadosInfoXML.cStat.Equals("656"))
                    {
                        // 656 and 137 are handled the same way: the message is used as both detail
                        // and headline, and the pending request and the return file are deleted.
                        ErroProcessandoDownNFe(chave, dadosInfoXML.xMotivo, dadosInfoXML.xMotivo);
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", chave + "-" + numLote + "-nfe-down.xml");
                        apagarXml(emp.PastaXmlRetorno, numLote + "-dist-dfe.xml");
                        return true;
                    }
                    else if (dadosInfoXML.cStat.Equals("137"))
                    {
                        ErroProcessandoDownNFe(chave, dadosInfoXML.xMotivo, dadosInfoXML.xMotivo);
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", chave + "-" + numLote + "-nfe-down.xml");
                        apagarXml(emp.PastaXmlRetorno, numLote + "-dist-dfe.xml");
                        return true;
                    }
                }
                else
                {
                    //ArqErro
                    if (
                        new FileInfo(emp.PastaXmlRetorno + "\\" + numLote + "-con-dist-dfe.err")
                            .Exists)
                    {
                        // Passing "" as the headline makes ErroProcessandoDownNFe use its fixed
                        // text.
                        var motivo = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + numLote + "-con-dist-dfe.err");
                        ErroProcessandoDownNFe(chave, motivo, "");
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", chave + "-" + numLote + "-nfe-down.xml");
                        apagarXml(emp.PastaXmlRetorno, numLote + "-con-dist-dfe.err");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                gravaLogs("processaDownloadNFe() -> " + e.Message);
            }

            // Reached when no file exists, for unlisted codes, for 138 with an empty key, or after
            // a logged exception.
            return false;
        }

        /// <summary>
        /// Returns the content of the first file in the folder whose name contains chave and a proc
        /// marker, and deletes that file. Returns "" when no name matches.
        /// </summary>
        private static string getXmlDownNFeDest(string pastaRetorno, string chave)
        {
            var arquivos = listNomeArq(pastaRetorno);
            var retorno = "";
            foreach (var nomeArq in arquivos)
            {
                // chave is used as a regex pattern, and "." in the markers matches any character,
                // so these tests behave like loose substring matches.
                if (new Regex(chave).IsMatch(nomeArq))
                {
                    if (new Regex("-procNFe.xml").IsMatch(nomeArq) || new Regex("-procEventoNFe.xml").IsMatch(nomeArq))
                    {
                        var d = new FileInfo(pastaRetorno + "\\" + nomeArq);
                        var xml = XMLNFeUtils.getConteudoArq(pastaRetorno + "\\" + nomeArq, Encoding.UTF8);
                        // Deleting the file right after reading it means a second call for the
                        // same key returns "".
                        d.Delete();
                        return xml;
                    }
                }
            }

            return retorno;
        }

        /// <summary>
        /// Forwards every full document or event file in the folder as a download result with the
        /// given status and message, deleting each one. The key is derived from the file name by
        /// trataChavePadrao with the pattern [0-9]+.
        /// </summary>
        private static void getXmlDownNFeDestEnviaErp(string pastaRetorno, string status, string motivo)
        {
            var arquivos = listNomeArq(pastaRetorno);
            foreach (var nomeArq in arquivos)
            {
                if (new Regex("-procNFe.xml").IsMatch(nomeArq) || new Regex("-procEventoNFe.xml").IsMatch(nomeArq))
                {
                    var d = new FileInfo(pastaRetorno + "\\" + nomeArq);
                    var xml = XMLNFeUtils.getConteudoArq(pastaRetorno + "\\" + nomeArq, Encoding.UTF8);
                    var chave = trataChavePadrao(d.Name, "[0-9]+");
                    d.Delete();
                    ProcessaResultadoDownNFe(chave, status, motivo, xml);
                }
            }            
        }

        /// <summary>
        /// Concatenates every non-empty file in the folder into one string with "@" after each
        /// entry, and deletes every file it visits, whether empty or not.
        /// </summary>
        private static string getXmlConsNFeDest(string pastaRetorno)
        {
            var arquivos = listNomeArq(pastaRetorno);
            var retorno = "";
            foreach (var nomeArq in arquivos)
            {
                var xml = XMLNFeUtils.getConteudoArq(pastaRetorno + "\\" + nomeArq, Encoding.UTF8);
                if (!xml.Equals(""))
                {
                    // The NSU is the second "-" separated part of the file name. It is injected
                    // into every <resNFe opening tag, so a file named "x-17-y.xml" yields <resNFe
                    // NSU="17". A name without "-" throws here, and the exception reaches the
                    // caller's handler.
                    var arrayArquivo = Regex.Split(nomeArq, "-");

                    xml = Regex.Replace(xml, "<resNFe", "<resNFe NSU=\"" + arrayArquivo[1] + "\"");

                    retorno = retorno + xml;
                    retorno = retorno + "@";
                }

                var d = new FileInfo(pastaRetorno + "\\" + nomeArq);
                d.Delete();
            }

            return retorno;
        }

        /// <summary>
        /// Runs one step of the distribution query for idArq. When the returned ultNSU equals
        /// maxNSU, the cycle ends. Otherwise, for every code but 656, the pending request is
        /// rewritten with the new ultNSU and handed back to the send folder. qtdInteracao is reset
        /// to zero in the maxNSU, 138, 137 and 656 paths.
        /// </summary>
        private static bool processaConsNFeDest(Empresa emp, string idArq, ref int qtdInteracao)
        {
            try
            {
                if (new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-dist-dfe.xml").Exists)
                {
                    //ArqRetorno
                    var dadosInfoXML =
                        XMLNFeUtils.lerXMLRetConsNFeDest(emp.PastaXmlRetorno + "\\" + idArq + "-dist-dfe.xml");

                    // The comparison is between strings, so "10" and "010" count as different
                    // values.
                    if (dadosInfoXML.ultNSU.Equals(dadosInfoXML.maxNSU))
                    {
                        // Full documents are forwarded before the summary sweep; otherwise the
                        // sweep would collect them as summaries.
                        getXmlDownNFeDestEnviaErp(emp.PastaXmlRetorno + "//dfe", dadosInfoXML.cStat, "XML de NF-e Retornado.");
                        dadosInfoXML.xml = getXmlConsNFeDest(emp.PastaXmlRetorno + "\\dfe");

                        // When the dfe folder held nothing, the raw return is forwarded instead.
                        // "@" is appended when it has content, matching the sweep's format.
                        if (dadosInfoXML.xml.Equals(""))
                        {
                            dadosInfoXML.xml = XMLNFeUtils.getConteudoArq(emp.PastaXmlRetorno + "\\" + idArq + "-dist-dfe.xml", Encoding.UTF8);
                            if (!dadosInfoXML.xml.Equals(""))
                            {
                                dadosInfoXML.xml = dadosInfoXML.xml + "@";
                            }
                        }

                        ProcessaResultadoConsNFeDest(idArq, dadosInfoXML.cStat, dadosInfoXML.xMotivo, dadosInfoXML.xml);
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-con-dist-dfe.xml");
                        apagarXml(emp.PastaXmlRetorno, idArq + "-dist-dfe.xml");
                        qtdInteracao = 0;
                        return true;
                    }

                    // 138 forwards documents and summaries, reports the new ultNSU, and goes on to
                    // the rewrite without pausing.
                    if (dadosInfoXML.cStat.Equals("138"))
                    {
                        getXmlDownNFeDestEnviaErp(emp.PastaXmlRetorno + "//dfe", dadosInfoXML.cStat, "XML de NF-e Retornado.");
                        dadosInfoXML.xml = getXmlConsNFeDest(emp.PastaXmlRetorno + "\\dfe");

                        ProcessaResultadoConsNFeDest(idArq, dadosInfoXML.cStat, dadosInfoXML.xMotivo, dadosInfoXML.xml);
                        enviaStatusConsultaNFeDest(1, "ultNSU " + dadosInfoXML.ultNSU + " (Nova consulta em 1 Hora)", dadosInfoXML.maxNSU);
                        qtdInteracao = 0;
                    }
                    else if (dadosInfoXML.cStat.Equals("137"))
                    {
                        var xml = XMLNFeUtils.getConteudoArq(emp.PastaXmlRetorno + "\\" + idArq + "-dist-dfe.xml", Encoding.UTF8);
                        ErroProcessandoConsNFeDest(idArq, xml, "Atualizando último NSU para consulta para " + dadosInfoXML.ultNSU, xml + "@", "54");
                        enviaStatusConsultaNFeDest(1, "ultNSU " + dadosInfoXML.ultNSU + " (Nova consulta em 1 Hora)", dadosInfoXML.maxNSU);
                        qtdInteracao = 0;
                        // Blocks the thread for 3678000 ms, which is 61 minutes 18 seconds, before
                        // the request is rewritten and sent again.
                        Thread.Sleep(3678000);
                    }
                    else if (dadosInfoXML.cStat.Equals("656"))
                    {
                        // 656 ends the cycle: the return text is passed both as-is and with "@",
                        // and the return file, the pending request and any .err are deleted.
                        var xml = XMLNFeUtils.getConteudoArq(emp.PastaXmlRetorno + "\\" + idArq + "-dist-dfe.xml", Encoding.UTF8);
                        ErroProcessandoConsNFeDest(idArq, xml, dadosInfoXML.xMotivo, xml + "@", "");
                        apagarXml(emp.PastaXmlRetorno, idArq + "-dist-dfe.xml");
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-con-dist-dfe.xml");
                        apagarXml(emp.PastaXmlRetorno, idArq + "-con-dist-dfe.err");
                        qtdInteracao = 0;
                        return true;
                    }
                    else
                    {
                        // Any other cStat also reports the status and waits the same 3678000 ms,
                        // but does not reset qtdInteracao.
                        enviaStatusConsultaNFeDest(1, "ultNSU " + dadosInfoXML.ultNSU + " (Nova consulta em 1 Hora)", dadosInfoXML.maxNSU);
                        Thread.Sleep(3678000);
                    }
                    
                   

                    // Reached for 138, 137 and unlisted codes: the pending request is read again
                    // so that its ultNSU can be replaced.
                    var xmlTemp = XMLNFeUtils.getConteudoArq(@".\CalteNor//" + getCNPJ() + "//XmlPendente//" + idArq + "-con-dist-dfe.xml", Encoding.UTF8);

                    // Group 2 holds the old value between the tags, and the rebuilt text is group
                    // 1, the new ultNSU, group 3 and group 4. Example: "<ultNSU>5</ultNSU>" with a
                    // returned "9" becomes "<ultNSU>9</ultNSU>". Without a match, the text is
                    // written back unchanged.
                    var exULTNSU = new Regex("(.*?<ultNSU>)(.*?)(</ultNSU>)(.*)");

                    var maULTNSU = exULTNSU.Match(xmlTemp);
                    var xmlAtualizado = "";

                    if (maULTNSU.Success)
                    {
                        xmlAtualizado = xmlAtualizado + maULTNSU.Groups[1].Value;
                        xmlAtualizado = xmlAtualizado + dadosInfoXML.ultNSU;
                        xmlAtualizado = xmlAtualizado + maULTNSU.Groups[3].Value;
                        xmlAtualizado = xmlAtualizado + maULTNSU.Groups[4].Value;
                    }
                    else
                    {
                        xmlAtualizado = xmlTemp;
                    }


                    StreamWriter sw = null;
                    try
                    {
                        // The old pending file is deleted and then recreated. The return file is
                        // deleted only after the write succeeds, so when writing fails it remains
                        // and false is returned.
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-con-dist-dfe.xml");
                        sw = File.CreateText(@".\CalteNor//" + getCNPJ() + "//XmlPendente//" + idArq + "-con-dist-dfe.xml");
                        sw.Write(xmlAtualizado);
                        sw.Close();
                        apagarXml(emp.PastaXmlRetorno, idArq + "-dist-dfe.xml");
                        // copyXmlTempNfe receives the rewritten pending file's name and the send
                        // folder.
                        copyXmlTempNfe(idArq + "-con-dist-dfe.xml", emp.PastaXmlEnvio);
                    }
                    catch (IOException e)
                    {
                        gravaLogs("editarXmls() -> " + e.Message);
                        if (sw != null) sw.Close();
                        return false;
                    }
                    catch (Exception e)
                    {
                        gravaLogs("editarXmls() -> " + e.Message);
                        if (sw != null) sw.Close();
                        return false;
                    }


                    return true;

                }
              
                //ArqErro
                if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + @"-con-dist-dfe.err").Exists)
                {
                    // The .err message is passed as both the second and third arguments, with the
                    // last two empty.
                    var motivo = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArq + @"-con-dist-dfe.err");
                    ErroProcessandoConsNFeDest(idArq, motivo, motivo, "", "");
                    apagarXml(@".\CalteNor//" + getCNPJ() + @"//XmlPendente", idArq + "-con-dist-dfe.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-con-dist-dfe.err");
                    return true;
                }
            }
            catch (Exception e)
            {
                gravaLogs("processaConsNFeDest() -> " + e.Message);
            }

            return false;
        }

        #endregion

        #region MANIF

        /// <summary>
        /// Settles one manifestation request. Its return and error files are named by an id that
        /// trataChavePadrao derives from idArq, which may contain an underscore between two digit
        /// runs.
        /// </summary>
        private static bool processaXMLManif(Empresa emp, string idArq)
        {
            try
            {
                //Aqui efetuo o tratamento para os arquivos da manifestação que na sua composição do nome possa existir o _ underline.
                var idArqManif = trataChavePadrao(idArq, "[0-9]+[_][0-9]+");

                //ArqRetorno
                if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArqManif + @"-ret-env-manif.xml").Exists) 
                {

                    var dadosInfoXMLR = XMLNFeUtils.lerXMLRetEnvManif(emp.PastaXmlRetorno + @"\" + idArqManif + @"-ret-env-manif.xml");
                    //Aqui eu verifico se o retorno é o mesmo retorno do Doc, mas com o erro no CDATA

                    if(dadosInfoXMLR.EventCStat != null && !dadosInfoXMLR.EventCStat.Equals("")) {

                        // A non-empty event-level cStat takes precedence over the batch cStat. It
                        // is forwarded with its message and an empty document, and then the
                        // pending request and the return file are deleted.
                        var cStat = dadosInfoXMLR.EventCStat;
                        var xMotivo = dadosInfoXMLR.EventXMotivo;
                        var xml = ""; //Não tratar pra não pegar o lixo retornado para o CDATA
                        
                        ProcessaResultadoManif(idArqManif,cStat,xMotivo,xml);
                        apagarXml(@".\CalteNor//" + getCNPJ() + "//XmlPendente", idArqManif + @"-env-manif.xml");
                        apagarXml(emp.PastaXmlRetorno, idArqManif + @"-ret-env-manif.xml");

                        return true;
                        
                    }
                    else if (dadosInfoXMLR.cStat.Equals("103") || dadosInfoXMLR.cStat.Equals("105"))
                    {
                        // Without an event status, 103 and 105 return true and 106 returns false,
                        // none of them deleting anything. Any other batch cStat falls through to
                        // false and also leaves the files.
                        return true;
                    }

                    else if (dadosInfoXMLR.cStat.Equals("106"))
                    {
                        return false;
                    }
                }
                //ArqErro
                else if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArqManif + @"-ret-env-manif.err").Exists)
                {
                    // Checked only when no return XML exists. The message becomes the detail text
                    // with an empty headline, and then the pending request and the .err file are
                    // deleted.
                    var motivo = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArqManif + @"-ret-env-manif.err");
                    ErroProcessandoManif(idArqManif, motivo,"");
                    apagarXml(@".\CalteNor//" + getCNPJ() + @"//XmlPendente", idArqManif + @"-env-manif.xml");
                    apagarXml(emp.PastaXmlRetorno, idArqManif + @"-ret-env-manif.err");
                    return true;
                }
            }
            catch (Exception e)
            {
                // Exceptions, including one from reading a malformed return, are logged and yield
                // false.
                gravaLogs("processaXMLManif() -> " + e.Message);
            }
            return false;
        }
        #endregion
    }
}
