using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.ServiceModel.Security;
using System.Runtime.InteropServices;
using ICSharpCode.SharpZipLib.Zip;
using NFe.Settings;
using NFe.Components;
using Unimake.Business.DFe.Security;
using SystemX509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace SyraRio
{
    public static partial class Utils
    {
        /// <summary>
        /// This is a wininet import. The return value tells whether a connection is reported, and
        /// Description receives the connection flags. ReservedValue is passed straight to the
        /// native call.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        #region Métodos públicos para inserção de nota no XmlTransacao para envio ao backend

        public static void setSenhaToken(bool senhaDigitada)
        {
            // senhaToken is a static field, so the value set here applies to every later caller in
            // the process until this method is called again.
            senhaToken = senhaDigitada;
        }

        /// <summary>
        /// Método usado para enviar resultado da consulta de status do serviço p/ XmlTransacao. 
        ///     Este é utilizado para manter a integração drClient v3 x drServer v2.
        /// </summary>
        /// <param name="status">Sefaz está disponível</param>
        /// <param name="descricaoCompleta">Informação da página de status da SEFAZ ou para detalhe de mensagens de erros não tratados</param>
        /// <param name="parteMotivo">Resumo do motivo</param>
        /// <param name="motivo">Se a variável de motivo está caindo em um erro na api da SEFAZ</param>
        public static void ConsultaStatusSefaz(bool status, string descricaoCompleta, string parteMotivo, bool motivo)
        {
            // Every exception, including one from getOpcoesLocais or the manager, is swallowed
            // without logging. The caller always returns normally, and a failed write leaves no
            // trace.
            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                // chaveAcesso "0" marks a general notice that is not tied to any document. Every
                // notifier that is not about a specific key uses it.
                dadosNFe.chaveAcesso = "0";

                if (status)
                {
                    // Availability maps to situacao 41 and unavailability to 40. Both are sent
                    // with an empty status.
                    dadosNFe.situacao = "41";
                    dadosNFe.motivo = "Sefaz disponível";
                }
                else
                {
                    dadosNFe.situacao = "40";

                    if (motivo == true) // Motivo passado é o original devido a erro na API sefaz
                    {
                        dadosNFe.motivo = parteMotivo;
                    }
                    else  // Motivo é gerado internamente para balões no ERP
                    {
                        // The reason is embedded between a fixed prefix and an HTML help link.
                        // With parteMotivo "Timeout", the motivo becomes "Sefaz indisponível.
                        // Timeout<br> Verifique em ..." followed by the anchor. When motivo is
                        // true, parteMotivo goes out unchanged with no prefix or link.
                        dadosNFe.motivo = "Sefaz indisponível. " + parteMotivo + "<br> Verifique em  <a  target=\"_blank\"href=http://status.example>Site SEFAZ</a>.";
                    }
                }

                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.descricaoCompleta = descricaoCompleta;
                // getOpcoesLocais is read on every call, so a change of company in the local
                // options applies to the next record written.
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
                // The name passed to open always matches the record type added next: "DadosNFe"
                // with addDadosNFe, and "DadosConfirmaNFe" with addDadosConfirmaNFe. The three
                // calls always appear in this order, open, add, close.
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        /// Método usado para enviar resultado da consulta do token p/ XmlTransacao. Este é utilizado para manter a integração drClient v3 x drServer v2.
        /// </summary>
        /// <param name="descricaoResumida">Resumo do motivo</param>
        /// <param name="descricaoCompleta">Detalhe se houver</param>
        public static void ConsultaStatusToken(string descricaoResumida, string descricaoCompleta)
        {
            // Like ConsultaStatusSefaz, failures are swallowed without logging, so a missing token
            // notice cannot be diagnosed from the logs.
            try
            {
                DadosNFe dadosNFe = new DadosNFe();

                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = "0";
                dadosNFe.situacao = "80";
                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.motivo = descricaoResumida;
                dadosNFe.descricaoCompleta = descricaoCompleta;
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        /// Notifica usuário que não existe certificado configurado no Emissor criando balão no ERP
        /// </summary>
        public static void SemTokenConfigurado()
        {
            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = "0";
                dadosNFe.situacao = "80";
                // The 60-second figure is only message text. Nothing in this method schedules the
                // recheck, so the text must be updated by hand if the interval elsewhere changes.
                dadosNFe.motivo = "Certificado não configurado. O sistema verificará novamente em aproximadamente 60 segundos.";
                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.descricaoCompleta = "O Certificado Digital não foi configurado no Emissor. É necessário configura-lo para assinar a(s) Nota(s). No Emissor NF-e, acesse o menu Configurações (ícone de engrenagem), selecione o nome da Empresa, a aba Certificado Digital e clique no botão de credencial (ícone de cartão).";
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("SemTokenConfigurado() -> " + ex.Message);
            }
        }

        /// <summary>
        /// Notifica usuário com informações do certificado digital que está vinculado ao workspace selecionado
        /// </summary>
        public static void InfoTokenConfigurado(string info_motivo, string info_completo)
        {
            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = "0";
                dadosNFe.situacao = "80";

                // info_motivo must not be null. Equals would throw, the catch logs it, and no
                // record is written. An empty string selects the default title.
                if (info_motivo.Equals(""))
                {
                    dadosNFe.motivo = "Informações do Certificado Digital - Emissor NF-e";
                }
                else
                {
                    dadosNFe.motivo = info_motivo;
                }

                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.descricaoCompleta = info_completo;
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("InfoTokenConfigurado() -> " + ex.Message);
            }
        }
        /// <summary>
        /// Notifica o usuário com um erro na leitura do arquivo de configuração do Emissor NF-e. Exemplo na configuração do xcert de workspace.
        /// </summary>
        public static void erroArqConfiUniNFE(string erro)
        {
            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = "0";
                dadosNFe.situacao = "80";
                dadosNFe.motivo = "Exceção do Emissor NF-e";
                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.descricaoCompleta = erro;
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("erroArqConfiUniNFE() -> " + ex.Message);
            }
        }

        /// <summary>
        ///  Método usado para enviar tentativa de correção do XML que possui inconsistência detectada.
        /// </summary>
        public static void enviaStatusVerificaXmlInc(string chave, int numTentativa, string motivoDetalhado, string partMotivo)
        {
            // numTentativa is zero-based in the text. With partMotivo "de assinatura" and
            // numTentativa 2, the motivo reads "Verificando inconsistência XML de assinatura.
            // (Tentativa 3)".
            string motivo = "Verificando inconsistência XML " + partMotivo + ". (Tentativa " + (numTentativa + 1).ToString() + ")";
            // Unlike the other status notifiers, this method has no try/catch. Any exception from
            // trataChaveAcessoXml, getOpcoesLocais or the manager reaches the caller.
            DadosNFe dadosNFe = new DadosNFe();

            dadosNFe.processo = "Status";
            dadosNFe.chaveAcesso = trataChaveAcessoXml(chave);
            dadosNFe.situacao = "93";
            dadosNFe.motivo = motivo;
            dadosNFe.protocolo = "";
            dadosNFe.status = "";
            dadosNFe.descricaoCompleta = motivoDetalhado;
            dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Método usado para enviar consulta de protocolo de consulta do lote p/ XmlTransacao.
        /// </summary>
        /// <param name="status">Status do Protocolo de consulta do lote</param>
        /// <param name="lote">Número de lote da resposta</param>
        /// <param name="chave">Chave de acesso das NF-e</param>
        /// <param name="arquivo">Nome do arquivo do protocolo de consulta</param>
        public static void enviaStatusLotes(string status, string lote, string chave, string arquivo, string motivo)
        {
            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = Utils.trataChaveAcessoXml(chave);

                // status must not be null: Equals on null throws, the catch only logs it, and no
                // record is written. The same holds for motivo in the 204 and else branches.
                if (status.Equals("103"))
                {
                    dadosNFe.situacao = "73";
                    dadosNFe.motivo = "Lote " + lote + " recebido com sucesso";
                }
                else
                {
                    if (status.Equals("104"))
                    {
                        dadosNFe.situacao = "74";
                        dadosNFe.motivo = "Lote " + lote + " processado";
                    }
                    else if (status.Equals("105"))
                    {
                        dadosNFe.situacao = "75";
                        dadosNFe.motivo = "Lote " + lote + " em processamento";
                    }
                    else if (status.Equals("106"))
                    {
                        dadosNFe.situacao = "76";
                        dadosNFe.motivo = "Lote " + lote + " não localizado";
                    }
                    else if (status.Equals("-100")) //Lote Criado
                    {
                        dadosNFe.situacao = "78";
                        dadosNFe.motivo = "Lote " + lote + " criado";
                        // The negative codes are internal markers, not SEFAZ statuses. status is
                        // emptied here so they never reach the record's status field. Only 103 to
                        // 106 and the generic rejection branch keep the received status.
                        status = "";
                    }
                    else if (status.Equals("-101")) //Produção, notas em contingência antiga. Aguardando Status do serviço;
                    {
                        dadosNFe.situacao = "75";
                        dadosNFe.motivo = motivo;
                        status = "";
                    }
                    else if (status.Equals("-111")) //Notas impressas em contingência da gráfica.
                    {
                        dadosNFe.situacao = "306"; // Situação = Contingência por Vlr Emissão
                        dadosNFe.motivo = motivo;
                        status = "";
                    }
                    else if (status.Equals("204")) // Duplicidade de NF-e
                    {
                        dadosNFe.situacao = "81";
                        if (motivo.Equals(""))
                        {
                            dadosNFe.motivo = "Rejeição: Duplicidade de NF-e.";
                        }
                        else
                        {
                            dadosNFe.motivo = motivo;
                        }

                        // Since status is emptied, a duplicate and a non-duplicate share nothing
                        // in status. Only situacao 81 marks the duplicate.
                        status = ""; // Status 204 (Duplicidade) é tratado como autorizado por esta razão foi zerada a variável.
                    }
                    else
                    {
                        // Every status not matched above ends here with situacao 79, including an
                        // empty string and any unknown negative code, and its status value is
                        // kept. An empty motivo is replaced by a text that names the lot.
                        dadosNFe.situacao = "79";
                        if (motivo.Equals(""))
                        {
                            dadosNFe.motivo = "Rejeição de lote " + lote;
                        }
                        else
                        {
                            dadosNFe.motivo = motivo;
                        }

                    }
                }

                dadosNFe.protocolo = "";
                // At this point status holds the received value only for 103, 104, 105, 106 and
                // the final else branch. It is empty for -100, -101, -111 and 204.
                dadosNFe.status = status;
                // For lot records, descricaoCompleta carries the protocol file name given in
                // arquivo, not a text description.
                dadosNFe.descricaoCompleta = arquivo;
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("enviaStatusLotes() -> " + ex.Message);
            }
        }

        /// <summary>
        /// Envia ao XmlTransacao os XML agarrados por algum problema, informado o ERP e usuário. E por último o nome do XML.
        /// </summary>
        ///  <param name="conteudoArq">Conteúdo completo do arquivo para ser gravado na linha de transação</param>
        public static void xmlGarradosTransacao(string conteudoArq, int qtd_agarrdo)
        {

            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = "0";
                dadosNFe.situacao = "80";
                // The count is concatenated into the text, so qtd_agarrdo 3 reads "Possui 3 xmls
                // agarrados.". The anchor markup in the string has to stay balanced for the link
                // to work.
                dadosNFe.motivo = "Erro no XML de Transação. Possui " + qtd_agarrdo + " xmls agarrados. <a target=\"_blank\" href=https://ajuda.example/nota-fiscal-eletronica-nf-e/erro-xml-transacao>Clique aqui</a> para solucionar problema.";
                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.descricaoCompleta = conteudoArq;
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                // Writes to "transacao.err.xml" instead of the default file. xmlLimpaEmissor and
                // versaoIncompativelUniNFe use the same target, while every other writer here uses
                // the parameterless constructor.
                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager("transacao.err.xml");
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("xmlGarradosTransacao() -> " + ex.Message);
            }

        }

        /// <summary>
        /// Método usado para enviar detalhe do Emissor NF-e que desabilitou para limpeza manual de pasta. Este é utilizado para manter a integração drClient v3 x drServer v2.
        /// </summary>
        /// <param name="motivo"> Breve descrição do erro ocorrido no emissor NF-e </param>
        /// <param name="motivoDetalhado"> Detalhe do erro ocorrido no emissor NF-e </param>
        ///
        public static void xmlLimpaEmissor(string motivo, string motivoDetalhado)
        {
            // Both texts are sent as given, with no default for an empty motivo, and the record
            // goes to "transacao.err.xml".
            try
            {
                DadosNFe dadosNFe = new DadosNFe();

                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = "0";
                dadosNFe.situacao = "80";
                dadosNFe.motivo = motivo;
                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.descricaoCompleta = motivoDetalhado;
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager("transacao.err.xml");
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("xmlLimpaEmissor() -> " + ex.Message);
            }

        }

        /// <summary>
        /// Método para enviar retorno da consulta de notas destinadas pelo do contribuinte ao Sefaz no XmlTransacao.
        /// </summary>
        /// <param name="opcao"> Opção para Sucesso na Consulta (1) ou Erro (2) </param>
        /// <param name="nsu"> Ultimo NSU processado pelo Emissor </param>
        /// <param name="MaxNSU"> Ultimo NSU armazenado na Sefaz para o Contribuinte </param>
        ///
        public static void enviaStatusConsultaNFeDest(int opcao, string nsu, string MaxNSU)
        {
            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = "0";
                dadosNFe.situacao = "54";
                // max starts as a single space and then gets " maxNSU " appended, so a filled
                // MaxNSU leaves two spaces before the word. For example, nsu "120" and MaxNSU
                // "500" with opcao 1 give "Consulta de NF-e Continua em Processamento - 120
                // maxNSU 500". An empty MaxNSU leaves one trailing space.
                string max = " ";

                // A null MaxNSU throws here. The exception is logged and no record is written.
                if (!MaxNSU.Equals(""))
                {
                    max = max + " maxNSU " + MaxNSU;
                }

                // Only opcao 1 takes the first branch. Every other value, not just 2, takes the
                // second branch and sends an empty descricaoCompleta.
                if (opcao == 1)
                {
                    dadosNFe.motivo = "Consulta de NF-e Continua em Processamento - " + nsu + max;
                    dadosNFe.descricaoCompleta = "A Consulta de NF-e continua buscando na Sefaz as Notas Destinadas ao seu CNPJ. Por favor, aguarde - ultNSU " + nsu + max;
                }
                else
                {
                    // This branch sends an empty descricaoCompleta, so only motivo carries the NSU
                    // values.
                    dadosNFe.motivo = "Consulta de NF-e em andamento - (Nova consulta em 1 Hora) - ultNSU +" + nsu + max;
                    dadosNFe.descricaoCompleta = "";
                }

                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("xmlGarradosTransacao() -> " + ex.Message);
            }
        }

        /// <summary>
        /// Método de notificação ao usuário se a versão do Emissor NF-e é compatível com a do ERP.
        /// </summary>   
        public static void versaoIncompativelUniNFe()
        {
            string motivo = "Versão do Emissor NF-e Incompatível";
            // The version named in the detail text is fixed in the string and does not come from
            // the running assembly.
            string detalhe = "Esta versão do Emissor NF-e 8.0 não é compatível com a versão aceita pelo ERP(Retaguarda).Para obter a versão correta do Emissor NF-e acesse: <a href=http://downloads.example#nf-e>http://downloads.example#nf-e</a>.";

            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                dadosNFe.chaveAcesso = "0";
                dadosNFe.situacao = "80";
                dadosNFe.motivo = motivo;
                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.descricaoCompleta = detalhe;
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager("transacao.err.xml");
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("versaoIncompativelUniNFe() -> " + ex.Message);
            }
        }

        public static void statusReenvioXML(int opcao, string chave)
        {
            try
            {
                DadosNFe dadosNFe = new DadosNFe();
                dadosNFe.processo = "Status";
                // The key is used as received, without trataChaveAcessoXml, unlike the document
                // writers below.
                dadosNFe.chaveAcesso = chave;

                // opcao is compared against the integer values of tpStatusReenvio. A value outside
                // these cases leaves situacao and motivo unassigned, but the record is still
                // written.
                switch (opcao)
                {
                    case (int)tpStatusReenvio.CCE:
                        dadosNFe.situacao = "97";
                        dadosNFe.motivo = "Reenvio de CC-e.";
                        break;
                    case (int)tpStatusReenvio.Cancelamento:
                        dadosNFe.situacao = "98";
                        dadosNFe.motivo = "Reenvio de Cancelamento.";
                        break;
                    case (int)tpStatusReenvio.Inutilizacao:
                        dadosNFe.situacao = "99";
                        dadosNFe.motivo = "Reenvio de Inutilização.";
                        break;
                    case (int)tpStatusReenvio.Manifestacao:
                        dadosNFe.situacao = "105";
                        dadosNFe.motivo = "Reenvio de Manifesto do Destinatário.";
                        break;
                    case (int)tpStatusReenvio.DownloadNFe:
                        dadosNFe.situacao = "106";
                        dadosNFe.motivo = "Reenvio de Requisição de XML.";
                        break;
                    case (int)tpStatusReenvio.DistribuicaoDFe:
                        // The query-type reenvios (DistribuicaoDFe, MDFe, MDFeNaoEncerrado,
                        // EventoMDFe) are not tied to one document, so the key is cleared to ""
                        // whatever chave held.
                        dadosNFe.chaveAcesso = "";
                        dadosNFe.situacao = "104";
                        dadosNFe.motivo = "Reenvio de Consulta de NF-e.";
                        break;
                    case (int)tpStatusReenvio.MDFe:
                        dadosNFe.chaveAcesso = "";
                        dadosNFe.situacao = "107";
                        dadosNFe.motivo = "Reenvio de Consulta de MDF-e.";
                        break;
                    case (int)tpStatusReenvio.MDFeNaoEncerrado:
                        dadosNFe.chaveAcesso = "";
                        dadosNFe.situacao = "108";
                        dadosNFe.motivo = "Reenvio de Consulta de MDFe não encerrados.";
                        break;
                    case (int)tpStatusReenvio.EventoMDFe:
                        dadosNFe.chaveAcesso = "";
                        dadosNFe.situacao = "109";
                        dadosNFe.motivo = "Reenvio de nova Consulta de Evento MDFe.";
                        break;
                }

                dadosNFe.protocolo = "";
                dadosNFe.status = "";
                dadosNFe.descricaoCompleta = "";
                dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

                XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
                xmlTransacaoManager.open("DadosNFe");
                xmlTransacaoManager.addDadosNFe(dadosNFe);
                xmlTransacaoManager.close();
            }
            catch (Exception ex)
            {
                gravaLogs("statusReenvioXML() -> " + ex.Message);
            }
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de Confirmação de Recebimento de NFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        public static void ConfirmaRecebimentoNFe(string chaveAcesso)
        {
            // This method has no try/catch, unlike the status notifiers above. An exception from
            // trataChaveAcessoXml, getOpcoesLocais or the manager propagates to the caller, and no
            // record is written.
            DadosConfirmaNFe dadosConfirmaNFe = new DadosConfirmaNFe();

            dadosConfirmaNFe.processo = "ConfirmaRecebimentoNFe";
            dadosConfirmaNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosConfirmaNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConfirmaNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resposta a Confirmação de Recebimento de NFe.
        /// </summary>
        public static void ProcessaConfirmaRecebimentoNFe(string chaveAcesso)
        {
            DadosConfirmaNFe dadosConfirmaNFe = new DadosConfirmaNFe();

            dadosConfirmaNFe.processo = "ProcessaRecebimentoNFe";
            dadosConfirmaNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosConfirmaNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConfirmaNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de envio de NFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="codigoSituacao">Código da situação que veio no XML</param>
        /// <param name="descricaoSituacao">Descrição da situação que veio no XML</param>
        /// <param name="cStat">Status da nota</param>
        /// <param name="xMotivo">Motivo da situação da nota</param>
        /// <param name="nProt">Protoolo da Sefaz</param>
        public static void ProcessaResultadoNFe(string chaveAcesso, string codigoSituacao, string descricaoSituacao, string cStat, string xMotivo, string nProt, string descricaoCompleta, string xml, string digVal)
        {
            DadosNFe dadosNFe = new DadosNFe();
            dadosNFe.processo = "ProcessaResultadoNFe";
            dadosNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);

            // An empty xMotivo falls back to descricaoSituacao. A null xMotivo throws, and since
            // this method has no try/catch, the exception reaches the caller and nothing is
            // written.
            dadosNFe.motivo = xMotivo.Equals("") ? descricaoSituacao : xMotivo;
            dadosNFe.protocolo = nProt;

            // Denial (110) is checked first, so it is reported as situacao 62 even when
            // codigoSituacao is filled.
            if (cStat.Equals("110")) // 110 (Uso Denegado)
            {
                dadosNFe.situacao = "62";
            }
            else if (codigoSituacao.Equals(""))
            {
                // An empty codigoSituacao is passed on as "" for NF-e. Only the MDF-e writer
                // substitutes "299".
                dadosNFe.situacao = ""; // O ERP não trata "" como código de Situação, apenas o cStat.
            }
            else
            {
                dadosNFe.situacao = codigoSituacao;
            }

            dadosNFe.status = cStat;
            dadosNFe.descricaoCompleta = descricaoCompleta;
            dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosNFe.xml = xml;
            dadosNFe.digVal = digVal;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de envio de MDFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave do MDFe que será confirmada</param>
        /// <param name="codigoSituacao">Código da situação que veio no XML</param>
        /// <param name="descricaoSituacao">Descrição da situação que veio no XML</param>
        /// <param name="cStat">Status do MDFe</param>
        /// <param name="xMotivo">Motivo da situação do MDFe</param>
        /// <param name="nProt">Protoolo da Sefaz</param>
        public static void ProcessaResultadoMDFe(string chaveAcesso, string codigoSituacao, string descricaoSituacao, string cStat, string xMotivo, string nProt, string descricaoCompleta, string xml, string digVal)
        {
            DadosNFe dadosMDFe = new DadosNFe();
            dadosMDFe.processo = "ProcessaResultadoMDFe";
            dadosMDFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosMDFe.motivo = xMotivo.Equals("") ? descricaoSituacao : xMotivo;
            dadosMDFe.protocolo = nProt;

            if (cStat.Equals("110")) // 110 (Uso Denegado)
            {
                dadosMDFe.situacao = "62";
            }
            else if (codigoSituacao.Equals(""))
            {
                // Unlike the NF-e writer, an empty codigoSituacao becomes "299" here rather than
                // "". 299 is also the fallback situacao in the MDF-e event and non-closed query
                // writers.
                dadosMDFe.situacao = "299"; // O ERP não trata "" como código de Situação, apenas o cStat.
            }
            else
            {
                dadosMDFe.situacao = codigoSituacao;
            }

            dadosMDFe.status = cStat;
            dadosMDFe.descricaoCompleta = descricaoCompleta;
            dadosMDFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosMDFe.xml = xml;
            dadosMDFe.digVal = digVal;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosMDFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de Confirmação de Recebimento de Pedido de Cancelamento de NFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        public static void ConfirmaRecebimentoPedidoCancelamentoNFe(string chaveAcesso)
        {
            DadosConfirmaNFe dadosConfirmaCancNFe = new DadosConfirmaNFe();
            dadosConfirmaCancNFe.processo = "ConfirmaRecebimentoPedidoCancelamentoNFe";
            dadosConfirmaCancNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosConfirmaCancNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConfirmaCancNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de Cancelamento de NFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="cStat">Status da nota</param>
        /// <param name="xMotivo">Motivo da situação da nota</param>
        /// <param name="nProt">Protoolo da Sefaz</param>
        public static void ProcessaResultadoCancelamentoNFe(string chaveAcesso, string cStat, string xMotivo, string nProt, string xml)
        {
            DadosNFe dadosNFe = new DadosNFe();
            dadosNFe.processo = "ProcessaResultadoCancelamentoNFe";
            dadosNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosNFe.motivo = xMotivo;
            dadosNFe.protocolo = nProt;

            // Only these six cStat values map to situacao 16. Anything else, including "", maps to
            // 60, which is the same situacao that ErroProcessandoPedidoCancelamentoNFe sends.
            if (cStat.Equals("101") || cStat.Equals("151") || cStat.Equals("155") || cStat.Equals("135") || cStat.Equals("136") || cStat.Equals("218"))
            {
                dadosNFe.situacao = "16";
            }
            else
            {
                dadosNFe.situacao = "60";
            }

            dadosNFe.status = cStat;
            dadosNFe.descricaoCompleta = "";
            dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosNFe.xml = xml;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de erro no envio de Pedido de Cancelamento de NFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="motivo">Motivo da situação da nota</param>
        public static void ErroProcessandoPedidoCancelamentoNFe(string chaveAcesso, string motivo, string motivo_principal)
        {
            DadosNFe dadosNFe = new DadosNFe();
            // Errors use the same processo as the result writer, so the receiving side tells
            // success and failure apart only by situacao, status and motivo.
            dadosNFe.processo = "ProcessaResultadoCancelamentoNFe";
            dadosNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);

            // A null motivo_principal throws and propagates, since there is no try/catch. An empty
            // one is replaced by the fixed text.
            if (motivo_principal.Equals(""))
            {
                dadosNFe.motivo = "XML não processado por erro";
            }
            else
            {
                dadosNFe.motivo = motivo_principal;
            }

            dadosNFe.protocolo = "";
            dadosNFe.situacao = "60";
            dadosNFe.status = "";
            dadosNFe.descricaoCompleta = motivo;
            dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosNFe.xml = "";

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de Confirmação de Recebimento de Cce.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        public static void ConfirmaRecebimentoCCE(string chaveAcesso)
        {
            DadosConfirmaNFe dadosConfirmaCCe = new DadosConfirmaNFe();

            dadosConfirmaCCe.processo = "ConfirmaRecebimentoCCE";
            // The CC-e key is normalised with a pattern of digits, a hyphen and exactly two
            // digits, such as "123-01", not with trataChaveAcessoXml.
            dadosConfirmaCCe.chaveAcesso = trataChavePadrao(chaveAcesso, @"[0-9]*[-][0-9]{2}");
            dadosConfirmaCCe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConfirmaCCe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de envio de Cce.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="cStat">Status de resultado de envio de Cce</param>
        /// <param name="xMotivo">Motivo da situação da nota</param>
        public static void ProcessaResultadoCCE(string chaveAcesso, string cStat, string xMotivo, string xml)
        {
            DadosNFe dadosNFe = new DadosNFe();

            dadosNFe.processo = "ProcessaResultadoCCE";
            // The key is used as received, without trataChaveAcessoXml or trataChavePadrao, so it
            // may differ from the form sent by ConfirmaRecebimentoCCE.
            dadosNFe.chaveAcesso = chaveAcesso;
            dadosNFe.motivo = xMotivo;
            dadosNFe.protocolo = "";

            // 135 and 136 map to 18, and every other cStat maps to 63. ErroProcessandoCCE also
            // uses 63, so both failure paths look alike by situacao.
            if (cStat.Equals("135") || cStat.Equals("136"))
            {
                dadosNFe.situacao = "18";
            }
            else
            {
                dadosNFe.situacao = "63";
            }

            dadosNFe.status = cStat;
            dadosNFe.descricaoCompleta = "";
            dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosNFe.xml = xml;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de erro no envio de Cce.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="motivo">Motivo da situação da nota</param>
        public static void ErroProcessandoCCE(string chaveAcesso, string motivo, string motivo_principal)
        {
            DadosNFe dadosNFe = new DadosNFe();
            dadosNFe.processo = "ProcessaResultadoCCE";
            dadosNFe.chaveAcesso = chaveAcesso;

            if (motivo_principal.Equals(""))
            {
                dadosNFe.motivo = "XML não processado por erro";
            }
            else
            {
                dadosNFe.motivo = motivo_principal;
            }

            dadosNFe.protocolo = "";
            dadosNFe.situacao = "63";
            dadosNFe.status = "";
            dadosNFe.descricaoCompleta = motivo;
            dadosNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosNFe.xml = "";

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de pedido de inutilização de NFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave de inutilização que será confirmada</param>
        public static void ConfirmaRecebimentoPedidoInutilizacaoNFe(string chaveAcesso)
        {
            DadosConfirmaNFe dadosConfirmaInutNFe = new DadosConfirmaNFe();

            dadosConfirmaInutNFe.processo = "ConfirmaRecebimentoPedidoInutilizacaoNFe";
            dadosConfirmaInutNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosConfirmaInutNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConfirmaInutNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de Pedido de Inutilização de NFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave de inutilização que será confirmada</param>
        /// <param name="cStat">Status da inutilização</param>
        /// <param name="xMotivo">Motivo do status da inutilização</param>
        /// <param name="nProt">Protoolo da Sefaz</param>
        /// <param name="xml">XML</param>
        public static void ProcessaResultadoPedidoInutilizacaoNFe(string chaveAcesso, string cStat, string xMotivo, string nProt, string xml)
        {
            DadosNFe dadosInutNFe = new DadosNFe();
            dadosInutNFe.processo = "ProcessaResultadoPedidoInutilizacaoNFe";
            dadosInutNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosInutNFe.motivo = xMotivo;
            dadosInutNFe.protocolo = nProt;

            // 102, 206 and 256 all map to 17. For 206 and 256, the received xMotivo is also
            // replaced by a fixed text, and only 102 keeps it.
            if (cStat.Equals("102") || cStat.Equals("206") || cStat.Equals("256"))
            {
                dadosInutNFe.situacao = "17";

                if (cStat.Equals("206") || cStat.Equals("256"))
                {
                    dadosInutNFe.motivo = "Inutilização de numero homologado.";
                }

            }
            else
            {
                dadosInutNFe.situacao = "61";
            }

            dadosInutNFe.status = cStat;
            dadosInutNFe.descricaoCompleta = "";
            dadosInutNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosInutNFe.xml = xml;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosInutNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de erro no envio de pedido de inutilização de NFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave de inutilização que será confirmada</param>
        /// <param name="motivo">Motivo da situação da nota</param>
        public static void ErroProcessandoPedidoInutilizacaoNFe(string chaveAcesso, string motivo, string motivo_principal)
        {
            DadosNFe dadosInutNFe = new DadosNFe();
            dadosInutNFe.processo = "ProcessaResultadoPedidoInutilizacaoNFe";
            dadosInutNFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);

            if (motivo_principal.Equals(""))
            {
                dadosInutNFe.motivo = "XML não processado por erro";
            }
            else
            {
                dadosInutNFe.motivo = motivo_principal;
            }

            dadosInutNFe.protocolo = "";
            dadosInutNFe.situacao = "61";
            // status is empty on this path, so it can be told apart from a SEFAZ rejection that
            // also carries situacao 61.
            dadosInutNFe.status = "";
            dadosInutNFe.descricaoCompleta = motivo;
            dadosInutNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosInutNFe.xml = "";

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosInutNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de Confirmação de Recebimento de manifestação.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        public static void ConfirmaRecebimentoManif(string chaveAcesso)
        {
            DadosConfirmaNFe dadosConfirmaManifNFe = new DadosConfirmaNFe();

            dadosConfirmaManifNFe.processo = "ConfirmaRecebimentoManif";
            // The manifestation key is normalised with a pattern of digits, an underscore and
            // digits. This form differs from the CC-e pattern.
            dadosConfirmaManifNFe.chaveAcesso = trataChavePadrao(chaveAcesso, @"[0-9]+[_][0-9]+");
            dadosConfirmaManifNFe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConfirmaManifNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de envio de manifestação.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="cStat">Status de resultado de envio de manifestação</param>
        /// <param name="xMotivo">Motivo da situação da nota</param>
        public static void ProcessaResultadoManif(string chaveAcesso, string cStat, string xMotivo, string xml)
        {
            DadosNFe dadosManifNFe = new DadosNFe();
            dadosManifNFe.processo = "ProcessaResultadoManif";
            // The key is used as received, while ConfirmaRecebimentoManif normalises it with
            // trataChavePadrao.
            dadosManifNFe.chaveAcesso = chaveAcesso;
            dadosManifNFe.motivo = xMotivo;
            dadosManifNFe.protocolo = "";

            // 135 and 136 map to 20, 573 maps to 22, and everything else maps to 65.
            // ErroProcessandoManif also sends 65.
            if (cStat.Equals("135") || cStat.Equals("136"))
            {
                dadosManifNFe.situacao = "20";
            }
            else if (cStat.Equals("573"))
            {
                dadosManifNFe.situacao = "22";
            }
            else
            {
                dadosManifNFe.situacao = "65";
            }

            dadosManifNFe.status = cStat;
            dadosManifNFe.descricaoCompleta = "";
            dadosManifNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosManifNFe.xml = xml;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosManifNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de erro no envio de manifestação.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="motivo">Motivo da situação da nota</param>
        public static void ErroProcessandoManif(string chaveAcesso, string motivo, string motivo_principal)
        {
            DadosNFe dadosManifNFe = new DadosNFe();
            dadosManifNFe.processo = "ProcessaResultadoManif";
            dadosManifNFe.chaveAcesso = chaveAcesso;

            if (motivo_principal.Equals(""))
            {
                dadosManifNFe.motivo = "XML não processado por erro";
            }
            else
            {
                dadosManifNFe.motivo = motivo_principal;
            }

            dadosManifNFe.protocolo = "";
            dadosManifNFe.situacao = "65";
            dadosManifNFe.status = "";
            dadosManifNFe.descricaoCompleta = motivo;
            dadosManifNFe.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosManifNFe.xml = "";

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosManifNFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de Confirmação de Recebimento de consulta de NFe destinada.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        public static void ConfirmaRecebimentoConsNFeDest(string chaveAcesso)
        {
            DadosConfirmaNFe dadosConsultaNFeDest = new DadosConfirmaNFe();

            dadosConsultaNFeDest.processo = "ConfirmaRecebimentoConsNFeDest";
            dadosConsultaNFeDest.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosConsultaNFeDest.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            // This is the same confirmation record shape as the other ConfirmaRecebimento writers,
            // and only processo and the key differ.
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConsultaNFeDest);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de Confirmação de Recebimento de Envio de MDFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da MDFe que será confirmada</param>
        public static void ConfirmaRecebimentoMDFe(string chaveAcesso)
        {
            DadosConfirmaNFe dadosEnvioMDFe = new DadosConfirmaNFe();

            dadosEnvioMDFe.processo = "ConfirmaRecebimentoMDFe";
            dadosEnvioMDFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosEnvioMDFe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosEnvioMDFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de Confirmação de Recebimento de MDFe não encerrado.
        /// </summary>
        /// <param name="chaveAcesso">Chave do MDFe que será confirmada</param>
        public static void ConfirmaRecebimentoMDFeNaoEncerrandos(string chaveAcesso)
        {
            DadosConfirmaNFe dadosMDFe = new DadosConfirmaNFe();

            // The processo text is "ConfirmaRecebimentoMDFeNaoEncerrados", which is spelled
            // differently from the method name. Any reader matching on processo must use this
            // exact string.
            dadosMDFe.processo = "ConfirmaRecebimentoMDFeNaoEncerrados";
            dadosMDFe.chaveAcesso = trataChaveAcessoXml(chaveAcesso);
            dadosMDFe.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosMDFe);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de Confirmação de Recebimento do evento de consulta do MDFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da MDFe que será confirmada</param>
        public static void ConfirmaRecebimentoMDFeEvent(string chaveAcesso)
        {
            DadosConfirmaNFe dadosConsultaNFeDest = new DadosConfirmaNFe();

            dadosConsultaNFeDest.processo = "ConfirmaRecebimentoMDFeEvento";
            // Unlike the other confirmation writers, the key is passed through without
            // trataChaveAcessoXml.
            dadosConsultaNFeDest.chaveAcesso = chaveAcesso;
            dadosConsultaNFeDest.idEmpresa = Utils.getOpcoesLocais().empresa;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosConfirmaNFe");
            xmlTransacaoManager.addDadosConfirmaNFe(dadosConsultaNFeDest);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de consulta de NFe destinada.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="cStat">Status de resultado consulta de NFe destinada</param>
        /// <param name="xMotivo">Motivo da situação da consulta</param>
        /// <param name="xml">XML</param>
        public static void ProcessaResultadoConsNFeDest(string chaveAcesso, string cStat, string xMotivo, string xml)
        {
            DadosNFe dadosRetConsNFeDest = new DadosNFe();

            dadosRetConsNFeDest.processo = "ProcessaResultadoConsNFeDest";
            dadosRetConsNFeDest.chaveAcesso = chaveAcesso;
            // xMotivo is forwarded unchanged, with no fallback for an empty value.
            dadosRetConsNFeDest.motivo = xMotivo;
            dadosRetConsNFeDest.protocolo = "";

            // Only cStat 138 maps to 19, and any other value, including "", maps to 64.
            if (cStat.Equals("138"))
            {
                dadosRetConsNFeDest.situacao = "19";
            }
            else
            {
                dadosRetConsNFeDest.situacao = "64";
            }

            dadosRetConsNFeDest.status = cStat;
            dadosRetConsNFeDest.descricaoCompleta = "";
            dadosRetConsNFeDest.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosRetConsNFeDest.xml = xml;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosRetConsNFeDest);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de consulta evento do MDFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da MDFe que será confirmada</param>
        /// <param name="cStat">Status de resultado consulta de NFe destinada</param>
        /// <param name="xMotivo">Motivo da situação da consulta</param>
        /// <param name="xml">XML</param>
        /// <param name="tipo">Tipo de consulta Sefaz</param>
        public static void ProcessaResultadoConsMDFeEVENT(string chaveAcesso, string cStat, string xMotivo, string xprot, string xml, string tipo)
        {
            DadosNFe dadosRetConsultaNFeDestEvent = new DadosNFe();

            // The processo text is "ProcessaResultadoConsMDFeEvent", which has a different case
            // from the method name. ErroProcessandoConsNFeEVENT sends the same string.
            dadosRetConsultaNFeDestEvent.processo = "ProcessaResultadoConsMDFeEvent";
            dadosRetConsultaNFeDestEvent.chaveAcesso = chaveAcesso;
            dadosRetConsultaNFeDestEvent.motivo = xMotivo;
            // The protocol comes from xprot. The other query writers always send an empty
            // protocolo.
            dadosRetConsultaNFeDestEvent.protocolo = xprot;

            // cStat is tested before tipo, so the tipo branches apply only when cStat matches none
            // of the listed values. For example, cStat "135" with tipo "110114" yields 215, not
            // 294. Any other combination, including an empty cStat with an unlisted tipo, falls to
            // 299.
            if (cStat.Equals("98"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "220";
            }
            else if (cStat.Equals("99"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "219";
            }
            else if (cStat.Equals("100"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "200";
            }
            else if (cStat.Equals("101"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "201";
            }
            else if (cStat.Equals("111"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "209";
            }
            else if (cStat.Equals("112"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "210";
            }
            else if (cStat.Equals("113"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "211";
            }
            else if (cStat.Equals("114"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "212";
            }
            else if (cStat.Equals("132") || cStat.Equals("609"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "213";
            }
            else if (cStat.Equals("134"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "214";
            }
            else if (cStat.Equals("135"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "215";
            }
            else if (cStat.Equals("136"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "216";
            }
            else if (cStat.Equals("137"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "217";
            }
            else if (cStat.Equals("138"))
            {
                dadosRetConsultaNFeDestEvent.situacao = "218";
            }
            else if (tipo.Equals("110114")) // Consulta Sit. Inclusao de condutor
            {
                // Only tipo values 110114 and 110115 get their own situacao. Any other tipo with
                // an unmatched cStat gets 299.
                dadosRetConsultaNFeDestEvent.situacao = "294";
            }
            else if (tipo.Equals("110115")) // Consulta Sit. Inclusao de DFe
            {
                dadosRetConsultaNFeDestEvent.situacao = "295";
            }
            else
            {
                dadosRetConsultaNFeDestEvent.situacao = "299";
            }

            dadosRetConsultaNFeDestEvent.status = cStat;
            dadosRetConsultaNFeDestEvent.descricaoCompleta = "";
            dadosRetConsultaNFeDestEvent.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosRetConsultaNFeDestEvent.xml = xml;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosRetConsultaNFeDestEvent);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de erro na consulta evento do MDFe.
        /// </summary>
        /// <param name="chaveAcesso">Chave da MDFe que será confirmada</param>
        /// <param name="motivo">Motivo do evento da consulta NAO encerrados</param>
        public static void ErroProcessandoConsNFeEVENT(string chaveAcesso, string motivo)
        {
            DadosNFe dadosRetConsultaNFeDestEvent = new DadosNFe();

            dadosRetConsultaNFeDestEvent.processo = "ProcessaResultadoConsMDFeEvent";
            dadosRetConsultaNFeDestEvent.chaveAcesso = chaveAcesso;
            // motivo is always the fixed text here, and the caller's text goes only into
            // descricaoCompleta.
            dadosRetConsultaNFeDestEvent.motivo = "XML não processado por erro";
            dadosRetConsultaNFeDestEvent.protocolo = "";
            // 299 is the same situacao as the fallback in ProcessaResultadoConsMDFeEVENT, so an
            // error record and an unmatched cStat look alike except for status and motivo.
            dadosRetConsultaNFeDestEvent.situacao = "299";
            dadosRetConsultaNFeDestEvent.status = "";
            dadosRetConsultaNFeDestEvent.descricaoCompleta = motivo;
            dadosRetConsultaNFeDestEvent.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosRetConsultaNFeDestEvent.xml = "";

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosRetConsultaNFeDestEvent);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de consulta MDFe nao encerrado.
        /// </summary>
        /// <param name="chaveAcesso">Chave da MDFe que será confirmada</param>
        /// <param name="cStat">Status de resultado consulta de NFe destinada</param>
        /// <param name="xMotivo">Motivo da situação da consulta</param>
        /// <param name="xml">XML</param>
        public static void ProcessaResultadoConsMDFeNaoEnc(string chaveAcesso, string cStat, string xMotivo, string xml, string descricaoCompleta)
        {
            DadosNFe dadosRetMDFeNaoEncerrados = new DadosNFe();

            dadosRetMDFeNaoEncerrados.processo = "ProcessaResultadoConsMDFeNaoEnc";
            dadosRetMDFeNaoEncerrados.chaveAcesso = chaveAcesso;
            dadosRetMDFeNaoEncerrados.motivo = xMotivo;
            dadosRetMDFeNaoEncerrados.protocolo = "";

            // Only cStat 111 maps to 199, and anything else maps to 299.
            if (cStat.Equals("111"))
            {
                dadosRetMDFeNaoEncerrados.situacao = "199";
            }
            else
            {
                dadosRetMDFeNaoEncerrados.situacao = "299";
            }

            dadosRetMDFeNaoEncerrados.status = cStat;
            // Unlike ProcessaResultadoConsNFeDest, the caller's descricaoCompleta is forwarded
            // here.
            dadosRetMDFeNaoEncerrados.descricaoCompleta = descricaoCompleta;
            dadosRetMDFeNaoEncerrados.idEmpresa = Utils.getOpcoesLocais().empresa;
            dadosRetMDFeNaoEncerrados.xml = xml;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosRetMDFeNaoEncerrados);
            xmlTransacaoManager.close();
        }

        /// <summary>
        /// Grava no XmlTransaca um XML de resultado de erro na consulta de NFe destinada.
        /// </summary>
        /// <param name="chaveAcesso">Chave da NFe que será confirmada</param>
        /// <param name="motivo">Motivo da situação da consulta</param>
        /// <param name="xml">XML</param>
        public static void ErroProcessandoConsNFeDest(string chaveAcesso, string motivo, string motivo_principal, string xml, string situacao)
        {
            DadosNFe dadosRetConsultaNFeDest = new DadosNFe();

            dadosRetConsultaNFeDest.processo = "ProcessaResultadoConsNFeDest";
            dadosRetConsultaNFeDest.chaveAcesso = chaveAcesso;

            if (motivo_principal.Equals(""))
            {
                dadosRetConsultaNFeDest.motivo = "XML não processado por erro";
            }
            else
            {
                dadosRetConsultaNFeDest.motivo = motivo_principal;
            }

            dadosRetConsultaNFeDest.protocolo = "";

            // An empty situacao falls back to 64, the failure value of
            // ProcessaResultadoConsNFeDest, and a caller can pass a different code.
            if (situacao.Equals(""))
            {
                dadosRetConsultaNFeDest.situacao = "64";
            }
            else
            {
                dadosRetConsultaNFeDest.situacao = situacao;
            }


            dadosRetConsultaNFeDest.status = "";
            dadosRetConsultaNFeDest.descricaoCompleta = motivo;
            dadosRetConsultaNFeDest.idEmpresa = Utils.getOpcoesLocais().empresa;
            // The xml passed in is kept on this error path, while the other error writers always
            // send an empty xml.
            dadosRetConsultaNFeDest.xml = xml;

            XmlTransacaoManager xmlTransacaoManager = new XmlTransacaoManager();
            xmlTransacaoManager.open("DadosNFe");
            xmlTransacaoManager.addDadosNFe(dadosRetConsultaNFeDest);
            xmlTransacaoManager.close();
        }
        #endregion
    }
}
