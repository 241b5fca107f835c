/*
 * Handles the responses written to the company's return folder for four kinds of NF-e request:
 * correction-letter events, cancellation events, number inutilizations, and re-fetching documents
 * that arrived without a signature. Each method checks for a success response ending in .xml or an
 * error response ending in .err, named after idArq. It reads status fields through XMLNFeUtils,
 * maps some event codes onto a success code, and loads the stored processed XML from the
 * Autorizados folder, trying the current period and then the previous month. It hands the result
 * to a ProcessaResultado*, ErroProcessando*, ProcessaNotaSemAssinatura or enviaStatusLotes call,
 * then deletes the pending request and the response file. A true return ends handling of that
 * idArq, while false leaves it for another call.
 */
using System;
using System.IO;
using NFe.Components;
using NFe.Settings;
using System.Xml;
using System.Text.RegularExpressions;
using System.Text;

namespace SyraRio
{
public static partial class Utils
{
	/// <summary>
	/// Returns true after the event result or error has been reported and its files deleted. Also
	/// returns true, deleting nothing, when the batch cStat is 103 or 105. Returns false when no
	/// response file exists, for any other batch status, or when an exception is logged.
	/// </summary>
	private static bool processaXMLCCE(Empresa emp, string idArq)
	{
		try
		{
			// The pattern matches leading digits, a hyphen and one or two digits, so the response
			// file name carries the event sequence after the key.
			string idArqSequencia = trataChavePadrao(idArq, "[0-9]*[-][0-9]{1,2}");
			if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArqSequencia + @"-ret-env-cce.xml").Exists)
			{
				DadosInfoCCE dadosCCE = XMLNFeUtils.lerXMLRetEnvCEE(emp.PastaXmlRetorno + @"\" + idArqSequencia + @"-ret-env-cce.xml");
				// An empty event-level status means the response has only batch-level fields, so
				// the else branch decides on dadosCCE.cStat instead.
				if (dadosCCE.EventCStat != null && !dadosCCE.EventCStat.Equals(""))
				{
					string sBipCodAlerta = dadosCCE.EventCStat;
					string sBipAlerta = dadosCCE.EventXMotivo;
					string xmlRetorno = "";
					// Event status 573 is reported as 135 with a fixed message, so it also goes
					// down the path that loads the stored event XML.
					if (dadosCCE.EventCStat.Equals("573"))
					{
						sBipCodAlerta = "135";
						sBipAlerta = "Evento registrado e vinculado a NF-e.";
					}
					try
					{
						if (sBipCodAlerta.Equals("135") || sBipCodAlerta.Equals("136"))
						{
							// Only the folder that DiretorioSalvarComo builds from the current
							// date is searched here; there is no previous-month fallback as in the
							// cancellation and inutilization paths.
							string pastaXmlEnviado = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados + @"\" + emp.DiretorioSalvarComo.ToString(DateTime.Now);
							// The stored event file uses an underscore and a two-digit sequence.
							// For example, "123-5" splits into "123" and "5", which becomes
							// "123_05".
							string[] tmpChaveNFe = Regex.Split(idArqSequencia, "-");
							string strChaveNFe = "";
							if (tmpChaveNFe.Length > 1)
							{
								string strBlocoChave = tmpChaveNFe[0];
								string strBlocoSequencial = tmpChaveNFe[1];
								if (strBlocoSequencial.Length == 1)
								{
									strBlocoSequencial = "0" + strBlocoSequencial;
								}
								strChaveNFe = strBlocoChave + "_" + strBlocoSequencial;
							}
							else
							{
								strChaveNFe = Regex.Replace(idArqSequencia, "[-]", "_");
							}
							xmlRetorno = XMLNFeUtils.getConteudoArq(pastaXmlEnviado + @"\" + strChaveNFe + "-procEventoNFe.xml", Encoding.UTF8);
						}
					}
					catch (Exception e)
					{
						gravaLogs("processaXMLCCE() -> " + e.Message);
					}
					// The result is reported before the pending env-cce request and the
					// ret-env-cce response are deleted, so a failed report does not lose them
					// silently.
					ProcessaResultadoCCE(idArqSequencia, sBipCodAlerta, sBipAlerta, xmlRetorno);
					apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArqSequencia + "-env-cce.xml");
					apagarXml(emp.PastaXmlRetorno, idArqSequencia + "-ret-env-cce.xml");
					return true;
				}
				else
				{
					// These two batch codes return true with the response file left in place; any
					// other batch code returns false.
					if (dadosCCE.cStat.Equals("103") || dadosCCE.cStat.Equals("105"))
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			// Error responses may be named with the bare digit key or with the key plus sequence;
			// both names are tried, the bare key first.
			string chave = trataChavePadrao(idArq, "[0-9]*");
			if (new FileInfo(emp.PastaXmlRetorno + @"\" + chave + @"-ret-env-cce.err").Exists)
			{
				string BipAlerta = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + chave + @"-ret-env-cce.err");
				ErroProcessandoCCE(chave, BipAlerta, "");
				apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", chave + "-env-cce.xml");
				apagarXml(emp.PastaXmlRetorno, chave + "-ret-env-cce.err");
				return true;
			}
			else
			{
				if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArqSequencia + @"-ret-env-cce.err").Exists)
				{
					string BipAlerta = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArqSequencia + @"-ret-env-cce.err");
					ErroProcessandoCCE(idArqSequencia, BipAlerta, "");
					apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArqSequencia + "-env-cce.xml");
					apagarXml(emp.PastaXmlRetorno, idArqSequencia + "-ret-env-cce.err");
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		catch (Exception e)
		{
			gravaLogs("processaXMLCCE() -> " + e.Message);
		}
		return false;
	}

	/// <summary>
	/// Returns true once a cancellation result or error has been reported, or when
	/// verificaDadosSituacaoNFE reports success. Returns false when nothing is resolved, for batch
	/// code 106, or when an exception is caught.
	/// </summary>
	private static bool processaXMLPedCan(Empresa emp, string idArq)
	{
		try
		{
			if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + @"-ret-env-canc.xml").Exists)
			{
				DadosInfoEventCanc dadosEventoCan = XMLNFeUtils.lerXMLPedCan(emp.PastaXmlRetorno + @"\" + idArq + @"-ret-env-canc.xml");
				if (dadosEventoCan.EventCStat != null && !dadosEventoCan.EventCStat.Equals(""))
				{
					string sBipCodAlerta = dadosEventoCan.EventCStat;
					string sBipAlerta = dadosEventoCan.EventXMotivo;
					string xmlRetorno = "";
					// Event codes 420 and 573 are reported as 101 with a fixed "homologated"
					// message, which also triggers the lookup of the stored event XML.
					if (dadosEventoCan.EventCStat.Equals("420") || dadosEventoCan.EventCStat.Equals("573"))
					{
						sBipCodAlerta = "101";
						sBipAlerta = "Cancelamento de NF-e homologado.";
					}
					try
					{
						if (sBipCodAlerta.Equals("101") || sBipCodAlerta.Equals("135") || sBipCodAlerta.Equals("136"))
						{
							// Bounded retry that blocks the calling thread. On the first pass it
							// reads the current folder, then the previous month. On a miss it
							// writes a situation request, sleeps 7 s and increments the counter.
							// The second pass repeats the reads; on another miss it sends a second
							// request, sleeps, re-reads the current folder and breaks. That gives
							// at most two requests and about 14 s of waiting.
							int contTentativas = 0;
							while (true)
							{
								string pastaXmlEnviado = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(DateTime.Now);
								// The stored file name is idArq_tpEvento_NN-procEventoNFe.xml,
								// with nSeqEvento zero-filled to two digits, so "1" becomes "01".
								// A non-numeric nSeqEvento makes int.Parse throw, which the inner
								// catch logs, leaving xmlRetorno empty.
								xmlRetorno = XMLNFeUtils.getConteudoArq(pastaXmlEnviado + @"\" + idArq + "_" + dadosEventoCan.tpEvento + "_" + getZeroFillString(int.Parse(dadosEventoCan.nSeqEvento), 2) + "-procEventoNFe.xml", Encoding.UTF8);
								if (xmlRetorno.Equals(""))
								{
									DateTime dateTime = DateTime.Now;
									int month = dateTime.Month;
									int year = dateTime.Year;
									// Previous-month rollover: in January, month - 1 is 0, so it
									// becomes 12 and the year drops by one, giving a folder named
									// year followed by "12".
									int mesDataRetorno = month - 1;
									if (mesDataRetorno == 0)
									{
										mesDataRetorno = 12;
										year--;
									}
									string mesAnoRetorno = year.ToString("0000") + mesDataRetorno.ToString("00") + "//";
									// The fallback folder is built as a fixed four-digit year plus
									// two-digit month, not through DiretorioSalvarComo.
									pastaXmlEnviado = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + mesAnoRetorno;
									xmlRetorno = XMLNFeUtils.getConteudoArq(pastaXmlEnviado + @"\" + idArq + "_" + dadosEventoCan.tpEvento + "_" + getZeroFillString(int.Parse(dadosEventoCan.nSeqEvento), 2) + "-procEventoNFe.xml", Encoding.UTF8);
								}
								if (!xmlRetorno.Equals(""))
								{
									break;
								}
								// Writes a situation request into PastaXmlEnvio so that the stored
								// event file can appear before the next read.
								XMLNFeUtils.criaXMLPedSituacaoNFE(Convert.ToString(emp.AmbienteCodigo), idArq, emp.PastaXmlEnvio);
								System.Threading.Thread.Sleep(7000);
								if (contTentativas >= 1)
								{
									pastaXmlEnviado = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(DateTime.Now);
									xmlRetorno = XMLNFeUtils.getConteudoArq(pastaXmlEnviado + @"\" + idArq + "_" + dadosEventoCan.tpEvento + "_" + getZeroFillString(int.Parse(dadosEventoCan.nSeqEvento), 2) + "-procEventoNFe.xml", Encoding.UTF8);
									break;
								}
								contTentativas++;
							}
						}
					}
					catch (Exception e)
					{
						gravaLogs("processaXMLPedCan() -> " + e.Message);
					}
					// nProt from the response is passed on with the result, together with the
					// stored XML if one was found.
					ProcessaResultadoCancelamentoNFe(idArq, sBipCodAlerta, sBipAlerta, dadosEventoCan.nProt, xmlRetorno);
					apagarXml(emp.PastaXmlRetorno, idArq + "-ret-env-canc.xml");
					// For event status 580 the pending env-canc request is not deleted here;
					// trataSituacaoNFe receives it with the "-env-canc.xml" suffix instead.
					if (dadosEventoCan.EventCStat.Equals("580"))
					{
						trataSituacaoNFe(idArq, emp, "-env-canc.xml");
					}
					else
					{
						apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-env-canc.xml");
					}
					return true;
				}
				if (dadosEventoCan.cStat.Equals("103") || dadosEventoCan.cStat.Equals("105"))
				{
					return true;
				}
				if (dadosEventoCan.cStat.Equals("106"))
				{
					return false;
				}
			}
			else if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + @"-ret-env-canc.err").Exists)
			{
				string BipAlerta = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArq + @"-ret-env-canc.err");
				ErroProcessandoPedidoCancelamentoNFe(idArq, BipAlerta, "");
				apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-env-canc.xml");
				apagarXml(emp.PastaXmlRetorno, idArq + "-ret-env-canc.err");
				return true;
			}
			// Reached when neither response file exists or the batch code was unmatched; the
			// pending request is deleted only if the situation check returns true.
			if (verificaDadosSituacaoNFE(idArq, emp, "-env-canc.xml"))
			{
				apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-env-canc.xml");
				return true;
			}
		}
		catch (Exception e)
		{
			gravaLogs("processaXMLPedCan() -> " + e.Message);
		}
		return false;
	}

