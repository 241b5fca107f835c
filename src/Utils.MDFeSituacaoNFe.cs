using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using NFe.Components;

namespace SyraRio
{
    public static partial class Utils
    {
        /// <summary>
        /// Método para processar as respostas XML de MDF-e
        /// </summary>
        /// <param name="emp">Informações parametrizadas da empresa</param>
        /// <param name="idArq">Caminho do arquivo</param>
        /// <param name="numTentativas">Quantidade de tentativas realizadas</param>
        public static bool precessaXMLMDFe(NFe.Settings.Empresa emp, string idArq, int numTentativas)
        {
            // Returning true tells the caller to drop idArq from the retry queue. Returning false
            // keeps it queued for the next attempt. Branches that fall through without returning
            // reach the num-lot.err check and the attempt limit of 9 at the end.
            try
            {
                FileInfo arq_MDFe_Err = new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-mdfe.err");
                FileInfo arq_Num_Lot = new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.xml");
                FileInfo arq_Num_Lot_Err = new FileInfo(emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.err");

                //Processar XML de erros
                if (arq_MDFe_Err.Exists)
                {
                    //Status 299 - XML de MDF-e Inconsistente
                    string erroMDFe = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + idArq + "-mdfe.err");

                    // The 299 result is recorded before the pending -mdfe.xml and the .err are
                    // deleted. Deleting them keeps the next call from picking up the same error.
                    ProcessaResultadoMDFe(idArq, "299", "XML MDF-e Inconsistente", "", "", "", erroMDFe, "", "");

                    //Deletar arquivos oriundo do retorno
                    apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-mdfe.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-mdfe.err");
                    return true;
                }
                else if (arq_Num_Lot.Exists)
                {
                    //Consultar o Retorno do Numero do lote
                    string numRec = XMLNFeUtils.getNumeroLoteGerado(emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.xml");
                    //Se tiver numero de recibo processar retorno
                    if (!numRec.Equals("0"))
                    {
                        // Adiciona zeros a esquerda
                        numRec = getZeroFillString(int.Parse(numRec), 15);
                        // Starts as the zero-padded lot number. For example, "123" becomes
                        // "000000000000123" (15 digits). int.Parse throws on non-numeric text or
                        // on values above int.MaxValue, and the outer catch then logs the error
                        // and returns false.
                        string keyGerada = numRec;

                        FileInfo arqRecibo = new FileInfo(emp.PastaXmlRetorno + "\\" + numRec + "-rec.xml");

                        //Caso exista arquivo do Recibo deve ter sido enviado
                        if (arqRecibo.Exists)
                        {
                            //Pegando os dados do recibo
                            DadosInfoRecibo diRecibo = new DadosInfoRecibo();
                            if (arqRecibo.Exists)
                            {
                                // From here on, protocol and error file names use the nRec read
                                // from the receipt, not the padded lot number.
                                diRecibo = NFe.Components.XMLNFeUtils.retornaDadosReciboMDFe(emp.PastaXmlRetorno + "\\" + numRec + "-rec.xml");
                                keyGerada = diRecibo.nRec; //Atribui a mesma key que foi anteriormente usada para enviar para sefaz
                            }
                            else
                            {
                                keyGerada = idArq;
                            }

                            //103 - Lote enviado.
                            //104 - Lote processado.
                            //105 - Lote em Processamento.
                            if (diRecibo.cStat.Equals("103") || diRecibo.cStat.Equals("104") || diRecibo.cStat.Equals("105"))
                            {
                                FileInfo arqProtRec = new FileInfo(emp.PastaXmlRetorno + "\\" + keyGerada + "-pro-rec.xml");

                                // Se o arquivo existir significa que a Nota foi processada
                                if (arqProtRec.Exists)
                                {
                                    //Pega os dados de retorno do Protocolo
                                    DadosInfoProcRec dpr = NFe.Components.XMLNFeUtils.retornaDadosProcMDFe(emp.PastaXmlRetorno + "\\" + keyGerada + "-pro-rec.xml");

                                    // Quando a Sefaz Estadual ( cUF ) não contém a nota na base e Sefaz Nacional indica em processamento
                                    if (!dpr.InfCStat.Equals("204"))
                                    {
                                        //Tratar o Retorno do Protocolo
                                        if (dpr.cStat.Equals("104"))
                                        {
                                            string statusUpdc = "0";
                                            string erroRetDp = "";
                                            string processado = "";

                                            // Under lot status 104 only InfCStat 100 counts as
                                            // authorized, with status 200 and the procMDFe content
                                            // from today's folder. Any other InfCStat is stored as
                                            // 299.
                                            if (dpr.InfCStat.Equals("100"))
                                            {
                                                //ID Arquivo que foi gerado o nome e chave inicial de envio
                                                statusUpdc = "200";
                                                erroRetDp = "Autorizado o uso do MDF-e";
                                                processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idArq + "-procMDFe.xml", System.Text.Encoding.UTF8);
                                            }
                                            else
                                            {
                                                //Status = 299 - XML de MDF-e Rejeitado
                                                //ID Arquivo que foi gerado o nome e chave inicial de envio
                                                statusUpdc = "299";
                                                erroRetDp = "XML de MDF-e Rejeitado";
                                            }

                                            // The result is recorded before the four files are
                                            // removed. They use three different names: idArq for
                                            // the pending XML and the lot, keyGerada for the
                                            // protocol, and numRec for the receipt.
                                            ProcessaResultadoMDFe(idArq, statusUpdc, erroRetDp, dpr.InfCStat, dpr.InfXMotivo, dpr.nProt, "", processado, dpr.digVal);

                                            //Deletar arquivos oriundo do retorno
                                            apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-mdfe.xml");
                                            apagarXml(emp.PastaXmlRetorno, keyGerada + "-pro-rec.xml");
                                            apagarXml(emp.PastaXmlRetorno, numRec + "-rec.xml");
                                            apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                            return true;
                                        }
                                        else
                                        {
                                            // Reports the lot using the receipt's cStat and
                                            // xMotivo, while the decision below uses the
                                            // protocol's cStat.
                                            enviaStatusLotes(diRecibo.cStat, keyGerada, idArq, emp.PastaXmlRetorno + "\\" + keyGerada + "-pro-rec.xml", diRecibo.xMotivo);

                                            // A lot still pending (103/105) is dropped only at
                                            // attempt 9 or later. Below 9 it falls through to the
                                            // error-file checks. Any other cStat below attempt 9
                                            // asks for a new query unless the situation file
                                            // already settled the MDF-e.
                                            if (dpr.cStat.Equals("103") || dpr.cStat.Equals("105"))
                                            {
                                                //Verifica se esta na tentativa 9 ou mais
                                                if (numTentativas >= 9)
                                                {
                                                    //Verifica se já processado ou cancelado o MDF-e
                                                    if (!verificaDadosSituacaoMDFe(idArq, emp, "-mdfe.xml"))
                                                    {
                                                        //Verificar de qual nota foi o erro e gerar pedido de request
                                                        string situ = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente" + "//" + idArq + "-mdfe.xml", System.Text.Encoding.UTF8));
                                                        //Tipo de pedido
                                                        XMLNFeUtils.criaXMLPedRecMDFe(emp.AmbienteCodigo.ToString() ?? "", keyGerada, emp.PastaXmlEnvio, situ);
                                                    }
                                                    // Ends retries at attempt 9 or later even when a new
                                                    // query request was only just created.
                                                    return true;
                                                }
                                            }
                                            else if (numTentativas < 9 && !verificaDadosSituacaoMDFe(idArq, emp, "-mdfe.xml"))
                                            {
                                                //Verificar de qual nota foi o erro e gerar pedido de request
                                                string situ = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente" + "//" + idArq + "-mdfe.xml", System.Text.Encoding.UTF8));
                                                //Tipo de pedido
                                                XMLNFeUtils.criaXMLPedRecMDFe(emp.AmbienteCodigo.ToString() ?? "", keyGerada, emp.PastaXmlEnvio, situ);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //Deletar arquivos oriundo do retorno
                                        apagarXml(emp.PastaXmlRetorno, keyGerada + "-pro-rec.xml");
                                        apagarXml(emp.PastaXmlRetorno, numRec + "-rec.xml");
                                        apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");

                                        // The -pro-rec.xml existed, so the final "neither file"
                                        // block below cannot fire. Unless the situation check
                                        // settles the MDF-e, only the -pro-rec.err check can still
                                        // act on this call.
                                        enviaStatusLotes("204", "", idArq, "Aguarde o processamento da Nota, pois a mesma consta na Sefaz Estadual, mas não na Sefaz Nacional. Caso necessite verificar sua situação urgente, consulte a Chave de Acesso da Nota na Sefaz do seu Estado. Verifique também se a Nota não foi enviada anteriormente por outro sistema.", dpr.InfXMotivo);

                                        //Verifica se foi autorizado ou cancelado o MDFe
                                        if (verificaDadosSituacaoMDFe(idArq, emp, "-mdfe.xml")) { return true; }
                                    }
                                }

                                //Verifica se foi gerado o erro do recibo e gera um novo lote
                                FileInfo arqRecErr = new FileInfo(emp.PastaXmlRetorno + "\\" + keyGerada + "-pro-rec.err");

                                if (arqRecErr.Exists)
                                {
                                    // Status 72 is recorded only on attempts 2 and 5, and the .err
                                    // is deleted then. A new query is requested on attempts 2 and
                                    // 6. On attempt 2 both happen. On attempt 6 the request is
                                    // made only if a new .err has arrived since attempt 5.
                                    if (numTentativas == 2 || numTentativas == 5)
                                    {
                                        //Gravar erro de retorno da consulta
                                        //Verificando o motivo da rejeição
                                        string erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + keyGerada + "-pro-rec.err");
                                        ProcessaResultadoMDFe(idArq, "72", "Falha na comunicação com a SEFAZ. Aguardando retorno.", "", "", "", erro, "", "");

                                        //Deletar arquivos oriundo do retorno
                                        apagarXml(emp.PastaXmlRetorno, keyGerada + "-pro-rec.err");
                                    }

                                    if (numTentativas == 2 || numTentativas == 6)
                                    {
                                        //Verificar de qual nota foi o erro e gerar pedido de request
                                        string situ = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente" + "//" + idArq + "-mdfe.xml", System.Text.Encoding.UTF8));
                                        XMLNFeUtils.criaXMLPedRecMDFe(emp.AmbienteCodigo.ToString() ?? "", keyGerada, emp.PastaXmlEnvio, situ);
                                    }
                                }

                                //Caso não exista nem o arquivo de erro e nem o arquivo de protocolo cria novamente o pedido de consulta
                                if (!arqRecErr.Exists && !arqProtRec.Exists)
                                {
                                    //Verificar de qual nota foi o erro e gerar pedido de request
                                    string situ = XMLNFeUtils.retornaModNota(XMLNFeUtils.getConteudoArq(".\\CalteNor//" + getCNPJ() + "//XmlPendente" + "//" + idArq + "-mdfe.xml", System.Text.Encoding.UTF8));
                                    // Asks for a new query on every attempt where no answer or
                                    // error exists. From attempt 4 on, the lot status is also
                                    // reported from the receipt file.
                                    XMLNFeUtils.criaXMLPedRecMDFe(emp.AmbienteCodigo.ToString() ?? "", keyGerada, emp.PastaXmlEnvio, situ);

                                    //Caso ocorra algum erro no MDFe reenviar o Lote para não travar o processo do MDFe
                                    if (numTentativas >= 4)
                                    {
                                        enviaStatusLotes(diRecibo.cStat, numRec, idArq, emp.PastaXmlRetorno + "\\" + numRec + "-rec.xml", diRecibo.xMotivo);
                                    }
                                }
                            }
                            else //Qualquer outro Status tratar
                            {
                                //Retorno de erro no status 402
                                if (diRecibo.cStat.Equals("402"))
                                {
                                    // Receipt status 402 is stored as status 14. The lot and
                                    // receipt files are removed, so the lot is not queried again.
                                    ProcessaResultadoMDFe(idArq, "14", "UTF-8 fora da base de dados", "", diRecibo.xMotivo, "", "", "", "");
                                    //Deletar arquivos oriundo do retorno
                                    apagarXml(emp.PastaXmlRetorno, numRec + "-rec.xml");
                                    apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                    return true;
                                }
                                else
                                {
                                    //Caso de erro reenviar o Lote
                                    if (numTentativas >= 4)
                                    {
                                        // Other receipt statuses are only reported, and only from
                                        // attempt 4 on. The receipt file is kept, so later
                                        // attempts read it again.
                                        enviaStatusLotes(diRecibo.cStat, numRec, idArq, emp.PastaXmlRetorno + "\\" + numRec + "-rec.xml", "");
                                    }
                                }
                            }
                        }

                        //Verifica se foi gerado o erro do lot e gera um novo lote
                        FileInfo arqErroRec = new FileInfo(emp.PastaXmlRetorno + "\\" + numRec + "-rec.err");

                        if (arqErroRec.Exists)
                        {
                            // Only on the first attempt does a settled situation short-circuit
                            // here. Later attempts go on to the status 71 record and the attempt-9
                            // cleanup.
                            if (numTentativas == 1 && verificaDadosSituacaoMDFe(idArq, emp, "-mdfe.xml"))
                            {
                                return true;
                            }

                            // Status 71 is recorded once, at attempt 4, so repeated failures do
                            // not overwrite the record on every retry.
                            if (numTentativas == 4)
                            {
                                //Gravar erro de retorno da consulta
                                //Verificando o motivo da rejeição
                                string erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + numRec + "-rec.err");
                                ProcessaResultadoMDFe(idArq, "71", "Erro de comunicação com a SEFAZ. Será realizado uma nova tentativa.", "", "", "", erro, "", "");
                            }

                            // At attempt 9 or later, trataSituacaoMDFe runs first. Then the lot
                            // files are removed and the item leaves the queue.
                            if (numTentativas >= 9)
                            {
                                trataSituacaoMDFe(idArq, emp, "-mdfe.xml");
                                //Deletar arquivos oriundo do retorno
                                apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.xml");
                                apagarXml(emp.PastaXmlRetorno, numRec + "-rec.err");
                                return true;
                            }
                        }
                        else if (numTentativas == 1)
                        {
                            // On the first attempt with no receipt error, the lot is reported with
                            // the marker "-100" and points at the -num-lot.xml, not at a receipt.
                            enviaStatusLotes("-100", numRec, idArq, emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.xml", "");
                        }

                        //Verifica se a comunicação com a SEFAZ gerou erro
                        if (!arqErroRec.Exists && !arqRecibo.Exists)
                        {
                            // With neither a receipt nor a receipt error, the item leaves the
                            // queue only at attempt 9 or later, and only if the situation check
                            // settles it.
                            if (numTentativas >= 9 && verificaDadosSituacaoMDFe(idArq, emp, "-mdfe.xml"))
                            {
                                return true; //Remove da fila de tentativas, processado
                            }
                        }
                    }
                }
                else
                {
                    // Without an -mdfe.err or a -num-lot.xml, only a situation file can settle the
                    // item before the attempt limit.
                    if (verificaDadosSituacaoMDFe(idArq, emp, "-mdfe.xml"))
                    {
                        return true;
                    }
                }

                //Verifica se foi gerado o erro do lote e gera um novo lote
                if (arq_Num_Lot_Err.Exists)
                {
                    //Verificando o motivo da rejeição
                    string erro = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + "\\" + idArq + "-num-lot.err");
                    // Reached directly when no -mdfe.err exists, or after the num-lot branch falls
                    // through. Deleting the pending -mdfe.xml together with the .err means this
                    // MDF-e is not retried; the user has to send it again.
                    ProcessaResultadoMDFe(idArq, "70", "Falha na comunicação com a SEFAZ. Não foi possível enviar o XML, por favor envie novamente.", "", "", "", erro, "", "");
                    //Deletar arquivos oriundo do retorno
                    apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-mdfe.xml");
                    apagarXml(emp.PastaXmlRetorno, idArq + "-num-lot.err");
                    return true;
                }
                else
                {
                    // Nine attempts is the limit for an item that produced no settling file.
                    // trataSituacaoMDFe runs, and then the item leaves the queue whatever its
                    // result.
                    if (numTentativas >= 9)
                    {
                        trataSituacaoMDFe(idArq, emp, "-mdfe.xml");
                        return true; //Remove da fila de tentativas
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. The item stays queued because the method returns
                // false.
                gravaLogs("precessaXMLMDFe() -> " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Valida se o arquivo já passou pela sefaz e atualiza como processado.
        /// </summary>
        /// <param name="idNota">Nome do arquivo sem extensão com a tentativa _(1-9)</param>
        /// <param name="emp">Objeto com os dados da empresa e configurações da nota</param>
        /// <param name="tipoArq">Extensão do tipo do arquivo a ser verificado (-nfe.xml, -env-canc.xml)</param>
        /// <returns></returns>
        private static bool verificaDadosSituacaoNFE(string idNota, NFe.Settings.Empresa emp, string tipoArq)
        {
            // Returns true only after a -sit.xml for this note is processed and deleted.
            // Otherwise, or after an exception, it returns false.
            try
            {
                FileInfo arqSit = new FileInfo(emp.PastaXmlRetorno + "\\" + idNota + "-sit.xml");

                if (arqSit.Exists)
                {
                    //Pegando o retorno do XML - Gravando os dados de retorno
                    DadosInfoProcRec diSit = NFe.Components.XMLNFeUtils.retornaDadosSitNFe(emp.PastaXmlRetorno + "\\" + idNota + "-sit.xml");
                    string statusUpdt = "0";
                    string erroRetDp = "";
                    string descricaoCompleta = "";
                    string processado = "";

                    // Both 100 and 150 are stored as authorized (13). The prefix-matched branch
                    // below accepts only 100.
                    if (diSit.cStat.Equals("100") || diSit.cStat.Equals("150"))
                    {
                        statusUpdt = "13";
                        erroRetDp = "XML de NF-e Aprovado";
                        processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNota + "-procNFe.xml", System.Text.Encoding.UTF8);
                        //CASO NÃO TENHA SIDO ENCONTRADO NO CAMINHO MENSAL, BUSCA NA ÚLTIMA PASTA GERADA
                        if (processado.Equals(""))
                        {
                            // Falls back to the previous month's folder, named as a four-digit
                            // year and then a two-digit month. Month 1 wraps to 12 of the previous
                            // year. Only one month back is searched.
                            DateTime dtNowLocal = DateTime.Now;
                            int mes = dtNowLocal.Month;
                            int ano = dtNowLocal.Year;
                            int subtMes = mes - 1;
                            if (subtMes == 0)
                            {
                                subtMes = 12;
                                ano--;
                            }
                            string mesAno = ano.ToString("0000") + subtMes.ToString("00") + "//";
                            processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + mesAno + "\\" + idNota + "-procNFe.xml", System.Text.Encoding.UTF8);
                        }
                    }
                    else if (diSit.cStat.Equals("110") || diSit.cStat.Equals("205"))
                    {
                        statusUpdt = "62";
                        erroRetDp = "XML de NF-e Denegado";
                        processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Denegados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNota + "-den.xml", System.Text.Encoding.UTF8);
                        //CASO NÃO TENHA SIDO ENCONTRADO NO CAMINHO MENSAL, BUSCA NA ÚLTIMA PASTA GERADA
                        if (processado.Equals(""))
                        {
                            DateTime dtNowLocal = DateTime.Now;
                            int mes = dtNowLocal.Month;
                            int ano = dtNowLocal.Year;
                            int subtMes = mes - 1;
                            if (subtMes == 0)
                            {
                                subtMes = 12;
                                ano--;
                            }
                            string mesAno = ano.ToString("0000") + subtMes.ToString("00") + "//";
                            processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Denegados.ToString() + "\\" + mesAno + "\\" + idNota + "-den.xml", System.Text.Encoding.UTF8);
                        }
                    }
                    else if (diSit.cStat.Equals("217"))
                    {
                        // Here 217 is stored as status 14. The prefix-matched branch below stores
                        // it as 96.
                        statusUpdt = "14";
                        erroRetDp = "Nota não consta na SEFAZ. Reenviando...";
                        descricaoCompleta = "Aguarde o processamento da Nota, pois a mesma consta na Sefaz Estadual, mas não na Sefaz Nacional. Caso necessite verificar sua situação urgente, consulte a Chave de Acesso da Nota na Sefaz do seu Estado.";
                    }
                    else if (diSit.cStat.Equals("101")) //Cancelada
                    {
                        statusUpdt = "16";
                        erroRetDp = "Xml de Cancelamento Aprovado";
                        string pastaAutorizados = emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now);

                        //Verifica se existe o nseqEvento carregado
                        if (diSit.nSeqEvento.Equals(""))
                        {
                            diSit.nSeqEvento = "0";
                        }

                        processado = XMLNFeUtils.getConteudoArq(pastaAutorizados + "\\" + idNota + "_" + diSit.tpEvento + "_" + getZeroFillString(int.Parse(diSit.nSeqEvento), 2) + "-procEventoNFe.xml", System.Text.Encoding.UTF8);
                        //CASO NÃO TENHA SIDO ENCONTRADO NO CAMINHO MENSAL, BUSCA NA ÚLTIMA PASTA GERADA
                        if (processado.Equals(""))
                        {
                            DateTime dtNowLocal = DateTime.Now;
                            int mes = dtNowLocal.Month;
                            int ano = dtNowLocal.Year;
                            int subtMes = mes - 1;
                            if (subtMes == 0)
                            {
                                subtMes = 12;
                                ano--;
                            }
                            string mesAno = ano.ToString("0000") + subtMes.ToString("00") + "//";
                            processado = emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + mesAno;
                            processado = XMLNFeUtils.getConteudoArq(processado + "\\" + idNota + "_" + diSit.tpEvento + "_" + getZeroFillString(int.Parse(diSit.nSeqEvento), 2) + "-procEventoNFe.xml", System.Text.Encoding.UTF8);
                        }
                        // Overrides the caller's file type, so the later code takes the
                        // cancellation path and deletes the -env-canc.xml pending file.
                        tipoArq = "-env-canc.xml";
                    }
                    else if (diSit.cStat.Equals("102"))
                    {
                        statusUpdt = "17";
                        erroRetDp = "Xml de Inutilização Aprovado";
                        processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNota + "-procInutNFe.xml", System.Text.Encoding.UTF8);

                        //CASO NÃO TENHA SIDO ENCONTRADO SALVO PEGA O ARQUIVO DE ENVIO
                        if (processado.Equals(""))
                        {
                            // If no processed inutilização file is found, the request file from
                            // the same day folder is stored instead. There is no previous-month
                            // fallback here.
                            processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNota + "-ped-inu.xml", System.Text.Encoding.UTF8);
                        }
                    }
                    else
                    {
                        // Every cStat not listed above is stored as rejected (14).
                        statusUpdt = "14";
                        erroRetDp = "XML de NF-e Rejeitado";
                    }

                    //Cancel -env-canc.xml
                    if (tipoArq.Equals("-nfe.xml"))
                    {
                        ProcessaResultadoNFe(idNota, statusUpdt, erroRetDp, diSit.InfCStat, diSit.InfXMotivo, diSit.nProt, descricaoCompleta, processado, diSit.digVal);
                    }
                    else
                    {
                        // Keeps the cancellation event content, because processado is reused below
                        // for the authorization XML.
                        string blobEnvLot = processado;
                        FileInfo arqEnv = new FileInfo(".\\CalteNor//" + getCNPJ() + "//XmlPendente" + "//" + idNota + "-nfe.xml");
                        // Processa a autorização das Notas Canceladas que foram Enforçadas e consequentemente possuem os arquivos -nfe.xml e -env-canc.xml juntos.
                        if (arqEnv.Exists && (diSit.cStat.Equals("101")))
                        {
                            statusUpdt = "13";
                            erroRetDp = "XML de NF-e Aprovado";
                            processado = "";
                            processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNota + "-procNFe.xml", System.Text.Encoding.UTF8);
                            //CASO NÃO TENHA SIDO ENCONTRADO NO CAMINHO DIÁRIO, BUSCA NA ÚLTIMA PASTA GERADA
                            if (processado.Equals(""))
                            {
                                DateTime dtNowLocal = DateTime.Now;
                                int mes = dtNowLocal.Month;
                                int ano = dtNowLocal.Year;
                                int subtMes = mes - 1;
                                if (subtMes == 0)
                                {
                                    subtMes = 12;
                                    ano--;
                                }
                                string mesAno = ano.ToString("0000") + subtMes.ToString("00") + "//";
                                processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + mesAno + "\\" + idNota + "-procNFe.xml", System.Text.Encoding.UTF8);
                            }
                            ProcessaResultadoNFe(idNota, statusUpdt, erroRetDp, "100", "", diSit.nProtAprovacao, "", processado, diSit.digValAprovacao);
                            //Atualiza a Situação do Cancelamento
                            ProcessaResultadoCancelamentoNFe(idNota, diSit.InfCStat, diSit.InfXMotivo, diSit.nProt, blobEnvLot);
                        }
                        else if (arqEnv.Exists)
                        {
                            // A pending -nfe.xml under a non-101 status is recorded as a note
                            // result, not as a cancellation.
                            ProcessaResultadoNFe(idNota, statusUpdt, erroRetDp, diSit.InfCStat, diSit.InfXMotivo, diSit.nProt, descricaoCompleta, processado, diSit.digVal);
                        }
                        else
                        {
                            //Atualiza apenas a Situação do Cancelamento
                            ProcessaResultadoCancelamentoNFe(idNota, diSit.InfCStat, diSit.InfXMotivo, diSit.nProt, blobEnvLot);
                        }
                    }