	/// <summary>
	/// Returns true after an inutilization result or error has been reported and its files deleted;
	/// returns false when no response exists or an exception is logged.
	/// </summary>
	private static bool processaXMLPeInut(Empresa emp, string idArq)
	{
		try
		{
			string strNFeInut = "";
			if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + @"-inu.xml").Exists)
			{
				DadosInfoCancInu dadosNFeInu = XMLNFeUtils.lerXMLPedInu(emp.PastaXmlRetorno + @"\" + idArq + @"-inu.xml");
				string sBipCodAlerta = dadosNFeInu.cStat;
				string sBipAlerta = dadosNFeInu.xMotivo;
				// Status 563 is reported as 102 with a fixed message.
				if (dadosNFeInu.cStat.Equals("563"))
				{
					sBipCodAlerta = "102";
					sBipAlerta = "Inutilização de número homologado";
				}
				try
				{
					// The lookup runs in three steps, each only if the previous one came back
					// empty. First the procInutNFe file in the current-date folder, then the same
					// file in the previous month's year-month folder, then the ped-inu request
					// file in the current-date folder.
					string pastaXmlEnviado = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(DateTime.Now);
					strNFeInut = XMLNFeUtils.getConteudoArq(pastaXmlEnviado + @"\" + idArq + "-procInutNFe.xml", Encoding.UTF8);
					if (strNFeInut.Equals(""))
					{
						DateTime dateTime = DateTime.Now;
						int month = dateTime.Month;
						int year = dateTime.Year;
						int mesDataRetorno = month - 1;
						if (mesDataRetorno == 0)
						{
							mesDataRetorno = 12;
							year--;
						}
						string mesAnoRetorno = year.ToString("0000") + mesDataRetorno.ToString("00") + "//";
						strNFeInut = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + mesAnoRetorno + @"\" + idArq + "-procInutNFe.xml", Encoding.UTF8);
					}
					if (strNFeInut.Equals(""))
					{
						strNFeInut = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + @"\" + idArq + "-ped-inu.xml", Encoding.UTF8);
					}
				}
				catch (Exception e)
				{
					gravaLogs("processaXMLPeInut() -> " + e.Message);
				}
				// Lookup exceptions are only logged, so the result is reported even when
				// strNFeInut is still empty.
				ProcessaResultadoPedidoInutilizacaoNFe(idArq, sBipCodAlerta, sBipAlerta, dadosNFeInu.nProt, strNFeInut);
				apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-inu.xml");
				apagarXml(emp.PastaXmlRetorno, idArq + "-inu.xml");
				return true;
			}
			// The error response is read for its message, reported, and then deleted together with
			// the pending ped-inu request.
			if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + @"-inu.err").Exists)
			{
				string BipAlerta = XMLNFeUtils.getMSGErroXML(emp.PastaXmlRetorno + @"\" + idArq + @"-inu.err");
				ErroProcessandoPedidoInutilizacaoNFe(idArq, BipAlerta, "");
				apagarXml(".\\CalteNor//" + getCNPJ() + "//XmlPendente", idArq + "-ped-inu.xml");
				apagarXml(emp.PastaXmlRetorno, idArq + "-inu.err");
				return true;
			}
		}
		catch (Exception e)
		{
			gravaLogs("processaXMLPeInut() -> " + e.Message);
		}
		return false;
	}