                    //Verificando o tipo de envio da nota para determinar se deve pular para próxima tentativa
                    if (diSit.cStat.Equals("217") && emp.tpEmis == 1) //Nota em modo de contingência não poderia estar variando o status desta maneira.
                    {
                        copyXmlTempNfe(idNota + tipoArq, emp.PastaXmlEnvio); //Movendo arquivo para pasta de Envio para que não seja perdido.
                    }
                    else
                    {
                        //Deletar arquivos oriundo do retorno
                        apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idNota + tipoArq);
                        // Also removes a linked -nfe.xml, so a cancelled note does not leave its
                        // original pending. The existence check covers the case where tipoArq was
                        // already -nfe.xml.
                        if (new FileInfo(".\\CalteNor//" + getCNPJ() + "//XmlPendente" + "//" + idNota + "-nfe.xml").Exists) //Verifica se tem -nfe.xml vinculado
                        {
                            apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idNota + "-nfe.xml");
                        }
                    }
                    // Deleting the -sit.xml last keeps it available for a retry if anything above
                    // throws.
                    apagarXml(emp.PastaXmlRetorno, idNota + "-sit.xml");
                    return true;
                }

                //Caso aja XML's mas sem o paramentro Key _(1)-(9)
                string prefixoChave = Regex.Replace(idNota, @"[0-9]{6}$", ""); //Substitui os 6 ultimos dig. por "";
                List<string> fileList = listNomeArq(emp.PastaXmlRetorno);
                string idNotaArq = "";

                foreach (string item in fileList)
                {
                    // Keeps only the digits of each file name, so any attempt number or other
                    // digit in the name becomes part of idNotaArq. The -sit.xml check below then
                    // needs a file named exactly with those digits plus "-sit.xml".
                    idNotaArq = Regex.Replace(item, @"[^0-9]", ""); //Substitui todos que não sejam numericos por "";
                    //Valida se a chave da Nota é igual a do arquivo -sit.xml mesmo não tendo o key no nome do arquivo
                    if (idNotaArq.Length >= 38 && idNotaArq.Substring(0, 38).Equals(prefixoChave) && new FileInfo(emp.PastaXmlRetorno + "\\" + idNotaArq + "-sit.xml").Exists)
                    {
                        //Pegando o retorno do XML - Gravando os dados de retorno
                        DadosInfoProcRec diSit = NFe.Components.XMLNFeUtils.retornaDadosSitNFe(emp.PastaXmlRetorno + "\\" + idNotaArq + "-sit.xml");
                        string statusUpdt = "0";
                        string erroRetDp = "";
                        string descricaoCompleta = "";
                        string processado = "";

                        // Unlike the exact-name branch, this path has no previous-month fallback.
                        if (diSit.cStat.Equals("100"))
                        {
                            statusUpdt = "13";
                            erroRetDp = "XML de NF-e Aprovado";
                            processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNotaArq + "-procNFe.xml", System.Text.Encoding.UTF8);
                        }
                        else if (diSit.cStat.Equals("110") || diSit.cStat.Equals("205"))
                        {
                            statusUpdt = "62";
                            erroRetDp = "XML de NF-e Denegado";
                            processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Denegados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNotaArq + "-den.xml", System.Text.Encoding.UTF8);
                        }
                        else if (diSit.cStat.Equals("217"))
                        {
                            statusUpdt = "96";
                            erroRetDp = "Nota não consta na SEFAZ. Reenviando...";
                            descricaoCompleta = "Aguarde o processamento da Nota, pois a mesma consta na Sefaz Estadual, mas não na Sefaz Nacional. Caso necessite verificar sua situação urgente, consulte a Chave de Acesso da Nota na Sefaz do seu Estado.";
                        }
                        else if (diSit.cStat.Equals("101")) //Cancelada
                        {
                            statusUpdt = "16";
                            erroRetDp = "Xml de Cancelamento Aprovado";

                            string pastaAutorizados = emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now);
                            //Verifica se existe o nseqEvento carregado
                            if (diSit.nSeqEvento.Equals(""))
                            {
                                diSit.nSeqEvento = "0";
                            }
                            // Event and inutilização file names here are built from idNota, while
                            // the results are recorded under idNotaArq.
                            processado = XMLNFeUtils.getConteudoArq(pastaAutorizados + "\\" + idNota + "_" + diSit.tpEvento + "_" + getZeroFillString(int.Parse(diSit.nSeqEvento), 2) + "-procEventoNFe.xml", System.Text.Encoding.UTF8);
                        }
                        else if (diSit.cStat.Equals("102"))
                        {
                            statusUpdt = "17";
                            erroRetDp = "Xml de Inutilização Aprovado";
                            processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNota + "-procInutNFe.xml", System.Text.Encoding.UTF8);

                            //CASO NÃO TENHA SIDO ENCONTRADO SALVO PEGA O ARQUIVO DE ENVIO
                            if (processado.Equals(""))
                            {
                                processado = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + "\\" + PastaEnviados.Autorizados.ToString() + "\\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + "\\" + idNota + "-ped-inu.xml", System.Text.Encoding.UTF8);
                            }
                        }
                        else
                        {
                            statusUpdt = "14";
                            erroRetDp = "XML de NF-e Rejeitado";
                        }

                        //Cancel -env-canc.xml
                        if (tipoArq.Equals("-nfe.xml"))
                        {
                            ProcessaResultadoNFe(idNotaArq, statusUpdt, erroRetDp, diSit.InfCStat, diSit.InfXMotivo, diSit.nProt, descricaoCompleta, processado, diSit.digVal);
                        }
                        else
                        {
                            ProcessaResultadoCancelamentoNFe(idNotaArq, diSit.InfCStat, diSit.InfXMotivo, diSit.nProt, processado);
                        }

                        if (diSit.cStat.Equals("217") && emp.tpEmis == 1) //Nota em modo de contingência não poderia estar variando o status desta maneira.
                        {
                            // The pending file is addressed by idNota, while the -sit.xml deleted
                            // below is addressed by idNotaArq.
                            copyXmlTempNfe(idNota + tipoArq, emp.PastaXmlEnvio); //Movendo arquivo para pasta de Envio para que não seja perdido.
                        }
                        else
                        {
                            apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idNota + tipoArq);
                        }
                        apagarXml(emp.PastaXmlRetorno, idNotaArq + "-sit.xml");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                gravaLogs("verificaDadosSituacaoNFE() -> " + ex.Message);
            }
            return false;
        }
    }
}