	/// <summary>
	/// Advances one step per call for a document in the SemAssinatura folder. If a -sit.xml
	/// response exists, it is handled by status and true is returned. Otherwise the next
	/// preparation step is taken, in order: copy the document to PastaValidar, read the signed
	/// return, copy it to EmProcessamento, then send a situation request. The caller passes the
	/// attempt count; above 15 the item is abandoned.
	/// </summary>
	public static bool revalidarXmlsSemAssinatura(string idArq, int contNumTentativas_SemAssinatura)
	{
		Empresa emp = Empresas.FindConfEmpresa(getCNPJ(), TipoAplicativo.Todos);
		if (emp != null && !emp.PastaXmlEnvio.Equals(""))
		{
			if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-sit.xml").Exists)
			{
				DadosInfoProcSemAssinatura dadosSitNFeAno = XMLNFeUtils.retornaDadosSitNFeSEmAssinatura(emp.PastaXmlRetorno + @"\" + idArq + "-sit.xml");
				string codComplementarSalvarRetorno = "0";
				string strXmlRetorno = "";
				string strXmlNFeAutorizada = "";
				string strXmlNFeCancelada = "";
				string strXmlNFeDenegada = "";
				string dhRecbto_aprovado = dadosSitNFeAno.dhRecbto_aprovado;
				string dhRecbto_cancelado = dadosSitNFeAno.dhRecbto_cancelado;
				// With no cancellation timestamp, the approval timestamp selects the folders
				// searched for the cancellation event.
				if (dhRecbto_cancelado.Equals(""))
				{
					dhRecbto_cancelado = dhRecbto_aprovado;
				}
				DateTime dataRecbto_Aprovado_Atual = DateTime.Now;
				DateTime dataRecbto_Aprovado_Ant = DateTime.Now;
				DateTime dataRecbto_Cancelado_Atual = DateTime.Now;
				DateTime dataRecbto_Cancelado_Ant = DateTime.Now;
				// Only year, month, hour and minute are used; day is forced to 1 and seconds to 0,
				// so the two dates serve only to pick a month folder and the one before it. For
				// example, month 03 gives months 3 and 2, and month 01 gives 12 of the previous
				// year. Without a match both stay DateTime.Now.
				Match regex_data_emissao = Regex.Match(dhRecbto_aprovado, "([0-9]{4})([-])([0-9]{2})([-])([0-9]{2})([T])([0-9]{2})([:])([0-9]{2})", RegexOptions.IgnoreCase);
				if (regex_data_emissao.Success)
				{
					int ano = Convert.ToInt32(regex_data_emissao.Groups[1].Value);
					int mes_Atual = Convert.ToInt32(regex_data_emissao.Groups[3].Value);
					int dia = 1;
					int hora = Convert.ToInt32(regex_data_emissao.Groups[7].Value);
					int minutos = Convert.ToInt32(regex_data_emissao.Groups[9].Value);
					int segundos = 0;
					dataRecbto_Aprovado_Atual = new DateTime(ano, mes_Atual, dia, hora, minutos, segundos);
					int mes_Ant = mes_Atual - 1;
					if (mes_Ant == 0)
					{
						mes_Ant = 12;
						ano--;
					}
					dataRecbto_Aprovado_Ant = new DateTime(ano, mes_Ant, dia, hora, minutos, segundos);
				}
				regex_data_emissao = Regex.Match(dhRecbto_cancelado, "([0-9]{4})([-])([0-9]{2})([-])([0-9]{2})([T])([0-9]{2})([:])([0-9]{2})", RegexOptions.IgnoreCase);
				if (regex_data_emissao.Success)
				{
					int ano = Convert.ToInt32(regex_data_emissao.Groups[1].Value);
					int mes_Atual = Convert.ToInt32(regex_data_emissao.Groups[3].Value);
					int dia = 1;
					int hora = Convert.ToInt32(regex_data_emissao.Groups[7].Value);
					int minutos = Convert.ToInt32(regex_data_emissao.Groups[9].Value);
					int segundos = 0;
					dataRecbto_Cancelado_Atual = new DateTime(ano, mes_Atual, dia, hora, minutos, segundos);
					int mes_Ant = mes_Atual - 1;
					if (mes_Ant == 0)
					{
						mes_Ant = 12;
						ano--;
					}
					dataRecbto_Cancelado_Ant = new DateTime(ano, mes_Ant, dia, hora, minutos, segundos);
				}
				// Statuses 100 and 150 send the approved XML with complementary code 13, searched
				// in the approval month and then the month before. If it is not found, status 306
				// is sent instead.
				if (dadosSitNFeAno.cStat.Equals("100") || dadosSitNFeAno.cStat.Equals("150"))
				{
					codComplementarSalvarRetorno = "13";
					strXmlRetorno = "XML de Aprovação retornado com sucesso.";
					strXmlNFeAutorizada = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(dataRecbto_Aprovado_Atual) + idArq + "-procNFe.xml", Encoding.UTF8);
					if (strXmlNFeAutorizada.Equals(""))
					{
						strXmlNFeAutorizada = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(dataRecbto_Aprovado_Ant) + idArq + "-procNFe.xml", Encoding.UTF8);
					}
					if (strXmlNFeAutorizada.Equals(""))
					{
						enviaStatusLotes("306", "", idArq, dadosSitNFeAno.xMotivo, "Não foi possível buscar o XML de aprovação na SEFAZ. Por favor solicite novamente.");
					}
					else
					{
						ProcessaNotaSemAssinatura(idArq, strXmlRetorno, "NFE_APROV", strXmlNFeAutorizada, codComplementarSalvarRetorno);
					}
					apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", idArq + "-nfe.xml");
					apagarXml(emp.PastaXmlRetorno, idArq + "-sit.xml");
					return true;
				}
				// Statuses 101, 135 and 136 first handle the approval the same way as above. They
				// then look for a cancellation event file whose name starts with idArq and ends
				// with -procEventoNFe.xml. Only the first matching name in each folder is tried.
				if (dadosSitNFeAno.cStat.Equals("101") || dadosSitNFeAno.cStat.Equals("135") || dadosSitNFeAno.cStat.Equals("136"))
				{
					codComplementarSalvarRetorno = "13";
					strXmlRetorno = "XML de Aprovação retornado com sucesso.";
					string pasta = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(dataRecbto_Aprovado_Atual);
					strXmlNFeAutorizada = XMLNFeUtils.getConteudoArq(pasta + idArq + "-procNFe.xml", Encoding.UTF8);
					if (strXmlNFeAutorizada.Equals(""))
					{
						pasta = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(dataRecbto_Aprovado_Ant);
						strXmlNFeAutorizada = XMLNFeUtils.getConteudoArq(pasta + idArq + "-procNFe.xml", Encoding.UTF8);
					}
					if (strXmlNFeAutorizada.Equals(""))
					{
						string nfeRetorno = XMLNFeUtils.getConteudoArq(emp.PastaXmlRetorno + @"\" + idArq + "-sit.xml", Encoding.UTF8);
						enviaStatusLotes("306", "", idArq, nfeRetorno, "Não foi possível buscar o XML de aprovação na SEFAZ. Por favor solicite novamente.");
					}
					else
					{
						ProcessaNotaSemAssinatura(idArq, strXmlRetorno, "NFE_APROV", strXmlNFeAutorizada, codComplementarSalvarRetorno);
					}
					// The code and message are switched to the cancellation values (16) before the
					// event search.
					codComplementarSalvarRetorno = "16";
					strXmlRetorno = "Xml de Cancelamento retornado com sucesso.";
					pasta = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(dataRecbto_Cancelado_Atual);
					foreach (string nomeArq in listNomeArq(pasta))
					{
						if (Regex.Match(nomeArq, "^" + idArq + ".*?-procEventoNFe.xml$", RegexOptions.IgnoreCase).Success)
						{
							strXmlNFeCancelada = XMLNFeUtils.getConteudoArq(pasta + nomeArq, Encoding.UTF8);
							// A matching file with empty content stops the search in this folder,
							// so the previous-month folder is tried next.
							if (strXmlNFeCancelada.Equals(""))
							{
								break;
							}
							ProcessaNotaSemAssinatura(idArq, strXmlRetorno, "NFE_CANC", strXmlNFeCancelada, codComplementarSalvarRetorno);
							break;
						}
					}
					if (strXmlNFeCancelada.Equals(""))
					{
						pasta = emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(dataRecbto_Cancelado_Ant);
						foreach (string nomeArq in listNomeArq(pasta))
						{
							if (Regex.Match(nomeArq, $"^{idArq}.*?-procEventoNFe.xml$", RegexOptions.IgnoreCase).Success)
							{
								strXmlNFeCancelada = XMLNFeUtils.getConteudoArq(pasta + nomeArq, Encoding.UTF8);
								if (strXmlNFeCancelada.Equals(""))
								{
									break;
								}
								ProcessaNotaSemAssinatura(idArq, strXmlRetorno, "NFE_CANC", strXmlNFeCancelada, codComplementarSalvarRetorno);
								break;
							}
						}
					}
					// Status -111 is sent when no cancellation XML was found, even if the approval
					// was already processed above.
					if (strXmlNFeCancelada.Equals(""))
					{
						string nfeRetorno = XMLNFeUtils.getConteudoArq(emp.PastaXmlRetorno + @"\" + idArq + "-sit.xml", Encoding.UTF8);
						enviaStatusLotes("-111", "", idArq, nfeRetorno, "Não foi possível buscar o XML de Cancelamento na SEFAZ. Por favor solicite novamente.");
					}
					apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", idArq + "-nfe.xml");
					apagarXml(emp.PastaXmlRetorno, idArq + "-sit.xml");
					return true;
				}
				// Status 102 reads only from the current-date folder and passes the content on
				// even when it is empty.
				if (dadosSitNFeAno.cStat.Equals("102"))
				{
					codComplementarSalvarRetorno = "17";
					strXmlRetorno = "Xml de Inutilização Aprovado";
					string strArqXmlNFe = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Autorizados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(DateTime.Now) + @"\" + idArq + "-procInutNFe.xml", Encoding.UTF8);
					ProcessaNotaSemAssinatura(idArq, strXmlRetorno, "NFE_INU", strArqXmlNFe, codComplementarSalvarRetorno);
					apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", idArq + "-nfe.xml");
					apagarXml(emp.PastaXmlRetorno, idArq + "-sit.xml");
					return true;
				}
				// This check tests InfCStat rather than cStat; codes 110 and 205 are searched in
				// the Denegados folder and sent with code 62.
				if (dadosSitNFeAno.InfCStat.Equals("110") || dadosSitNFeAno.InfCStat.Equals("205"))
				{
					codComplementarSalvarRetorno = "62";
					strXmlRetorno = "XML de NF-e Denegado retornado com sucesso.";
					strXmlNFeDenegada = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Denegados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(dataRecbto_Aprovado_Atual) + @"\" + idArq + "-den.xml", Encoding.UTF8);
					if (strXmlNFeDenegada.Equals(""))
					{
						strXmlNFeDenegada = XMLNFeUtils.getConteudoArq(emp.PastaXmlEnviado + @"\" + PastaEnviados.Denegados.ToString() + @"\" + emp.DiretorioSalvarComo.ToString(dataRecbto_Aprovado_Ant) + @"\" + idArq + "-den.xml", Encoding.UTF8);
					}
					if (strXmlNFeDenegada.Equals(""))
					{
						enviaStatusLotes("-111", "", idArq, dadosSitNFeAno.xMotivo, "Não foi possível buscar o XML de Denegado na SEFAZ. Por favor solicite novamente.");
					}
					else
					{
						ProcessaNotaSemAssinatura(idArq, strXmlRetorno, "NFE_DENE", strXmlNFeDenegada, codComplementarSalvarRetorno);
					}
					apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", idArq + "-nfe.xml");
					apagarXml(emp.PastaXmlRetorno, idArq + "-sit.xml");
					return true;
				}
				// Any other status is reported as -111 and the item is cleaned up, so a -sit.xml
				// response always ends this call with true.
				enviaStatusLotes("-111", "", idArq, dadosSitNFeAno.xMotivo, "Não foi possível buscar o XML na SEFAZ. Por favor solicite novamente.");
				apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", idArq + "-nfe.xml");
				apagarXml(emp.PastaXmlRetorno, idArq + "-sit.xml");
				return true;
			}
			// With no situation response yet, a document already in EmProcessamento only gets a
			// new situation request.
			if (new FileInfo(emp.PastaXmlEnviado + @"\EmProcessamento\" + idArq + "-nfe.xml").Exists)
			{
				XMLNFeUtils.criaXMLPedSituacaoNFE(Convert.ToString(emp.AmbienteCodigo), idArq, emp.PastaXmlEnvio);
			}
			else
			{
				if (new FileInfo(emp.PastaXmlRetorno + @"\" + idArq + "-nfe-ret.xml").Exists)
				{
					DadosInfo dadosConsNFe = XMLNFeUtils.retornoXmlAssinado(emp.PastaXmlRetorno + @"\" + idArq + "-nfe-ret.xml");
					// cStat "1" on the signed return leads to copying the validated document to
					// EmProcessamento and sending a situation request. The return file is deleted
					// only if that copy succeeds. If the validated file is missing, the return
					// file is deleted so that a later call copies the document to PastaValidar
					// again.
					if (dadosConsNFe.cStat.Equals("1"))
					{
						if (new FileInfo(emp.PastaValidado + @"\" + idArq + "-nfe.xml").Exists)
						{
							if (copyXml(idArq + "-nfe.xml", emp.PastaValidado, emp.PastaXmlEnviado + @"\EmProcessamento"))
							{
								XMLNFeUtils.criaXMLPedSituacaoNFE(Convert.ToString(emp.AmbienteCodigo), idArq, emp.PastaXmlEnvio);
								apagarXml(emp.PastaXmlRetorno, idArq + "-nfe-ret.xml");
							}
						}
						else
						{
							apagarXml(emp.PastaXmlRetorno, idArq + "-nfe-ret.xml");
						}
					}
					else
					{
						enviaStatusLotes("-111", "", idArq, dadosConsNFe.xMotivo, "Não foi possível assinar XML para buscar na SEFAZ. Verifique o motivo detalhado.");
						apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", idArq + "-nfe.xml");
						apagarXml(emp.PastaXmlRetorno, idArq + "-nfe-ret.xml");
					}
				}
				else if (!copyXml(idArq + "-nfe.xml", ".\\CalteNor//" + getCNPJ() + "//SemAssinatura", emp.PastaValidar))
				{
					// A failed first copy to PastaValidar is retried once straight away, and the
					// result of the retry is ignored.
					copyXml(idArq + "-nfe.xml", ".\\CalteNor//" + getCNPJ() + "//SemAssinatura", emp.PastaValidar);
				}
			}
		}
		// Checked after the steps above and also when emp is null. Attempt 16 or later sends -111,
		// deletes whatever files exist and returns true so the caller stops; otherwise false asks
		// for another call.
		if (contNumTentativas_SemAssinatura > 15)
		{
			enviaStatusLotes("-111", "", idArq, "", "Não foi possível buscar o XML na SEFAZ. Por favor solicite novamente.");
			apagarXml(".\\CalteNor//" + getCNPJ() + "//SemAssinatura", idArq + "-nfe.xml");
			if (emp != null)
			{
				apagarXml(emp.PastaXmlRetorno, idArq + "-sit.xml");
				apagarXml(emp.PastaXmlRetorno, idArq + "-nfe-ret.xml");
			}
			return true;
		}
		return false;
	}
}
}
