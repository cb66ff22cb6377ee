using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using nfse_jalvevio_fentavex;
using proxy_recepcionarloterps_hom;
using proxy_recepcionarloterps_prod;
using proxy_consultarloterps;
using proxy_consultarnfseporrps;
using proxy_cancelarnfse;


namespace plugins
{
    /// <summary>
    /// All operations enter through the IPluginSolucao methods below. None of them reads state
    /// saved by another call, so they can run in any order; the batch query gets its Protocolo from
    /// the request the caller passes in.
    /// </summary>
    public class plugin_jalvevio_fentavex: IPluginSolucao
	{
        /// <summary>
        /// Reported through Versao. VERSAO, the separate label below, is only appended to the first
        /// log line of each operation and is never handed to the caller.
        /// </summary>
        private const string VERSAONOVA = "3";
        private const string VERSAO = "v3  17/08/2021"; // 17/08/2021: Fentavex
        /// <summary>
        /// Sent unchanged as the first Execute argument of every proxy call. Its versaoDados 2.04
        /// is the same value ConverteEnviarLoteRpsEnvio writes into the LoteRps versao attribute.
        /// </summary>
        private const string CABECALHO =
        "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"201001\"><versaoDados>2.04</versaoDados></cabecalho>";
        /// <summary>
        /// Passed to ValidadorXml.ValidaXML together with the schema file name, and used as the
        /// default namespace of the rebuilt batch query replies.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        private string protocolo;

        /// <summary>
        /// Overwrites whatever the caller passed in versao with VERSAONOVA.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both addresses are bases. Every operation appends its own endpoint path to the url
        /// argument it later receives, so the values here carry no trailing slash.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://www.e-nfs.com.br/e-nfs_fentavex/servlet";
            homologacao = "https://enfs-hom.jalvevio.com.br/fentavex/servlet";
        }

        /// <summary>
        /// ServerCertificateValidationCallback is a static ServicePointManager property. Assigning
        /// it affects every HTTPS request made through ServicePointManager in the process, not only
        /// this plugin's, and each new instance assigns the same callback again.
        /// </summary>
        public plugin_jalvevio_fentavex()
        {
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
        }

        /// <summary>
        /// Returns true only when sslPolicyErrors is None, so a name mismatch, a chain error or any
        /// other reported policy error makes the TLS handshake fail. The log line records which
        /// server certificate was checked.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

		/// <summary>
		/// Sends a batch for asynchronous processing and answers with either NumeroLote,
		/// DataRecebimento and Protocolo or the service's messages. The LoteRps element is signed
		/// when certificado is not null, and envio.Ambiente picks the homologation or the
		/// production proxy. If the reply has neither Protocolo nor MensagemRetorno, resposta keeps
		/// the value the caller passed in.
		/// </summary>
		public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_jalvevio_fentavex BeltaroEnviarLoteRps " + VERSAO);
            EnviarLoteRpsEnvio conv = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);
            // 512000 is only the starting capacity. A MemoryStream built this way grows when the
            // serialized batch is larger.
            Stream xmlStream = new MemoryStream(512000);
            // A serializer for the service type is created on each call. The same type is used
            // again below to read the signed text back.
            XmlSerializer xmlSerial = new XmlSerializer(typeof(nfse_jalvevio_fentavex.EnviarLoteRpsEnvio));
            xmlSerial.Serialize(xmlStream, conv);
            // The rewind is needed because Serialize leaves the position at the end. Read then
            // returns the whole content in one call, as a MemoryStream does when the requested
            // count fits within its length.
            xmlStream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[xmlStream.Length];
            xmlStream.Read(b, 0, (int)xmlStream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            // This log entry holds the text before the declarations are stripped and before
            // signing; the signed text is logged separately below.
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            // Drops the xsd and xsi declarations that XmlSerializer places on the root element.
            // The match is literal, including attribute order and the trailing space, so any other
            // spelling leaves the text unchanged. Because this runs before signing, the signature
            // covers the stripped text.
            xml = xml.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ", "");

            XmlDocument xmlAssinado = new XmlDocument();
            // Loaded into a DOM because AssinadorXml works on an XmlDocument passed by ref. When
            // certificado is null, the document is just the stripped text and OuterXml returns it
            // unsigned.
            xmlAssinado.LoadXml(xml);
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());

                // Passes the element name LoteRps and the attribute name Id.
                // ConverteEnviarLoteRpsEnvio set that Id to Lotes_ followed by the source lot id,
                // for example Lotes_15 for lot id 15.
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlAssinado);
            }
            // From here on, xml is the text that is sent. It is taken after signing so that any
            // signature inserted into the DOM is included.
            xml = xmlAssinado.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + xml);
            // Runs on the exact document that is sent, signature included, and outside any try
            // block. Anything ValidaXML throws therefore leaves the method with resposta
            // unassigned.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_jalvevio_fentavex.xsd", xmlAssinado);

            xmlStream = new MemoryStream(512000);
            b = System.Text.Encoding.UTF8.GetBytes(xml);
            xmlStream.Write(b, 0, b.Length);
            xmlStream.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializer2 = new XmlSerializer(typeof(nfse_jalvevio_fentavex.EnviarLoteRpsEnvio));
            // The sent text is deserialized into conv again. conv is not read afterwards, so the
            // only effect of this step is that a text which no longer maps onto EnviarLoteRpsEnvio
            // throws InvalidOperationException to the caller.
            conv = (nfse_jalvevio_fentavex.EnviarLoteRpsEnvio)xmlSerializer2.Deserialize(xmlStream);

            string retornoWebservice = "";
            // Only the exact string "h" selects the homologation proxy. null, "H" or any other
            // value goes to production.
            if (envio.Ambiente == "h")
            {
                proxy_recepcionarloterps_hom.A24_RecepcionarLoteRps recepcionarloterps = new proxy_recepcionarloterps_hom.A24_RecepcionarLoteRps();
                // Both branches append the same endpoint path, so the two proxies differ only in
                // their generated types. The ?wsdl query stays part of the URL the proxy posts to.
                recepcionarloterps.Url = url + "/aa24_recepcionarloterps?wsdl";
                // The client certificate is attached only when the base url starts with lowercase
                // https, because StartsWith here compares case-sensitively.
                if (url.StartsWith("https"))
                {
                    recepcionarloterps.ClientCertificates.Add(certificado);
                }
                Log.WriteLine("url: " + recepcionarloterps.Url);
                // Header and body travel as two string arguments. The proxy returns the service's
                // reply as one string, which is logged before parsing.
                retornoWebservice = recepcionarloterps.Execute(CABECALHO, xml);
            }
            else
            {
                proxy_recepcionarloterps_prod.A24_RecepcionarLoteRps recepcionarloterps = new proxy_recepcionarloterps_prod.A24_RecepcionarLoteRps();
                recepcionarloterps.Url = url + "/aa24_recepcionarloterps?wsdl";
                if (url.StartsWith("https"))
                {
                    recepcionarloterps.ClientCertificates.Add(certificado);
                }
                Log.WriteLine("url: " + recepcionarloterps.Url);
                retornoWebservice = recepcionarloterps.Execute(CABECALHO, xml);
            }

            // The raw reply is logged before any parsing, so it is on record even when the parsing
            // below fails.
            Log.WriteLine("RESPOSTA\r\n" + retornoWebservice);
            XmlDocument xmlPrefeitura = new XmlDocument();

            XmlNodeList numerolote = null;
            XmlNodeList dataRecebimento = null;
            XmlNodeList protocolo = null;
            XmlNodeList mensagemRetorno = null;
            XmlNodeList codigoMsg = null;
            XmlNodeList mensagemMsg = null;
            XmlNodeList correcaoMsg = null;
           
            try
            {
                // An empty or non-XML reply makes LoadXml throw XmlException, and the catch below
                // turns it into an E99 message.
                xmlPrefeitura.LoadXml(retornoWebservice);
                // The "*" namespace argument matches by local name in any namespace, so both
                // prefixed and unprefixed replies are found.
                protocolo = xmlPrefeitura.GetElementsByTagName("Protocolo", "*");
                numerolote = xmlPrefeitura.GetElementsByTagName("NumeroLote", "*");
                dataRecebimento = xmlPrefeitura.GetElementsByTagName("DataRecebimento", "*");
                mensagemRetorno = xmlPrefeitura.GetElementsByTagName("MensagemRetorno", "*");
                codigoMsg = xmlPrefeitura.GetElementsByTagName("Codigo", "*");
                mensagemMsg = xmlPrefeitura.GetElementsByTagName("Mensagem", "*");
                correcaoMsg = xmlPrefeitura.GetElementsByTagName("Correcao", "*");
                // A Protocolo element means the batch was accepted. NumeroLote and DataRecebimento
                // are read at index 0 without a count check. The indexer returns null for a
                // missing element, and the resulting NullReferenceException sends the method to
                // the catch.
                if (protocolo != null && protocolo.Count > 0)
                {
                    // The response is built as text with the nfse.xsd default namespace. Each of
                    // the three values is copied from InnerText as the service sent it.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>"
                        + numerolote[0].InnerText
                        + "</NumeroLote><DataRecebimento>"
                        + dataRecebimento[0].InnerText
                        + "</DataRecebimento><Protocolo>"
                        + protocolo[0].InnerText
                        + "</Protocolo></EnviarLoteRpsResposta>";

                    //salva os dados do RPS em arquivo nomeado pelo cpf/cnpj do prestador e pelo protocolo
                    if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
                    // The file name joins the provider's CpfCnpj from the request with the
                    // protocol from the reply, for example lotes\123.987 for document 123 and
                    // protocol 987. The path is relative to the process's current directory.
                    string strProtocolo = protocolo[0].InnerText;
                    // This StreamWriter constructor creates or overwrites the file, so a repeated
                    // protocol for the same provider replaces the earlier file.
                    StreamWriter sw = new StreamWriter("lotes\\" + envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + strProtocolo);
                    // Only the first ComplementoRps is written, as Numero, Serie and Tipo on three
                    // lines, whatever the batch size. An empty ComplementoRps throws here after
                    // resposta has already been set, and the catch then replaces resposta with
                    // E99.
                    sw.WriteLine(envio.ComplementoRps[0].IdentificacaoRps.Numero);
                    sw.WriteLine(envio.ComplementoRps[0].IdentificacaoRps.Serie);
                    // The int cast writes Tipo as its numeric value, not its name.
                    sw.WriteLine((int)(envio.ComplementoRps[0].IdentificacaoRps.Tipo));
                    sw.Close();
                }
                else if ((mensagemRetorno != null) && (mensagemRetorno.Count > 0))
                {
                    // Reached only when there is no Protocolo. The raw reply has already been
                    // logged, so the variable is reused to collect the rebuilt blocks, one per
                    // MensagemRetorno, in reply order.
                    retornoWebservice = "";
                    foreach (XmlNode mensagem in mensagemRetorno)
                    {
                        // Codigo and Mensagem are taken by child position 0 and 1, not by name.
                        // XmlDocument drops whitespace-only text nodes by default, so indentation
                        // does not shift these positions. A message with fewer than two children
                        // makes Item return null, which leads to the catch.
                        retornoWebservice = retornoWebservice + "<MensagemRetorno>"
                        + "<Codigo>" + mensagem.ChildNodes.Item(0).InnerXml + "</Codigo>"
                        + "<Mensagem>" + mensagem.ChildNodes.Item(1).InnerXml + "</Mensagem>";

                        // Each message decides on its own third child, its Correcao.
                        if (mensagem.ChildNodes.Count < 3 || mensagem.ChildNodes.Item(2).InnerText == "")
                        {
                            retornoWebservice += "<Correcao>Verificar log no integrador para identificar o erro.</Correcao>";  //tem que ter um corrigir senao crashea no sistema
                        }
                        else
                        {
                            // InnerXml keeps any markup inside the third child, so nested elements
                            // pass into Correcao as they are.
                            retornoWebservice += "<Correcao>" + mensagem.ChildNodes.Item(2).InnerXml + "</Correcao>";
                        }
                        retornoWebservice += "</MensagemRetorno>";
                    }

                    // With two messages in the reply, ListaMensagemRetorno holds two
                    // MensagemRetorno blocks, each with Codigo, Mensagem and Correcao.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                    + retornoWebservice + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }

            }
            catch (Exception ex)
            {
                // Parse errors and missing elements end here. The Mensagem text is fixed and
                // ex.Message goes into Correcao; unlike the success forms, this reply has no XML
                // declaration.
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>"
                        + "<Mensagem>Verficiar Log do integrador para identificar erro</Mensagem>"
                        + "<Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";

            }
        }

        /// <summary>
        /// Only logs. resposta keeps the value the caller passed in, and tentativas and intervalo
        /// are not read.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_jalvevio_fentavex BeltaroEnviarLoteRpsSincrono " + VERSAO);
            /* Fentavex nao suporta isto */
        }

        /// <summary>
        /// Asks for the result of a batch by its protocol. The request is not signed and goes
        /// through a single proxy for both environments. The answer carries Situacao 4 with one
        /// rebuilt invoice, 3 with the service's messages, 2 when the reply holds neither, or 1
        /// when the reply cannot be read.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_jalvevio_fentavex BeltaroConsultarLoteRps " + VERSAO);
            ConsultarLoteRpsEnvio conv = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
            Stream xmlStream = new MemoryStream(512000);
            XmlSerializer xmlSerial = new XmlSerializer(typeof(nfse_jalvevio_fentavex.ConsultarLoteRpsEnvio));
            xmlSerial.Serialize(xmlStream, conv);
            xmlStream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[xmlStream.Length];
            xmlStream.Read(b, 0, (int)xmlStream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            // This document is never signed in this method; it exists so that ValidaXML can check
            // the converted text.
            XmlDocument xmlAssinado = new XmlDocument();
            xmlAssinado.LoadXml(xml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_jalvevio_fentavex.xsd", xmlAssinado);

            xmlStream = new MemoryStream(512000);
            b = System.Text.Encoding.UTF8.GetBytes(xml);
            xmlStream.Write(b, 0, b.Length);
            xmlStream.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializer2 = new XmlSerializer(typeof(nfse_jalvevio_fentavex.ConsultarLoteRpsEnvio));
            // Same read-back as in BeltaroEnviarLoteRps. The result is not used later; the step
            // only matters when a mismatch throws InvalidOperationException.
            conv = (nfse_jalvevio_fentavex.ConsultarLoteRpsEnvio)xmlSerializer2.Deserialize(xmlStream);

            proxy_consultarloterps.A24_ConsultarLoteRps consultarloterps = new proxy_consultarloterps.A24_ConsultarLoteRps();
            // The endpoint keeps the ?wsdl query, as the send operation does.
            consultarloterps.Url = url + "/aa24_consultarloterps?wsdl";

            if (url.StartsWith("https"))
            {
                consultarloterps.ClientCertificates.Add(certificado);
            }
            Log.WriteLine("url: " + consultarloterps.Url);
            // The call is outside the try block, so transport failures reach the caller. Only the
            // reading of the reply is guarded.
            string retornoWebservice =consultarloterps.Execute(CABECALHO, xml);

            Log.WriteLine("RESPOSTA\r\n" + retornoWebservice);
            try
            {

                XmlDocument xmlPrefeitura = new XmlDocument();
                XmlNodeList mensagemRetorno = null;
                XmlNodeList datanota = null;
                XmlNodeList competencia = null;
                XmlNodeList numeronota = null;
                XmlNodeList codverificacao = null;
				XmlNodeList identificacaorps=null;

				string numerorps = "";

                xmlPrefeitura.LoadXml(retornoWebservice);
                // Each list collects matches over the whole reply by local name, so index 0 below
                // is the first match in document order.
                datanota = xmlPrefeitura.GetElementsByTagName("DataEmissao", "*");
                competencia = xmlPrefeitura.GetElementsByTagName("Competencia", "*");
                // Only the Numero of an InfNfse is an invoice number. The one inside
                // IdentificacaoRps, which error messages of a batch carry too, is not taken.
                numeronota = xmlPrefeitura.SelectNodes("//*[local-name()='InfNfse']/*[local-name()='Numero']");
                codverificacao = xmlPrefeitura.GetElementsByTagName("CodigoVerificacao", "*");
				identificacaorps = xmlPrefeitura.GetElementsByTagName("IdentificacaoRps","*");
				
				// numerorps holds the first child of the first IdentificacaoRps in the reply, the RPS of
				// the first invoice reported below. With no IdentificacaoRps it stays "".
				foreach(XmlNode rps in identificacaorps)
				{
					numerorps = rps.ChildNodes.Item(0).InnerText;
					break;
				}
                // Both strings are filled only on the path with no invoice; the invoice path
                // writes resposta directly.
                string mensagemretorno = "";
                string situacao = "";

                // Only the first invoice found is reported. CodigoVerificacao, DataEmissao and
                // Competencia are read by index 0 with no count check, so if one is missing the
                // catch answers Situacao 1.
                if (numeronota != null && numeronota.Count > 0)
                {
					/* Monta XML de retorno */
					/* Retorna código 4 para não tenta consultar mais tarde quando o status é 2: Lote não processado */
					resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					"<Situacao>4</Situacao>" +
					"<ListaNfse>" +
					"<CompNfse>" +
					"<Nfse>" +
					"<InfNfse>" +
					"<Numero>" + numeronota[0].InnerText + "</Numero>" +
					"<CodigoVerificacao>" + codverificacao[0].InnerText + "</CodigoVerificacao>" +
					"<DataEmissao>" + datanota[0].InnerText + "</DataEmissao>" +
					"<DeclaracaoPrestacaoServico>" +
					"<InfDeclaracaoPrestacaoServico>" +
					"<Rps>" +
					"<IdentificacaoRps>" +
					"<Numero>" + numerorps + "</Numero>" +
					"<Serie>xx</Serie>" +  /* Serie é fixa: 'xx' */
					"<Tipo>1</Tipo>" + /* Tipo eh fixo: 1 */
					"</IdentificacaoRps>" +
					"<DataEmissao>" + datanota[0].InnerText + "</DataEmissao>" + /* Repete a mesma do RPS */
					"<Status>1</Status>" + // Normal (não cancelada)
					"</Rps>" +
					"<Competencia>" + competencia[0].InnerText + "</Competencia>" +
					"</InfDeclaracaoPrestacaoServico>" +
					"</DeclaracaoPrestacaoServico>" +
					"</InfNfse>" +
					"</Nfse>" +
					"</CompNfse>" +
					"</ListaNfse>" +
					"</ConsultarLoteRpsResposta>";
                }
                else
                {
                    // Any Mensagem element in any namespace counts, whether or not it sits inside
                    // a MensagemRetorno.
                    if (xmlPrefeitura.GetElementsByTagName("Mensagem", "*").Count > 0)
                    {
                        // This branch is reached when the reply carries messages. With neither an
                        // invoice nor a message the batch is not processed yet (else below).
                        mensagemRetorno = xmlPrefeitura.GetElementsByTagName("MensagemRetorno", "*");

                        // When Mensagem elements exist but no MensagemRetorno wraps them, a
                        // generic E999 block is placed first, and the loop below still appends one
                        // block per Mensagem.
                        if (mensagemRetorno.Count == 0)
                        {
                            mensagemretorno = "<MensagemRetorno><Codigo>E999</Codigo>" +
                                "<Mensagem>Resposta da Prefeitura retornada vazia</Mensagem>" +
                                "<Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";

                        }

                        // The three lists are paired by index: the nth Codigo, Mensagem and
                        // Correcao found anywhere in the reply form the nth block. If Codigo or
                        // Correcao elements exist but are fewer than the Mensagem elements, the
                        // indexer returns null and the NullReferenceException ends in the catch
                        // with Situacao 1.
                        XmlNodeList codigoMsg = xmlPrefeitura.GetElementsByTagName("Codigo", "*");
                        XmlNodeList mensagemMsg = xmlPrefeitura.GetElementsByTagName("Mensagem", "*");
                        XmlNodeList correcaoMsg = xmlPrefeitura.GetElementsByTagName("Correcao", "*");

                        for (int con = 0; con < mensagemMsg.Count; con++)
                        {
                            mensagemretorno += "<MensagemRetorno>";

                            // This check covers only a reply with no Codigo at all. In that case
                            // every block gets the code E99.
                            if (codigoMsg.Count != 0)  /* sempre coloca código para evitar crash */
                            {
                                mensagemretorno += "<Codigo>" + codigoMsg[con].InnerXml + "</Codigo>";
                            }
                            else
                            {
                                mensagemretorno += "<Codigo>E99</Codigo>";
                            }
                            // Inside the loop, mensagemMsg has at least con + 1 items, so this
                            // test always passes.
                            if (mensagemMsg.Count != 0)
                            {
                                mensagemretorno += "<Mensagem>" + mensagemMsg[con].InnerXml + "</Mensagem>";
                            }
                            // When the reply has no Correcao anywhere, the blocks are written
                            // without a Correcao element.
                            if (correcaoMsg.Count != 0)
                            {
                                mensagemretorno += "<Correcao>" + correcaoMsg[con].InnerXml + "</Correcao>";
                            }
                            mensagemretorno += "</MensagemRetorno>";
                            // Situacao 3 means processed with errors.
                            situacao = "3";
                            // Logs the accumulated text after each block, so each log line repeats
                            // the earlier blocks.
                            Log.WriteLine("RESP " + mensagemretorno);
                        }

                    }
                    else  // Não tratado
                    {
                        // The reply has neither an invoice number nor any Mensagem. The batch is
                        // reported as not yet processed, with Situacao 2, so the caller can query
                        // again.
                        mensagemretorno = "<MensagemRetorno><Codigo>E999</Codigo>" +
                                "<Mensagem>Lote ainda não processado.</Mensagem>" +
                                "<Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";

                        situacao= "2";
                    }

                    // Both no-invoice outcomes share this envelope. situacao is "3" when the
                    // Mensagem branch ran, because its loop runs at least once there, and "2"
                    // otherwise, so it is never empty.
                    resposta="<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\""
                        +NAMESPACE+"\"><Situacao>"+situacao+"</Situacao><ListaMensagemRetorno>"+mensagemretorno+
                        "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }


            catch (Exception ex)
            {
                // ex.ToString, with the stack trace, goes to the log. Only ex.Message reaches the
                // answer, with Situacao 1.
                Log.WriteLine("[BeltaroConsultarLoteRps] ERRO: " + ex.ToString());
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>"
                    + "<Mensagem>" + ex.Message + "</Mensagem>"
                    + "<Correcao>Verficiar Log do integrador para identificar erro."
                    + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Fetches one invoice by its RPS identification. A CompNfse anywhere in the reply is
        /// rewritten by MontaCompNfse. Otherwise montaMensagemRetorno rewrites the messages,
        /// falling back to a fixed not-found message when there are none.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_jalvevio_fentavex BeltaroConsultarNfseRps " + VERSAO);
            ConsultarNfseRpsEnvio conv = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);
            Stream xmlStream = new MemoryStream(512000);
            XmlSerializer xmlSerial = new XmlSerializer(typeof(nfse_jalvevio_fentavex.ConsultarNfseRpsEnvio));
            xmlSerial.Serialize(xmlStream, conv);
            xmlStream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[xmlStream.Length];
            xmlStream.Read(b, 0, (int)xmlStream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument xmlAssinado = new XmlDocument();
            xmlAssinado.LoadXml(xml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_jalvevio_fentavex.xsd", xmlAssinado);

            xmlStream = new MemoryStream(512000);
            b = System.Text.Encoding.UTF8.GetBytes(xml);
            xmlStream.Write(b, 0, b.Length);
            xmlStream.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializer2 = new XmlSerializer(typeof(nfse_jalvevio_fentavex.ConsultarNfseRpsEnvio));
            conv = (nfse_jalvevio_fentavex.ConsultarNfseRpsEnvio)xmlSerializer2.Deserialize(xmlStream);


            proxy_consultarnfseporrps.A24_ConsultarNfsePorRps consultarnfseporrps = new proxy_consultarnfseporrps.A24_ConsultarNfsePorRps();
            // Unlike the send and batch query calls, this endpoint path carries no ?wsdl query.
            consultarnfseporrps.Url = url + "/aa24_consultarnfseporrps";
            if (url.StartsWith("https"))
            {
                consultarnfseporrps.ClientCertificates.Add(certificado);
            }
            Log.WriteLine("url: " + consultarnfseporrps.Url);
            // As in the batch query, the request is unsigned, and only the reply handling below is
            // guarded.
            string retornoWebservice = consultarnfseporrps.Execute(CABECALHO, xml);

            Log.WriteLine("RESPOSTA\r\n" + retornoWebservice);
            try
            {

                // The reply is parsed here only to choose between the two branches; each helper
                // parses the same string again on its own.
                XmlDocument x = new XmlDocument();
                x.LoadXml(retornoWebservice);
                XmlNodeList comp_nfse = x.GetElementsByTagName("CompNfse", "*");

                // Any CompNfse element counts. MontaCompNfse then uses only the first invoice's
                // data.
                if (comp_nfse != null && comp_nfse.Count > 0)
                {
                    // The provider's CpfCnpj comes from the request. MontaCompNfse passes it on to
                    // decide whether invoice numbers are kept as received.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        MontaCompNfse(retornoWebservice, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    // montaMensagemRetorno always returns at least one MensagemRetorno block, so
                    // this list is never empty.
                    retornoWebservice = montaMensagemRetorno(retornoWebservice);
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                    + retornoWebservice + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2: catch: " + ex.ToString());
                // The Mensagem text is fixed and ex.Message becomes the Correcao; the stack trace
                // goes only to the log.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>"
                    + "<Mensagem>Erro de exceção no plugin_jalvevio_fentavex</Mensagem>"
                    + "<Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }
        /// <summary>
        /// No request is sent. resposta gets the text Rotinas.OperacaoNaoImplementada builds for
        /// ConsultarNfseFaixa.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_jalvevio_fentavex BeltaroConsultarNfse " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
            // Por enquanto Fentavex não possui a operação ConsultarNfseFaixa
        }

		/// <summary>
		/// Cancels one invoice. InfPedidoCancelamento is signed when certificado is not null. A
		/// reply containing a Numero element is rewritten as a cancellation confirmation; any other
		/// reply becomes the list of its MensagemRetorno.
		/// </summary>
		public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_jalvevio_fentavex BeltaroCancelarNfse " + VERSAO);
            // The conversion runs outside any try, so a missing part of the request throws to the
            // caller before anything is sent.
            CancelarNfseEnvio conv = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);
            Stream xmlStream = new MemoryStream(512000);
            XmlSerializer xmlSerial = new XmlSerializer(typeof(nfse_jalvevio_fentavex.CancelarNfseEnvio));
            xmlSerial.Serialize(xmlStream, conv);
            xmlStream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[xmlStream.Length];
            xmlStream.Read(b, 0, (int)xmlStream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument xmlAssinado = new XmlDocument();
            xmlAssinado.LoadXml(xml);
            // Unlike the send operation, this method does not strip the xsd and xsi declarations.
            // xml is refreshed from the DOM only when a signature was added.
            if (certificado != null)
            {
                // Signs the element named InfPedidoCancelamento, located through its Id attribute,
                // which ConverteCancelarNfseEnvio copies from the request without a prefix.
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmlAssinado);
                xml = xmlAssinado.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + xml);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_jalvevio_fentavex.xsd", xmlAssinado);

            xmlStream = new MemoryStream(512000);
            b = System.Text.Encoding.UTF8.GetBytes(xml);
            xmlStream.Write(b, 0, b.Length);
            xmlStream.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializer2 = new XmlSerializer(typeof(nfse_jalvevio_fentavex.CancelarNfseEnvio));
            // Same read-back as in the other operations. conv is not used after this line.
            conv = (nfse_jalvevio_fentavex.CancelarNfseEnvio)xmlSerializer2.Deserialize(xmlStream);

            proxy_cancelarnfse.A24_CancelarNfse cancelarnfse = new proxy_cancelarnfse.A24_CancelarNfse();
            // No ?wsdl on this endpoint, as with the RPS query. Unlike the other calls, the final
            // URL is not logged.
            cancelarnfse.Url = url + "/aa24_cancelarnfse";
            if (url.StartsWith("https"))
            {
                cancelarnfse.ClientCertificates.Add(certificado);
            }
            string retornoWebservice =cancelarnfse.Execute(CABECALHO, xml);

            Log.WriteLine("RESPOSTA\r\n" + retornoWebservice);

            try
            {
                // LoadXml replaces the request held in this document with the reply; the request
                // is not needed any more.
                xmlAssinado.LoadXml(retornoWebservice);
                // These lookups use no namespace argument, so they match by qualified name:
                // unprefixed elements match in any namespace, while a reply with prefixed names
                // matches nothing here and falls through to the MensagemRetorno branch.
                XmlNodeList notaCanc = xmlAssinado.GetElementsByTagName("Numero");
                XmlNodeList dataCanc = xmlAssinado.GetElementsByTagName("DataHora");
                XmlNodeList inscMunic = xmlAssinado.GetElementsByTagName("InscricaoMunicipal");
                XmlNodeList codMunic = xmlAssinado.GetElementsByTagName("CodigoMunicipio");
                // Read from the request, not from the reply, and written below inside a Cnpj
                // element.
                string strCnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;

                // A Numero element anywhere in the reply counts as success, and the first one in
                // document order is reported. InscricaoMunicipal, CodigoMunicipio and DataHora are
                // read at index 0 without count checks, so a missing one ends in the catch.
                if (notaCanc != null && notaCanc.Count > 0)
                {
                    // In the rebuilt confirmation, CodigoCancelamento is fixed at 2 and the
                    // NfseCancelamento versao at 2.00, whatever the request or the reply held.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>"
                        + notaCanc[0].InnerText
                        + "</Numero><CpfCnpj><Cnpj>" + strCnpj + "</Cnpj></CpfCnpj>"
                        + "<InscricaoMunicipal>" + inscMunic[0].InnerText + "</InscricaoMunicipal>"
                        + "<CodigoMunicipio>"
                        + codMunic[0].InnerText
                        + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>"
                        + dataCanc[0].InnerText
                        + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                }
                else
                {
                    // This lookup uses the "*" namespace form, so it finds prefixed
                    // MensagemRetorno elements even though the Numero lookup above would miss
                    // prefixed names.
                    XmlNodeList mensagemRetorno = xmlAssinado.GetElementsByTagName("MensagemRetorno", "*");
                    retornoWebservice = "";
                    // Each message needs three children, read by position as Codigo, Mensagem and
                    // Correcao; a shorter one makes Item return null and ends in the catch. A
                    // reply with no messages gives an empty ListaMensagemRetorno.
                    foreach (XmlNode mensagem in mensagemRetorno)
                    {
                        retornoWebservice = retornoWebservice + "<MensagemRetorno><Codigo>"
                        + mensagem.ChildNodes.Item(0).InnerXml
                        + "</Codigo><Mensagem>"
                        + mensagem.ChildNodes.Item(1).InnerXml
                        + "</Mensagem><Correcao>"
                        + mensagem.ChildNodes.Item(2).InnerXml
                        + "</Correcao></MensagemRetorno>";
                    }
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retornoWebservice + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }

                // Logged only on the two normal paths; the catch logs the exception instead.
                Log.WriteLine("resposta:" + resposta);
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro 2: catch " + ex.ToString());
                resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>"
                    + "<Mensagem>Erro de exceção no cancelamento</Mensagem>"
                    + "<Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

        }

        /// <summary>
        /// Copies a generic batch into the service's request types, one RPS at a time. Ids get
        /// fixed prefixes, versao is forced, service items and UFs go through
        /// RetornaItemListaServico and SelecionaUF, and optional elements are switched on by the
        /// rules below. Source parts used without a null check, such as each ListaRps entry,
        /// Servico, Valores, Prestador, Tomador and Contato, throw NullReferenceException to
        /// BeltaroEnviarLoteRps's caller.
        /// </summary>
        private EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            EnviarLoteRpsEnvio dest = new EnviarLoteRpsEnvio();

            dest.LoteRps = new tcLoteRps();
            dest.LoteRps.Id = "Lotes_" + orig.LoteRps.Id;
            // versao is forced to 2.04, the same value as versaoDados in CABECALHO, whatever the
            // source held.
            dest.LoteRps.versao = "2.04";
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.Prestador = new tcIdentificacaoPessoaEmpresa();
            dest.LoteRps.Prestador.CpfCnpj = new tcCpfCnpj();
            // Cpf stays Cpf and every other choice value becomes Cnpj. The same ternary is used
            // for every CpfCnpj copied in these converters.
            dest.LoteRps.Prestador.CpfCnpj.ItemElementName = (orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            dest.LoteRps.Prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.Prestador.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // QuantidadeRps sizes the array and bounds the loop. If it exceeds the source ListaRps
            // length, the source index throws IndexOutOfRangeException; if it is smaller, the
            // extra source RPS are dropped.
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico destdps = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                destdps.Rps = new tcInfRps();
                tcInfRps destrps = destdps.Rps;

                // Every field of the destination RPS comes from the source entry at the same
                // index, whose InfDeclaracaoPrestacaoServico must not be null.
                nfsetipos.tcInfRps origrps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origdps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                destdps.Servico = new tcDadosServico();
                tcDadosServico destsrv = destdps.Servico;

                nfsetipos.tcDadosServico origsrv = origdps.Servico;
                /* Converte os campos */

                destdps.Id = "Lote_" + origrps.Id;
                // For a source RPS id 7, the declaration gets Lote_7 and the RPS gets RPS7. Both
                // come from the RPS id, not from the lot id.
                destrps.Id = "RPS" + origrps.Id;

                destrps.IdentificacaoRps = new tcIdentificacaoRps();
                destrps.IdentificacaoRps.Numero = origrps.IdentificacaoRps.Numero;
                destrps.IdentificacaoRps.Serie = origrps.IdentificacaoRps.Serie;
                destrps.IdentificacaoRps.Tipo = (origrps.IdentificacaoRps.Tipo);
                destrps.DataEmissao = origrps.DataEmissao;
                // Competencia is copied in this conversion but not in
                // ConverteEnviarLoteRpsSincronoEnvio or ConverteGerarNfseEnvio.
                destdps.Competencia = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Competencia;
                destrps.Status = origrps.Status;
                // XmlSerializer writes an optional value-type element only when its companion
                // ...Specified member is true, so each value below is copied together with its
                // flag.
                destdps.RegimeEspecialTributacaoSpecified = origdps.RegimeEspecialTributacaoSpecified;
                destdps.RegimeEspecialTributacao = origdps.RegimeEspecialTributacao;
                destdps.OptanteSimplesNacional = origdps.OptanteSimplesNacional;
                destdps.IncentivoFiscal = origdps.IncentivoFiscal;
                if (origrps.RpsSubstituido != null)
                {
                    destrps.RpsSubstituido = new tcIdentificacaoRps();
                    destrps.RpsSubstituido.Numero = origrps.RpsSubstituido.Numero;
                    destrps.RpsSubstituido.Serie = origrps.RpsSubstituido.Serie;
                    destrps.RpsSubstituido.Tipo = origrps.RpsSubstituido.Tipo;
                }
                destsrv.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico destval = destsrv.Valores;

                nfsetipos.tcValoresDeclaracaoServico origval = origsrv.Valores;
                // ValorServicos has no Specified flag and is always written. Each other amount
                // follows its flag: for example, ValorPis 6.50 with ValorPisSpecified false is not
                // sent at all.
                destval.ValorServicos = origval.ValorServicos;
                destval.ValorDeducoes = origval.ValorDeducoes;
                destval.ValorDeducoesSpecified = origval.ValorDeducoesSpecified;
                destval.ValorPis = origval.ValorPis;
                destval.ValorPisSpecified = origval.ValorPisSpecified;
                destval.ValorCofins = origval.ValorCofins;
                destval.ValorCofinsSpecified = origval.ValorCofinsSpecified;
                destval.ValorInss = origval.ValorInss;
                destval.ValorInssSpecified = origval.ValorInssSpecified;
                destval.ValorIr = origval.ValorIr;
                destval.ValorIrSpecified = origval.ValorIrSpecified;
                destval.ValorCsll = origval.ValorCsll;
                destval.ValorCsllSpecified = origval.ValorCsllSpecified;
                destval.ValorIss = origval.ValorIss;
                destval.ValorIssSpecified = origval.ValorIssSpecified;
				destval.OutrasRetencoes = origval.OutrasRetencoes;
                destval.OutrasRetencoesSpecified = origval.OutrasRetencoesSpecified;
                destval.AliquotaSpecified = origval.AliquotaSpecified;
                destval.Aliquota = origval.Aliquota;
                destval.DescontoCondicionado = origval.DescontoCondicionado;
                destval.DescontoCondicionadoSpecified = origval.DescontoCondicionadoSpecified;
                destval.DescontoIncondicionado = origval.DescontoIncondicionado;
                destval.DescontoIncondicionadoSpecified = origval.DescontoIncondicionadoSpecified;
                destsrv.IssRetido = origsrv.IssRetido;
                // ResponsavelRetencao is sent only when IssRetido is 1. For any other IssRetido
                // value its Specified flag is false and no value is set.
                if (destsrv.IssRetido == 1)
                {
                    destsrv.ResponsavelRetencaoSpecified = true;
                    destsrv.ResponsavelRetencao = origsrv.ResponsavelRetencao;
                    if (destsrv.ResponsavelRetencao == 0) {destsrv.ResponsavelRetencao = 1;} // para empresas do SN
                }
                else
                {
                    destsrv.ResponsavelRetencaoSpecified = false;
                }
                // A source code of "0107" or "01.07" yields Item0107. Codes missing from the table
                // become Item0101 without an error.
                destsrv.ItemListaServico = RetornaItemListaServico(origsrv.ItemListaServico);
                destsrv.CodigoCnaeSpecified = origsrv.CodigoCnaeSpecified;
                destsrv.CodigoCnae = origsrv.CodigoCnae;
                destsrv.CodigoTributacaoMunicipio = origsrv.CodigoTributacaoMunicipio;
                destsrv.Discriminacao = origsrv.Discriminacao;
                destsrv.CodigoMunicipio = origsrv.CodigoMunicipio;
                // Quando exigibilidade for devida, obriga a informar o municipio de incidencia
                destsrv.ExigibilidadeISS = origsrv.ExigibilidadeISS;
                // For ExigibilidadeISS 1, 6 or 7, the incidence municipality is set to the
                // service's own CodigoMunicipio. For other values it is left unset and not sent.
                if (origsrv.ExigibilidadeISS == 1 || origsrv.ExigibilidadeISS == 6 || origsrv.ExigibilidadeISS == 7)
                {
                    destsrv.MunicipioIncidenciaSpecified = true;
                    destsrv.MunicipioIncidencia = origsrv.CodigoMunicipio;
                }

                // Each declaration gets the provider from its own InfDeclaracaoPrestacaoServico,
                // which can differ from the lot-level Prestador copied above.
                destdps.Prestador = new tcIdentificacaoPessoaEmpresa();
                destdps.Prestador.CpfCnpj = new tcCpfCnpj();
                destdps.Prestador.CpfCnpj.ItemElementName = (origdps.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
                destdps.Prestador.CpfCnpj.Item = origdps.Prestador.CpfCnpj.Item;
                destdps.Prestador.InscricaoMunicipal = origdps.Prestador.InscricaoMunicipal;

                destdps.TomadorServico = new tcDadosTomador();
                tcDadosTomador desttom = destdps.TomadorServico;

                // Tomador itself is used without a null check. Only IdentificacaoTomador, its
                // CpfCnpj and Endereco are treated as optional.
                nfsetipos.tcDadosTomador origtom = origdps.Tomador;
                // Without IdentificacaoTomador, no identification block is written. With it but
                // without a CpfCnpj, only InscricaoMunicipal is written.
                if (origtom.IdentificacaoTomador != null)
                {
                    desttom.IdentificacaoTomador = new tcIdentificacaoPessoaEmpresa();
                    if (origtom.IdentificacaoTomador.CpfCnpj != null)
                    {
                        desttom.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        desttom.IdentificacaoTomador.CpfCnpj.ItemElementName = (origtom.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
                        desttom.IdentificacaoTomador.CpfCnpj.Item = origtom.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    desttom.IdentificacaoTomador.InscricaoMunicipal = origtom.IdentificacaoTomador.InscricaoMunicipal;
                }
                desttom.RazaoSocial = origtom.RazaoSocial;
                if (origtom.Endereco != null)
                {
                    // The address goes into the choice property Item as a tcEndereco, and the cast
                    // on the next line relies on that assignment.
                    desttom.Item = new tcEndereco();
                    tcEndereco destend = (tcEndereco)desttom.Item;

                    destend.Endereco = origtom.Endereco.Endereco;
                    destend.Numero = origtom.Endereco.Numero;
                    destend.Complemento = origtom.Endereco.Complemento;
                    destend.Bairro = origtom.Endereco.Bairro;
                    destend.CodigoMunicipio = origtom.Endereco.CodigoMunicipio;
                    // The UF text is matched case-insensitively. An unknown value becomes DF and a
                    // null one throws.
                    destend.Uf = SelecionaUF(origtom.Endereco.Uf);
                    destend.Cep = origtom.Endereco.Cep;
                }
                // opcoes counts how many of telephone and e-mail are present. 0 leaves Contato
                // null, so no contact element is written; 1 or 2 sizes the parallel arrays Items
                // and ItemsElementName, whose entries must pair name and value at the same index.
                int opcoes = 0;
                // Contato must not be null: its Telefone and Email are read even when the tomador
                // has no contact data at all.
                if ((origtom.Contato.Telefone == null) && (origtom.Contato.Email == null))
                {
                }
                else if ((origtom.Contato.Telefone != null) && (origtom.Contato.Email != null))
                {
                    opcoes = 2;
                }
                else
                {
                    opcoes = 1;
                }
                if (opcoes != 0)
                {
                    desttom.Contato = new tcContato();
                    desttom.Contato.Items = new string[opcoes];
                    desttom.Contato.ItemsElementName = new ItemsChoiceType[opcoes];
                    // With both present, telephone takes slot 0 and e-mail slot 1. With only one
                    // present, whichever exists takes slot 0, so an e-mail-only contact becomes a
                    // one-item array holding the e-mail.
                    if (opcoes == 2)
                    {
                        if (origtom.Contato.Telefone != null)
                        {
                            desttom.Contato.ItemsElementName[0] = ItemsChoiceType.Telefone;
                            desttom.Contato.Items[0] = origtom.Contato.Telefone;
                        }
                        if (origtom.Contato.Email != null)
                        {
                            desttom.Contato.ItemsElementName[1] = ItemsChoiceType.Email;
                            desttom.Contato.Items[1] = origtom.Contato.Email;
                        }
                    }
                    else
                    {
                        if (origtom.Contato.Telefone != null)
                        {
                            desttom.Contato.ItemsElementName[0] = ItemsChoiceType.Telefone;
                            desttom.Contato.Items[0] = origtom.Contato.Telefone;
                        }
                        if (origtom.Contato.Email != null)
                        {
                            desttom.Contato.ItemsElementName[0] = ItemsChoiceType.Email;
                            desttom.Contato.Items[0] = origtom.Contato.Email;
                        }
                    }
                }

            }

            return dest;
        }
        
        /// <summary>
        /// Maps a batch into the synchronous request type with the same rules as
        /// ConverteEnviarLoteRpsEnvio, with two differences: Competencia is not copied, and the
        /// contact slots are fixed by kind, telephone always at index 0 and e-mail always at index
        /// 1.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            EnviarLoteRpsSincronoEnvio dest = new EnviarLoteRpsSincronoEnvio();

            dest.LoteRps = new tcLoteRps();
            dest.LoteRps.Id = "Lotes_" + orig.LoteRps.Id;
            dest.LoteRps.versao = "2.04";
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.Prestador = new tcIdentificacaoPessoaEmpresa();
            dest.LoteRps.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.LoteRps.Prestador.CpfCnpj.ItemElementName = (orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            dest.LoteRps.Prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.Prestador.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            // As in the batch conversion, QuantidadeRps bounds the loop and must not exceed the
            // source ListaRps length.
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico destdps = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                destdps.Rps = new tcInfRps();
                tcInfRps destrps = destdps.Rps;

                nfsetipos.tcInfRps origrps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origdps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                destdps.Servico = new tcDadosServico();
                tcDadosServico destsrv = destdps.Servico;

                nfsetipos.tcDadosServico origsrv = origdps.Servico;
                /* Converte os campos */
                destdps.Id = "Lote_" + origrps.Id;
                destrps.Id = "RPS" + origrps.Id;

                destrps.IdentificacaoRps = new tcIdentificacaoRps();
                destrps.IdentificacaoRps.Numero = origrps.IdentificacaoRps.Numero;
                destrps.IdentificacaoRps.Serie = origrps.IdentificacaoRps.Serie;
                destrps.IdentificacaoRps.Tipo = (origrps.IdentificacaoRps.Tipo);
                destrps.DataEmissao = origrps.DataEmissao;
                destrps.Status = origrps.Status;
                destdps.RegimeEspecialTributacaoSpecified = origdps.RegimeEspecialTributacaoSpecified;
                destdps.RegimeEspecialTributacao = origdps.RegimeEspecialTributacao;
                destdps.OptanteSimplesNacional = origdps.OptanteSimplesNacional;
                destdps.IncentivoFiscal = origdps.IncentivoFiscal;
                if (origrps.RpsSubstituido != null)
                {
                    destrps.RpsSubstituido = new tcIdentificacaoRps();
                    destrps.RpsSubstituido.Numero = origrps.RpsSubstituido.Numero;
                    destrps.RpsSubstituido.Serie = origrps.RpsSubstituido.Serie;
                    destrps.RpsSubstituido.Tipo = origrps.RpsSubstituido.Tipo;
                }
                destsrv.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico destval = destsrv.Valores;

                nfsetipos.tcValoresDeclaracaoServico origval = origsrv.Valores;
                destval.ValorServicos = origval.ValorServicos;
                destval.ValorDeducoes = origval.ValorDeducoes;
                destval.ValorDeducoesSpecified = origval.ValorDeducoesSpecified;
                destval.ValorPis = origval.ValorPis;
                destval.ValorPisSpecified = origval.ValorPisSpecified;
                destval.ValorCofins = origval.ValorCofins;
                destval.ValorCofinsSpecified = origval.ValorCofinsSpecified;
                destval.ValorInss = origval.ValorInss;
                destval.ValorInssSpecified = origval.ValorInssSpecified;
                destval.ValorIr = origval.ValorIr;
                destval.ValorIrSpecified = origval.ValorIrSpecified;
                destval.ValorCsll = origval.ValorCsll;
                destval.ValorCsllSpecified = origval.ValorCsllSpecified;
                destval.ValorIss = origval.ValorIss;
                destval.ValorIssSpecified = origval.ValorIssSpecified;
				destval.OutrasRetencoes = origval.OutrasRetencoes;
                destval.OutrasRetencoesSpecified = origval.OutrasRetencoesSpecified;
                destval.AliquotaSpecified = origval.AliquotaSpecified;
                destval.Aliquota = origval.Aliquota;
                destval.DescontoCondicionado = origval.DescontoCondicionado;
                destval.DescontoCondicionadoSpecified = origval.DescontoCondicionadoSpecified;
                destval.DescontoIncondicionado = origval.DescontoIncondicionado;
                destval.DescontoIncondicionadoSpecified = origval.DescontoIncondicionadoSpecified;
                destsrv.IssRetido = origsrv.IssRetido;

                if (destsrv.IssRetido == 1)
                {
                    destsrv.ResponsavelRetencaoSpecified = true;
                    destsrv.ResponsavelRetencao = origsrv.ResponsavelRetencao;
                    if (destsrv.ResponsavelRetencao == 0) { destsrv.ResponsavelRetencao = 1; } // para empresas do SN
                }
                else
                {
                    destsrv.ResponsavelRetencaoSpecified = false;
                }
                destsrv.ItemListaServico = RetornaItemListaServico(origsrv.ItemListaServico);
                destsrv.CodigoCnaeSpecified = origsrv.CodigoCnaeSpecified;
                destsrv.CodigoCnae = origsrv.CodigoCnae;
                destsrv.CodigoTributacaoMunicipio = origsrv.CodigoTributacaoMunicipio;
                destsrv.Discriminacao = origsrv.Discriminacao;
                destsrv.CodigoMunicipio = origsrv.CodigoMunicipio;
                // Quando exigibilidade for devida, obriga a informar o municipio de incidencia
                destsrv.ExigibilidadeISS = origsrv.ExigibilidadeISS;
                if (origsrv.ExigibilidadeISS == 1 || origsrv.ExigibilidadeISS == 6 || origsrv.ExigibilidadeISS == 7)
                {
                    destsrv.MunicipioIncidenciaSpecified = true;
                    destsrv.MunicipioIncidencia = origsrv.CodigoMunicipio;
                }

                destdps.Prestador = new tcIdentificacaoPessoaEmpresa();
                destdps.Prestador.CpfCnpj = new tcCpfCnpj();
                destdps.Prestador.CpfCnpj.ItemElementName = (origdps.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
                destdps.Prestador.CpfCnpj.Item = origdps.Prestador.CpfCnpj.Item;
                destdps.Prestador.InscricaoMunicipal = origdps.Prestador.InscricaoMunicipal;

                destdps.TomadorServico = new tcDadosTomador();
                tcDadosTomador desttom = destdps.TomadorServico;
                nfsetipos.tcDadosTomador origtom = origdps.Tomador;
                if (origtom.IdentificacaoTomador != null)
                {
                    desttom.IdentificacaoTomador = new tcIdentificacaoPessoaEmpresa();
                    if (origtom.IdentificacaoTomador.CpfCnpj != null)
                    {
                        desttom.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        desttom.IdentificacaoTomador.CpfCnpj.ItemElementName = (origtom.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
                        desttom.IdentificacaoTomador.CpfCnpj.Item = origtom.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    desttom.IdentificacaoTomador.InscricaoMunicipal = origtom.IdentificacaoTomador.InscricaoMunicipal;
                }
                desttom.RazaoSocial = origtom.RazaoSocial;
                if (origtom.Endereco != null)
                {
                    desttom.Item = new tcEndereco();
                    tcEndereco destend = (tcEndereco)desttom.Item;

                    destend.Endereco = origtom.Endereco.Endereco;
                    destend.Numero = origtom.Endereco.Numero;
                    destend.Complemento = origtom.Endereco.Complemento;
                    destend.Bairro = origtom.Endereco.Bairro;
                    destend.CodigoMunicipio = origtom.Endereco.CodigoMunicipio;
                    destend.Uf = SelecionaUF(origtom.Endereco.Uf);
                    destend.Cep = origtom.Endereco.Cep;
                }
                int opcoes = 0;
                if ((origtom.Contato.Telefone == null) && (origtom.Contato.Email == null))
                {
                }
                else if ((origtom.Contato.Telefone != null) && (origtom.Contato.Email != null))
                {
                    opcoes = 2;
                }
                else
                {
                    opcoes = 1;
                }
                if (opcoes != 0)
                {
                    desttom.Contato = new tcContato();
                    desttom.Contato.Items = new string[opcoes];
                    desttom.Contato.ItemsElementName = new ItemsChoiceType[opcoes];
                    // Slots here depend only on the kind of contact, not on opcoes: telephone goes
                    // to index 0 and e-mail to index 1.
                    if (origtom.Contato.Telefone != null)
                    {
                        desttom.Contato.ItemsElementName[0] = ItemsChoiceType.Telefone;
                        desttom.Contato.Items[0] = origtom.Contato.Telefone;
                    }
                    if (origtom.Contato.Email != null)
                    {
                        desttom.Contato.ItemsElementName[1] = ItemsChoiceType.Email;
                        desttom.Contato.Items[1] = origtom.Contato.Email;
                    }
                }

            }

            return dest;
        }
        /// <summary>
        /// Builds a single-RPS request from the first RPS of a batch; the other RPS are ignored.
        /// Compared with the batch conversion, ids are copied without prefixes, Competencia and
        /// ResponsavelRetencao are not set, AliquotaSpecified keeps its default, and a null Tomador
        /// is allowed, in which case no TomadorServico is written.
        /// </summary>
        private GerarNfseEnvio ConverteGerarNfseEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            GerarNfseEnvio dest = new GerarNfseEnvio();

            dest.Rps = new tcDeclaracaoPrestacaoServico();
            dest.Rps.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
            tcInfDeclaracaoPrestacaoServico destdps = dest.Rps.InfDeclaracaoPrestacaoServico;
            dest.Rps.InfDeclaracaoPrestacaoServico.Id = dest.Rps.InfDeclaracaoPrestacaoServico.Id;
            destdps.Rps = new tcInfRps();
            tcInfRps destrps = destdps.Rps;

            // revisao dos campos importantes em ambientes SN
            nfsetipos.tcInfRps origrps = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            // Index 0 is read directly, so an empty ListaRps throws IndexOutOfRangeException.
            nfsetipos.tcInfDeclaracaoPrestacaoServico origdps = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            destdps.Servico = new tcDadosServico();
            tcDadosServico destsrv = destdps.Servico;

            nfsetipos.tcDadosServico origsrv = origdps.Servico;
            /* Converte os campos */
            destrps.Id = origrps.Id;

            destrps.IdentificacaoRps = new tcIdentificacaoRps();
            destrps.IdentificacaoRps.Numero = origrps.IdentificacaoRps.Numero;
            destrps.IdentificacaoRps.Serie = origrps.IdentificacaoRps.Serie;
            destrps.IdentificacaoRps.Tipo = (origrps.IdentificacaoRps.Tipo);
            destrps.DataEmissao = origrps.DataEmissao;
            destsrv.ExigibilidadeISS = origsrv.ExigibilidadeISS;
            // The flag is cleared first so that only ExigibilidadeISS 1, 6 or 7 switches the
            // incidence municipality on, using the service's CodigoMunicipio.
            destsrv.MunicipioIncidenciaSpecified = false;
            if (origsrv.ExigibilidadeISS == 1 || origsrv.ExigibilidadeISS == 6 || origsrv.ExigibilidadeISS == 7)
            {
                destsrv.MunicipioIncidenciaSpecified = true;
                destsrv.MunicipioIncidencia = origsrv.CodigoMunicipio;
            }
            destdps.RegimeEspecialTributacaoSpecified = origdps.RegimeEspecialTributacaoSpecified;
            destdps.RegimeEspecialTributacao = origdps.RegimeEspecialTributacao;
            destdps.OptanteSimplesNacional = origdps.OptanteSimplesNacional;
            destdps.IncentivoFiscal = origdps.IncentivoFiscal;
            destrps.Status = origrps.Status;
            if (origrps.RpsSubstituido != null)
            {
                destrps.RpsSubstituido = new tcIdentificacaoRps();
                destrps.RpsSubstituido.Numero = origrps.RpsSubstituido.Numero;
                destrps.RpsSubstituido.Serie = origrps.RpsSubstituido.Serie;
                destrps.RpsSubstituido.Tipo = origrps.RpsSubstituido.Tipo;
            }

            destsrv.Valores = new tcValoresDeclaracaoServico();
            tcValoresDeclaracaoServico destval = destsrv.Valores;
            nfsetipos.tcValoresDeclaracaoServico origval = origsrv.Valores;
            destval.ValorServicos = origval.ValorServicos;
            destval.ValorDeducoes = origval.ValorDeducoes;
            destval.ValorDeducoesSpecified = origval.ValorDeducoesSpecified;
            destval.ValorPis = origval.ValorPis;
            destval.ValorPisSpecified = origval.ValorPisSpecified;
            destval.ValorCofins = origval.ValorCofins;
            destval.ValorCofinsSpecified = origval.ValorCofinsSpecified;
            destval.ValorInss = origval.ValorInss;
            destval.ValorInssSpecified = origval.ValorInssSpecified;
            destval.ValorIr = origval.ValorIr;
            destval.ValorIrSpecified = origval.ValorIrSpecified;
            destval.ValorCsll = origval.ValorCsll;
            destval.ValorCsllSpecified = origval.ValorCsllSpecified;
            destval.ValorIss = origval.ValorIss;
            destval.ValorIssSpecified = origval.ValorIssSpecified;
			destval.OutrasRetencoes = origval.OutrasRetencoes;
            destval.OutrasRetencoesSpecified = origval.OutrasRetencoesSpecified;
            destsrv.IssRetido = origsrv.IssRetido;
            destval.DescontoCondicionado = origval.DescontoCondicionado;
            destval.DescontoCondicionadoSpecified = origval.DescontoCondicionadoSpecified;
            destval.DescontoIncondicionado = origval.DescontoIncondicionado;
            destval.DescontoIncondicionadoSpecified = origval.DescontoIncondicionadoSpecified;
            destval.Aliquota = origval.Aliquota;
            destsrv.ItemListaServico = RetornaItemListaServico(origsrv.ItemListaServico);
            destsrv.CodigoCnaeSpecified = origsrv.CodigoCnaeSpecified;
            destsrv.CodigoCnae = origsrv.CodigoCnae;
            destsrv.CodigoTributacaoMunicipio = origsrv.CodigoTributacaoMunicipio;
            destsrv.Discriminacao = origsrv.Discriminacao;
            destsrv.CodigoMunicipio = origsrv.CodigoMunicipio;

            destdps.Prestador = new tcIdentificacaoPessoaEmpresa();
            destdps.Prestador.CpfCnpj = new tcCpfCnpj();
            destdps.Prestador.CpfCnpj.ItemElementName = (origdps.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            destdps.Prestador.CpfCnpj.Item = origdps.Prestador.CpfCnpj.Item;
            destdps.Prestador.InscricaoMunicipal = origdps.Prestador.InscricaoMunicipal;
            // Tomador is optional here, but inside this block IdentificacaoTomador and Contato are
            // still used without null checks.
            if (origdps.Tomador != null)
            {
                destdps.TomadorServico = new tcDadosTomador();
                tcDadosTomador desttom = destdps.TomadorServico;
                nfsetipos.tcDadosTomador origtom = origdps.Tomador;
                desttom.IdentificacaoTomador = new tcIdentificacaoPessoaEmpresa();
                if (origtom.IdentificacaoTomador.CpfCnpj != null)
                {
                    desttom.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                    desttom.IdentificacaoTomador.CpfCnpj.ItemElementName = (origtom.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
                    desttom.IdentificacaoTomador.CpfCnpj.Item = origtom.IdentificacaoTomador.CpfCnpj.Item;
                }
                desttom.IdentificacaoTomador.InscricaoMunicipal = origtom.IdentificacaoTomador.InscricaoMunicipal;
                desttom.RazaoSocial = origtom.RazaoSocial;
                if (origtom.Endereco != null)
                {
                    desttom.Item = new tcEndereco();
                    tcEndereco destend = (tcEndereco)desttom.Item;

                    destend.Endereco = origtom.Endereco.Endereco;
                    destend.Numero = origtom.Endereco.Numero;
                    destend.Complemento = origtom.Endereco.Complemento;
                    destend.Bairro = origtom.Endereco.Bairro;
                    destend.CodigoMunicipio = origtom.Endereco.CodigoMunicipio;
                    destend.Uf = SelecionaUF(origtom.Endereco.Uf);
                    destend.Cep = origtom.Endereco.Cep;
                }
                int opcoes = 0;
                if ((origtom.Contato.Telefone == null) && (origtom.Contato.Email == null))
                {
                }
                else if ((origtom.Contato.Telefone != null) && (origtom.Contato.Email != null))
                {
                    opcoes = 2;
                }
                else
                {
                    opcoes = 1;
                }
                if (opcoes != 0)
                {
                    desttom.Contato = new tcContato();
                    desttom.Contato.Items = new string[opcoes];
                    desttom.Contato.ItemsElementName = new ItemsChoiceType[opcoes];
                    // Slots are fixed by kind here, as in the synchronous conversion: telephone at
                    // index 0, e-mail at index 1.
                    if (origtom.Contato.Telefone != null)
                    {
                        desttom.Contato.ItemsElementName[0] = ItemsChoiceType.Telefone;
                        desttom.Contato.Items[0] = origtom.Contato.Telefone;
                    }
                    if (origtom.Contato.Email != null)
                    {
                        desttom.Contato.ItemsElementName[1] = ItemsChoiceType.Email;
                        desttom.Contato.Items[1] = origtom.Contato.Email;
                    }
                }
            }

            return dest;
        }

        /// <summary>
        /// Copies only the provider identity and the Protocolo; the batch query carries nothing
        /// else.
        /// </summary>
        public nfse_jalvevio_fentavex.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_jalvevio_fentavex.ConsultarLoteRpsEnvio dest = new nfse_jalvevio_fentavex.ConsultarLoteRpsEnvio();
            dest.Prestador = new tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }

        /// <summary>
        /// Copies the provider identity and the RPS Numero, Serie and Tipo that identify the
        /// invoice to fetch.
        /// </summary>
        public nfse_jalvevio_fentavex.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_jalvevio_fentavex.ConsultarNfseRpsEnvio dest = new nfse_jalvevio_fentavex.ConsultarNfseRpsEnvio();
            dest.Prestador = new tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// Builds a number-range query for page orig.Pagina. Both ends of the range pass through
        /// retornaNumeroNfse, and unlike the other query conversions, InscricaoMunicipal is not
        /// copied.
        /// </summary>
        public nfse_jalvevio_fentavex.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_jalvevio_fentavex.ConsultarNfseFaixaEnvio dest = new nfse_jalvevio_fentavex.ConsultarNfseFaixaEnvio();

            dest.Prestador = new tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Faixa = new ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = Funcoes.FunGenericas.retornaNumeroNfse(orig.Faixa.NumeroNfseInicial);
            dest.Faixa.NumeroNfseFinal = Funcoes.FunGenericas.retornaNumeroNfse(orig.Faixa.NumeroNfseFinal);
            dest.Pagina = orig.Pagina;
            return dest;
        }

        /// <summary>
        /// Maps a parsed range reply back to the generic type. A ListaMensagemRetorno is copied
        /// message by message. A ListaNfse becomes a single CompNfse, versao 2.00, built by
        /// ConverteNfse from the first returned invoice only. orig.Item is used without a null
        /// check, and an item of any other type leaves dest.Item null.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_jalvevio_fentavex.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            if (orig.Item.GetType() == typeof(nfse_jalvevio_fentavex.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                this.ConverteListaMensagemRetorno((nfse_jalvevio_fentavex.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            // This test runs separately from the one above; for a given Item at most one of the
            // two matches.
            if (orig.Item.GetType() == typeof(nfse_jalvevio_fentavex.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();

                // A one-element array, so any further invoices in respnota.CompNfse are not
                // carried over.
                nfsetipos.tcCompNfse[] compnfse = new nfsetipos.tcCompNfse[1];
                compnfse[0] = new nfsetipos.tcCompNfse();

                nfse_jalvevio_fentavex.ConsultarNfseFaixaRespostaListaNfse respnota = (nfse_jalvevio_fentavex.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                compnfse[0].Nfse = new nfsetipos.tcNfse();
                compnfse[0].Nfse.versao = "2.00";
                compnfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_jalvevio_fentavex.tcInfNfse respinfnota = respnota.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse destinfnota = compnfse[0].Nfse.InfNfse;
                // ConverteNfse fills destinfnota in place. The array element already refers to it,
                // so nothing needs to be copied back.
                ConverteNfse(respinfnota, destinfnota);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = compnfse;
            }
            return dest;
        }

        public nfse_jalvevio_fentavex.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_jalvevio_fentavex.CancelarNfseEnvio dest = new nfse_jalvevio_fentavex.CancelarNfseEnvio();
            dest.Pedido = new tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            // The Id is copied without a prefix. BeltaroCancelarNfse passes "Id" as the attribute
            // name to AssinaXML for this element.
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

            // The invoice number passes through retornaNumeroNfse before it is sent.
            // CodigoMunicipio and CodigoCancelamento are copied unchanged.
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Funcoes.FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            return dest;
        }

        /// <summary>
        /// When the source has no messages it returns at once, and dest.MensagemRetorno stays as it
        /// was. Otherwise each message is copied into a new array of the same length.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_jalvevio_fentavex.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if ((orig.MensagemRetorno == null) || (orig.MensagemRetorno.Length == 0)) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < dest.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }
        /// <summary>
        /// Same shape as ConverteListaMensagemRetorno but for batch messages, which carry the
        /// IdentificacaoRps of the RPS they refer to and no Correcao.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if ((orig.MensagemRetorno == null) || (orig.MensagemRetorno.Length == 0)) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < dest.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                // IdentificacaoRps is created for every message, so a source message without one
                // throws NullReferenceException.
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }
        /// <summary>
        /// Copies one service invoice into the generic tcInfNfse. Besides plain copies, it derives
        /// ValorLiquidoNfse, fixes the RPS Status at 1 and CodigoPais at 1058, labels the provider
        /// document as CNPJ, and clears most Specified flags so those amounts are not serialized.
        /// DeclaracaoPrestacaoServico, its InfDeclaracaoPrestacaoServico and Servico are
        /// dereferenced without checks from the RPS step on.
        /// </summary>
        private void ConverteNfse(tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            /* Converte os campos */
            nfseDest.OutrasInformacoes = null;

            // The && stops only on a null DeclaracaoPrestacaoServico;
            // InfDeclaracaoPrestacaoServico and Servico are dereferenced unchecked. Base, rate and
            // ISS are marked not specified, so only the net value is sent.
            if (nfseOrig.DeclaracaoPrestacaoServico != null &&
                nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // Net value = ValorServicos minus PIS, COFINS, INSS, IR and CSLL, each only when
                // its Specified flag is set; ISS and deductions are not subtracted. Example:
                // services 1000, PIS 6.50 and IR 15 specified, COFINS 30 not specified gives 1000
                // - 6.50 - 15 = 978.50.
                nfseDest.ValoresNfse.ValorLiquidoNfse = (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos - (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis : 0) - (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins : 0) - (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss : 0) - (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr : 0) - (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll : 0));
            }

            nfseDest.ValorCreditoSpecified = false;
            // The provider's address is copied only when both PrestadorServico and its Endereco
            // exist.
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                // ToString on the UF enum gives its member name, for example SP.
                nfseDest.EnderecoPrestadorServico.Uf = (nfseOrig.PrestadorServico.Endereco.Uf).ToString();
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                // The tsUf overload of SelecionaUF turns the enum back into its two-letter text,
                // with DF as fallback.
                nfseDest.OrgaoGerador.Uf = SelecionaUF(nfseOrig.OrgaoGerador.Uf);
            }
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico destdps = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            destdps.Rps = new nfsetipos.tcInfRps();
            // The RPS identification is copied only when the reply has an Rps. DataEmissao, Status
            // and the fields below are set either way.
            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps != null)
            {
                destdps.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                destdps.Rps.IdentificacaoRps.Numero = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                destdps.Rps.IdentificacaoRps.Serie = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                destdps.Rps.IdentificacaoRps.Tipo = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;
            }
            // The RPS emission date is set to the invoice's own DataEmissao rather than read from
            // the RPS.
            destdps.Rps.DataEmissao = nfseOrig.DataEmissao;
            destdps.Rps.Status = 1;
            destdps.Rps.RpsSubstituido = null;
            destdps.Competencia = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia;
            destdps.Servico = new nfsetipos.tcDadosServico();
            nfse_jalvevio_fentavex.tcDadosServico origsrv = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico;
            nfsetipos.tcDadosServico destsrv = destdps.Servico;
            if (origsrv.Valores != null)
            {
                // Only ValorServicos and IssRetido are carried over. Every Specified flag is
                // cleared, so the other amounts are not serialized whatever they held.
                destdps.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_jalvevio_fentavex.tcValoresDeclaracaoServico origval = origsrv.Valores;
                nfsetipos.tcValoresDeclaracaoServico destval = destsrv.Valores;
                destval.ValorServicos = origval.ValorServicos;
                destval.ValorDeducoesSpecified = false;
                destval.ValorPisSpecified = false;
                destval.ValorCofinsSpecified = false;
                destval.ValorInssSpecified = false;
                destval.ValorIrSpecified = false;
                destval.ValorCsllSpecified = false;
                destval.OutrasRetencoesSpecified = false;
                destval.ValorIssSpecified = false;
                destval.AliquotaSpecified = false;
                destval.DescontoIncondicionadoSpecified = false;
                destval.DescontoCondicionadoSpecified = false;
                destsrv.IssRetido = origsrv.IssRetido;
            }
            destsrv.ResponsavelRetencaoSpecified = false;
            // Relies on every tsItemListaServico member name being Item followed by four digits.
            // The Substring calls pick characters 4 to 5 and 6 to 7, and a name shorter than eight
            // characters would throw ArgumentOutOfRangeException.
            destsrv.ItemListaServico = (origsrv.ItemListaServico).ToString().Substring(4, 2) + "." + (origsrv.ItemListaServico).ToString().Substring(6, 2); /* Item0107 -> 01.07 */
            destsrv.CodigoCnaeSpecified = origsrv.CodigoCnaeSpecified;
            destsrv.CodigoCnae = origsrv.CodigoCnae;
            destsrv.CodigoTributacaoMunicipio = origsrv.CodigoTributacaoMunicipio;
            destsrv.Discriminacao = origsrv.Discriminacao;
            destsrv.CodigoMunicipio = origsrv.CodigoMunicipio;
            destsrv.CodigoPais = "1058"; /* Brasil */
            destsrv.ExigibilidadeISS = origsrv.ExigibilidadeISS;
            destsrv.MunicipioIncidenciaSpecified = false;
            destsrv.NumeroProcesso = null;
            // Whether the provider block is built depends on PrestadorServico, but its document
            // and municipal registration come from the declaration's Prestador, and the document
            // is always labelled Cnpj.
            if (nfseOrig.PrestadorServico != null)
            {
                destdps.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                destdps.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                destdps.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                destdps.Prestador.CpfCnpj.Item = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                destdps.Prestador.InscricaoMunicipal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
            }
            // The tomador block is built only when the declaration has a TomadorServico. Its
            // IdentificacaoTomador and CpfCnpj are then required.
            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico != null)
            {
                destdps.Tomador = new nfsetipos.tcDadosTomador();
                destdps.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                destdps.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                destdps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_jalvevio_fentavex.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj);
                destdps.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                destdps.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                destdps.Tomador.RazaoSocial = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.RazaoSocial;
                if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Item != null)
                {
                    // The choice property Item is cast to tcEndereco. An item of another type
                    // throws InvalidCastException, which is not caught in this method.
                    nfse_jalvevio_fentavex.tcEndereco origend = (nfse_jalvevio_fentavex.tcEndereco)nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Item;
                    destdps.Tomador.Endereco = new nfsetipos.tcEndereco();
                    destdps.Tomador.Endereco.Endereco = origend.Endereco;
                    destdps.Tomador.Endereco.Numero = origend.Numero;
                    destdps.Tomador.Endereco.Complemento = origend.Complemento;
                    destdps.Tomador.Endereco.Bairro = origend.Bairro;
                    destdps.Tomador.Endereco.CodigoMunicipio = origend.CodigoMunicipio;
                    destdps.Tomador.Endereco.Uf = SelecionaUF(origend.Uf);
                    destdps.Tomador.Endereco.CodigoPaisSpecified = false;
                    destdps.Tomador.Endereco.Cep = origend.Cep;
                }
                if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Contato != null)
                {
                    destdps.Tomador.Contato = new nfsetipos.tcContato();
                    try
                    {
                        // Contact items are read by element name: Email as e-mail, any other as
                        // telephone. A null Items array is caught and logged, and the contact is left
                        // empty.
                        for (int i = 0; i < nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Contato.Items.Length; i++)
                        {
                            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Contato.ItemsElementName[i] == ItemsChoiceType.Email)
                                destdps.Tomador.Contato.Email = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Contato.Items[i];
                            else
                                destdps.Tomador.Contato.Telefone = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Contato.Items[i];
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading contacts is only logged. The conversion goes on
                        // with whatever Email or Telefone was set before the error.
                        Log.WriteLine("Erro dados do tomador: " + ex.ToString());
                    }
                }
            }
            // Construction data, special regime and the substituted RPS are not carried back; only
            // the Simples Nacional option and the incentive flag are copied.
            destdps.ConstrucaoCivil = null;
            destdps.RegimeEspecialTributacaoSpecified = false;
            destdps.OptanteSimplesNacional = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
            destdps.IncentivoFiscal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal;
        }

        /// <summary>
        /// Rewrites a reply that has no CompNfse as MensagemRetorno blocks. Resultado elements are
        /// preferred, and MensagemRetorno elements are read only when there is no Resultado. In
        /// either case the first three children of each element are taken by position as Codigo,
        /// Mensagem and Correcao.
        /// </summary>
        private string montaMensagemRetorno(string resposta)
        {
            XmlDocument x = new XmlDocument();
            // The caller parsed this same string successfully just before, inside its try block,
            // so any exception here also lands in that catch.
            x.LoadXml(resposta);
            XmlNodeList mensagemRetorno = x.GetElementsByTagName("Resultado", "*");
            // Resultado takes priority: when both kinds of element exist, only the Resultado
            // elements become messages.
            if (mensagemRetorno == null || mensagemRetorno.Count == 0) mensagemRetorno = x.GetElementsByTagName("MensagemRetorno", "*");


            string dadosretorno = "";

            foreach (XmlNode notaNode in mensagemRetorno)
            {
                // A missing child gives an empty string rather than an exception.
                string codigo = notaNode.ChildNodes.Item(0) != null ? notaNode.ChildNodes.Item(0).InnerXml : "";
                string mensagem = notaNode.ChildNodes.Item(1) != null ? notaNode.ChildNodes.Item(1).InnerXml : "";


                string correcao = notaNode.ChildNodes.Item(2) != null ? notaNode.ChildNodes.Item(2).InnerXml : "";
                // Order matters here. An empty Correcao gets the default text first, so an empty
                // Mensagem then copies that text. An element holding only Codigo E1 yields
                // Mensagem and Correcao both set to the default.
                if (correcao.Equals("")) correcao = "Verificar mensagem de erro e realizar a correção";
                if (mensagem.Equals("")) mensagem = correcao;

                dadosretorno = dadosretorno +
                "<MensagemRetorno>" +
                "<Codigo>" + codigo + "</Codigo>" +
                "<Mensagem>" + mensagem + "</Mensagem>" +
                "<Correcao>" + correcao + "</Correcao>" +
                "</MensagemRetorno>";
            }
            // With no Resultado and no MensagemRetorno, a single fixed block with code 99 reports
            // the invoice as not found, so the returned list is never empty.
            if (dadosretorno.Equals(""))
            {
                dadosretorno = "<MensagemRetorno><Codigo>99</Codigo>" + "<Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem>" + "<Correcao>Realize nova consulta!</Correcao></MensagemRetorno>";
            }
            return dadosretorno;
        }

        /* Verifica se o parâmetro para manter número de 7 dígitos está cadastrado */
        string VerificaNumeroNfseParam(string psCnpj, string psNumeroNfse)
        {
            // When CarregaParamNumeroNotaPrefeitura returns true for this CpfCnpj, the service's
            // number is returned as received; otherwise it passes through retornaNumeroNfse.
            if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(psCnpj))
            {
                return psNumeroNfse;
            } else
            {
                return Funcoes.FunGenericas.retornaNumeroNfse(psNumeroNfse);
            } 
        }

        /// <summary>
        /// Builds one CompNfse string from a raw reply. Each element is looked up by local name
        /// over the whole document and the first match is used, so with several invoices only the
        /// first one's data appear. Numero and CodigoVerificacao are required: a missing one makes
        /// index 0 return null, and the NullReferenceException reaches the caller's catch. Dates
        /// and RPS fields fall back to defaults when absent.
        /// </summary>
        private string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument x = new XmlDocument();
            x.LoadXml(respPrefeitura);
            // The first Numero in document order is taken as the invoice number, whatever element
            // encloses it.
            XmlNodeList numnota = x.GetElementsByTagName("Numero", "*");
            XmlNodeList identificacaorps = x.GetElementsByTagName("IdentificacaoRps", "*");
            XmlNodeList infdps = x.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
            XmlNodeList optSimpl = x.GetElementsByTagName("OptanteSimplesNacional", "*");
			XmlNodeList nfsesubstituida=x.GetElementsByTagName("NfseSubstituida","*");

			// The first IdentificacaoRps is read by child position: 0 as Numero, 1 as Serie, 2 as
			// Tipo. If it exists but has fewer children, ChildNodes returns null for the missing
			// position and the call throws.
			string numeroaux = (identificacaorps!=null&&identificacaorps.Count>0)?identificacaorps[0].ChildNodes[0].InnerText:"";
            string serierps = (identificacaorps != null && identificacaorps.Count > 0) ? identificacaorps[0].ChildNodes[1].InnerText : "";
            string tipo = (identificacaorps != null && identificacaorps.Count > 0) ? identificacaorps[0].ChildNodes[2].InnerText : "";
            // The invoice number, and the substituted number below, follow the per-provider
            // numbering rule applied by VerificaNumeroNfseParam.
            string strNumNota = VerificaNumeroNfseParam(cnpj, numnota[0].InnerText);

            // IncentivoFiscal is always answered as 2; the reply's own value is not read.
            string incentivoFiscal = "2";

            XmlNodeList datanota = x.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList competencia = x.GetElementsByTagName("Competencia", "*");
            XmlNodeList codverificacao = x.GetElementsByTagName("CodigoVerificacao", "*");
            // Missing dates fall back to the current local time. All three fallbacks share the one
            // instant taken here.
            DateTime datanotaaux = DateTime.Now;
            DateTime compaux = datanotaaux;
            DateTime infdpsaux = datanotaaux;
            if (datanota != null && datanota.Count > 0)
            {
                // Convert.ToDateTime parses with the current culture. Text it cannot read throws
                // FormatException into the caller's catch.
                datanotaaux =  Convert.ToDateTime(datanota[0].InnerText);
            }
            if (infdps != null && infdps.Count > 0)
            {
                // The second child of the first InfDeclaracaoPrestacaoServico is taken, by
                // position rather than by name, as the RPS emission date.
                infdpsaux = Convert.ToDateTime(infdps[0].ChildNodes[1].InnerText); //campo de emissão
            }
			if(competencia != null && competencia.Count > 0)
			{
				compaux = Convert.ToDateTime(competencia[0].InnerText);
			}

            // Dates are written as year-month-day, a literal T, then hour, minute and second, with
            // no fraction and no offset.
            string retorno = "<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>"
				+strNumNota+"</Numero><CodigoVerificacao>"
				+codverificacao[0].InnerText
				+"</CodigoVerificacao><DataEmissao>"
                + datanotaaux.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T")
                + "</DataEmissao>";

            // NfseSubstituida is added only when the reply has one, using the same numbering rule
            // as the invoice number.
            if(nfsesubstituida!=null&&nfsesubstituida.Count>0)
            {
                string strNumASub = VerificaNumeroNfseParam(cnpj, nfsesubstituida[0].InnerText);
                retorno = retorno + "<NfseSubstituida>" + strNumASub + "</NfseSubstituida>";
            }

            // Blank RPS fields are replaced with defaults: Numero 0, Serie 0 and Tipo 1. Status is
            // always 1.
            retorno = retorno + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>"
			+((numeroaux.Trim( )!="")? numeroaux : "0")
			+"</Numero><Serie>"
			+((serierps.Trim( )!="")? serierps : "0")
			+"</Serie><Tipo>"
			+((tipo.Trim( )!="")? tipo : "1")
			+"</Tipo></IdentificacaoRps><DataEmissao>"
            + infdpsaux.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T")
            + "</DataEmissao><Status>1</Status></Rps><Competencia>"
            + compaux.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T")
            + "</Competencia>";

			// OptanteSimplesNacional is copied only when the reply carries it; otherwise the
			// element is omitted.
			if(optSimpl!=null&&optSimpl.Count>0)
			{
				retorno=retorno+"<OptanteSimplesNacional>"+optSimpl[0].InnerText+"</OptanteSimplesNacional>";
			} 

            retorno = retorno + "<IncentivoFiscal>" + incentivoFiscal + "</IncentivoFiscal>";

			retorno+="</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
			return retorno;
		}

        /// <summary>
        /// Maps a service-list code to the generated enum. Four-character codes without a dot are
        /// split first, so "1401" becomes "14.01" and then Item1401. Anything else missing from the
        /// table, including "1.07", a code with spaces or an unlisted code, returns Item0101
        /// without an error; a null item throws at Contains.
        /// </summary>
        public nfse_jalvevio_fentavex.tsItemListaServico RetornaItemListaServico(string item)
        {
            /* Se vier formato 0101, monta 01.01 */
            if (item.Contains(".") == false && item.Length == 4)
            {
                // For a four-character code, Length - 2 is 2, so the two halves are characters 0
                // to 1 and 2 to 3.
                item = item.Substring(0, 2) + "." + item.Substring(item.Length - 2, 2);
            }
            // The table skips some codes, for example 03.01, 07.14, 07.15, 13.01 and 17.07. Those
            // take the default branch like unknown codes.
            switch (item)
            {
                case ("01.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0101;
                case ("01.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0102;
                case ("01.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0103;
                case ("01.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0104;
                case ("01.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0105;
                case ("01.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0106;
                case ("01.07"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0107;
                case ("01.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0108;
                case ("02.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0201;
                case ("03.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0302;
                case ("03.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0303;
                case ("03.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0304;
                case ("03.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0305;
                case ("04.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0401;
                case ("04.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0402;
                case ("04.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0403;
                case ("04.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0404;
                case ("04.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0405;
                case ("04.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0406;
                case ("04.07"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0407;
                case ("04.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0408;
                case ("04.09"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0409;
                case ("04.10"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0410;
                case ("04.11"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0411;
                case ("04.12"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0412;
                case ("04.13"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0413;
                case ("04.14"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0414;
                case ("04.15"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0415;
                case ("04.16"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0416;
                case ("04.17"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0417;
                case ("04.18"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0418;
                case ("04.19"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0419;
                case ("04.20"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0420;
                case ("04.21"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0421;
                case ("04.22"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0422;
                case ("04.23"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0423;
                case ("05.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0501;
                case ("05.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0502;
                case ("05.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0503;
                case ("05.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0504;
                case ("05.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0505;
                case ("05.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0506;
                case ("05.07"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0507;
                case ("05.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0508;
                case ("05.09"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0509;
                case ("06.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0601;
                case ("06.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0602;
                case ("06.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0603;
                case ("06.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0604;
                case ("06.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0605;
                case ("07.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0701;
                case ("07.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0702;
                case ("07.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0703;
                case ("07.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0704;
                case ("07.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0705;
                case ("07.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0706;
                case ("07.07"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0707;
                case ("07.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0708;
                case ("07.09"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0709;
                case ("07.10"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0710;
                case ("07.11"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0711;
                case ("07.12"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0712;
                case ("07.13"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0713;
                case ("07.16"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0716;
                case ("07.17"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0717;
                case ("07.18"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0718;
                case ("07.19"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0719;
                case ("07.20"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0720;
                case ("07.21"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0721;
                case ("07.22"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0722;
                case ("08.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0801;
                case ("08.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0802;
                case ("09.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0901;
                case ("09.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0902;
                case ("09.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0903;
                case ("10.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1001;
                case ("10.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1002;
                case ("10.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1003;
                case ("10.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1004;
                case ("10.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1005;
                case ("10.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1006;
                case ("10.07"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1007;
                case ("10.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1008;
                case ("10.09"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1009;
                case ("10.10"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1010;
                case ("11.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1101;
                case ("11.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1102;
                case ("11.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1103;
                case ("11.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1104;
                case ("12.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1201;
                case ("12.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1202;
                case ("12.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1203;
                case ("12.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1204;
                case ("12.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1205;
                case ("12.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1206;
                case ("12.07"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1207;
                case ("12.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1208;
                case ("12.09"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1209;
                case ("12.10"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1210;
                case ("12.11"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1211;
                case ("12.12"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1212;
                case ("12.13"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1213;
                case ("12.14"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1214;
                case ("12.15"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1215;
                case ("12.16"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1216;
                case ("12.17"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1217;
                case ("13.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1302;
                case ("13.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1303;
                case ("13.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1304;
                case ("13.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1305;
                case ("14.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1401;
                case ("14.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1402;
                case ("14.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1403;
                case ("14.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1404;
                case ("14.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1405;
                case ("14.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1406;
                case ("14.07"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1407;
                case ("14.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1408;
                case ("14.09"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1409;
                case ("14.10"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1410;
                case ("14.11"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1411;
                case ("14.12"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1412;
                case ("14.13"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1413;
                case ("15.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1501;
                case ("15.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1502;
                case ("15.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1503;
                case ("15.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1504;
                case ("15.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1505;
                case ("15.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1506;
                case ("15.07"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1507;
                case ("15.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1508;
                case ("15.09"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1509;
                case ("15.10"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1510;
                case ("15.11"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1511;
                case ("15.12"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1512;
                case ("15.13"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1513;
                case ("15.14"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1514;
                case ("15.15"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1515;
                case ("15.16"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1516;
                case ("15.17"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1517;
                case ("15.18"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1518;
                case ("16.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1601;
                case ("17.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1701;
                case ("17.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1702;
                case ("17.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1703;
                case ("17.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1704;
                case ("17.05"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1705;
                case ("17.06"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1706;
                case ("17.08"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1708;
                case ("17.09"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1709;
                case ("17.10"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1710;
                case ("17.11"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1711;
                case ("17.12"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1712;
                case ("17.13"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1713;
                case ("17.14"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1714;
                case ("17.15"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1715;
                case ("17.16"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1716;
                case ("17.17"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1717;
                case ("17.18"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1718;
                case ("17.19"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1719;
                case ("17.20"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1720;
                case ("17.21"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1721;
                case ("17.22"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1722;
                case ("17.23"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1723;
                case ("17.24"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1724;
                case ("18.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1801;
                case ("19.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item1901;
                case ("20.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2001;
                case ("20.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2002;
                case ("20.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2003;
                case ("21.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2101;
                case ("22.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2201;
                case ("23.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2301;
                case ("24.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2401;
                case ("25.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2501;
                case ("25.02"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2502;
                case ("25.03"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2503;
                case ("25.04"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2504;
                case ("26.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2601;
                case ("27.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2701;
                case ("28.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2801;
                case ("29.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item2901;
                case ("30.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3001;
                case ("31.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3101;
                case ("32.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3201;
                case ("33.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3301;
                case ("34.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3401;
                case ("35.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3501;
                case ("36.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3601;
                case ("37.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3701;
                case ("38.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3801;
                case ("39.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item3901;
                case ("40.01"):
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item4001;
                // Unknown codes are sent as Item0101 rather than rejected, and no log line marks
                // the substitution.
                default:
                    return nfse_jalvevio_fentavex.tsItemListaServico.Item0101;
            }
        }
        /// <summary>
        /// ToUpper makes the match case-insensitive, so "sp" gives SP. The text is not trimmed, so
        /// " SP" and any unknown value give DF, and a null estado throws.
        /// </summary>
        public nfse_jalvevio_fentavex.tsUf SelecionaUF(string estado)
        {
            if (estado.ToUpper().Equals("AC")) return nfse_jalvevio_fentavex.tsUf.AC;
            else if (estado.ToUpper().Equals("AL")) return nfse_jalvevio_fentavex.tsUf.AL;
            else if (estado.ToUpper().Equals("AM")) return nfse_jalvevio_fentavex.tsUf.AM;
            else if (estado.ToUpper().Equals("AP")) return nfse_jalvevio_fentavex.tsUf.AP;
            else if (estado.ToUpper().Equals("BA")) return nfse_jalvevio_fentavex.tsUf.BA;
            else if (estado.ToUpper().Equals("CE")) return nfse_jalvevio_fentavex.tsUf.CE;
            else if (estado.ToUpper().Equals("DF")) return nfse_jalvevio_fentavex.tsUf.DF;
            else if (estado.ToUpper().Equals("ES")) return nfse_jalvevio_fentavex.tsUf.ES;
            else if (estado.ToUpper().Equals("GO")) return nfse_jalvevio_fentavex.tsUf.GO;
            else if (estado.ToUpper().Equals("MA")) return nfse_jalvevio_fentavex.tsUf.MA;
            else if (estado.ToUpper().Equals("MG")) return nfse_jalvevio_fentavex.tsUf.MG;
            else if (estado.ToUpper().Equals("MS")) return nfse_jalvevio_fentavex.tsUf.MS;
            else if (estado.ToUpper().Equals("MT")) return nfse_jalvevio_fentavex.tsUf.MT;
            else if (estado.ToUpper().Equals("PA")) return nfse_jalvevio_fentavex.tsUf.PA;
            else if (estado.ToUpper().Equals("PB")) return nfse_jalvevio_fentavex.tsUf.PB;
            else if (estado.ToUpper().Equals("PE")) return nfse_jalvevio_fentavex.tsUf.PE;
            else if (estado.ToUpper().Equals("PI")) return nfse_jalvevio_fentavex.tsUf.PI;
            else if (estado.ToUpper().Equals("PR")) return nfse_jalvevio_fentavex.tsUf.PR;
            else if (estado.ToUpper().Equals("RJ")) return nfse_jalvevio_fentavex.tsUf.RJ;
            else if (estado.ToUpper().Equals("RN")) return nfse_jalvevio_fentavex.tsUf.RN;
            else if (estado.ToUpper().Equals("RO")) return nfse_jalvevio_fentavex.tsUf.RO;
            else if (estado.ToUpper().Equals("RR")) return nfse_jalvevio_fentavex.tsUf.RR;
            else if (estado.ToUpper().Equals("RS")) return nfse_jalvevio_fentavex.tsUf.RS;
            else if (estado.ToUpper().Equals("SC")) return nfse_jalvevio_fentavex.tsUf.SC;
            else if (estado.ToUpper().Equals("SE")) return nfse_jalvevio_fentavex.tsUf.SE;
            else if (estado.ToUpper().Equals("SP")) return nfse_jalvevio_fentavex.tsUf.SP;
            else if (estado.ToUpper().Equals("TO")) return nfse_jalvevio_fentavex.tsUf.TO;
            else return nfse_jalvevio_fentavex.tsUf.DF;
        }

        // Seleciona o código da UF transforma para string
        public string SelecionaUF(nfse_jalvevio_fentavex.tsUf uf)
        {
            // Reverse of the string overload: returns the enum member's two-letter name, or DF for
            // anything not listed.
            if (uf == nfse_jalvevio_fentavex.tsUf.AC) return "AC";
            else if (uf == nfse_jalvevio_fentavex.tsUf.AL) return "AL";
            else if (uf == nfse_jalvevio_fentavex.tsUf.AM) return "AM";
            else if (uf == nfse_jalvevio_fentavex.tsUf.AP) return "AP";
            else if (uf == nfse_jalvevio_fentavex.tsUf.BA) return "BA";
            else if (uf == nfse_jalvevio_fentavex.tsUf.CE) return "CE";
            else if (uf == nfse_jalvevio_fentavex.tsUf.DF) return "DF";
            else if (uf == nfse_jalvevio_fentavex.tsUf.ES) return "ES";
            else if (uf == nfse_jalvevio_fentavex.tsUf.GO) return "GO";
            else if (uf == nfse_jalvevio_fentavex.tsUf.MA) return "MA";
            else if (uf == nfse_jalvevio_fentavex.tsUf.MG) return "MG";
            else if (uf == nfse_jalvevio_fentavex.tsUf.MS) return "MS";
            else if (uf == nfse_jalvevio_fentavex.tsUf.MT) return "MT";
            else if (uf == nfse_jalvevio_fentavex.tsUf.PA) return "PA";
            else if (uf == nfse_jalvevio_fentavex.tsUf.PB) return "PB";
            else if (uf == nfse_jalvevio_fentavex.tsUf.PE) return "PE";
            else if (uf == nfse_jalvevio_fentavex.tsUf.PI) return "PI";
            else if (uf == nfse_jalvevio_fentavex.tsUf.PR) return "PR";
            else if (uf == nfse_jalvevio_fentavex.tsUf.RJ) return "RJ";
            else if (uf == nfse_jalvevio_fentavex.tsUf.RN) return "RN";
            else if (uf == nfse_jalvevio_fentavex.tsUf.RO) return "RO";
            else if (uf == nfse_jalvevio_fentavex.tsUf.RR) return "RR";
            else if (uf == nfse_jalvevio_fentavex.tsUf.RS) return "RS";
            else if (uf == nfse_jalvevio_fentavex.tsUf.SC) return "SC";
            else if (uf == nfse_jalvevio_fentavex.tsUf.SE) return "SE";
            else if (uf == nfse_jalvevio_fentavex.tsUf.SP) return "SP";
            else if (uf == nfse_jalvevio_fentavex.tsUf.TO) return "TO";
            else return "DF";
        }

        /// <summary>
        /// Gives the operation name used inside the SOAP element names. Only a url containing
        /// recepcionarloterps yields RecepcionarLoteRps; every other url yields the placeholder
        /// text.
        /// </summary>
        private string SelecionaOperacao(string url)
        {
			if( url.Contains("recepcionarloterps"))
            {
                return "RecepcionarLoteRps";
            }
            else
                return "??operacao??";

		}
        // Transmissao via http soap
        private string Transmite(string url, string soapaction, string xml)
        {
			// Posts a hand-built SOAP envelope with HttpWebRequest instead of a generated proxy.
			// The operation name comes from the url through SelecionaOperacao and the body from
			// MontaSoap. A non-success HTTP status makes GetResponse throw WebException, which is
			// not caught here.
			HttpWebRequest request;

			request = (HttpWebRequest)WebRequest.Create(url);
            nfsecomum.Log.WriteLine("[Transmite] url: " + url);
			request.Method = "POST";
			// text/xml with a utf-8 charset matches the SOAP 1.1 envelope built by MontaSoap and
			// the UTF-8 bytes written below.
			request.ContentType = "text/xml; charset=utf-8";
			// The SOAPAction header is taken from the argument as is; nothing here checks it
			// against the operation chosen from the url.
			request.Headers.Add("SOAPAction", soapaction);

            string requestXml = MontaSoap(SelecionaOperacao(url), xml);
            nfsecomum.Log.WriteLine("[Transmite] envio: " + requestXml);
            // UTF-8 para manter a acentuacao
			UTF8Encoding encoding = new UTF8Encoding();
			byte[] b1 = encoding.GetBytes(requestXml);
			// ContentLength is the UTF-8 byte count, not the character count. An accented
			// character takes two bytes, so "ação" is 4 characters but 6 bytes.
			request.ContentLength = b1.Length;

			Stream newStream = request.GetRequestStream();
			newStream.Write(b1, 0, b1.Length);
			// The request stream is closed before GetResponse, so the whole body has been written
			// when the response is requested.
			newStream.Close();
			WebResponse resposta = request.GetResponse();
            // StreamReader decodes as UTF-8 by default and honours a byte order mark if one is
            // present.
            StreamReader leitor = new StreamReader(resposta.GetResponseStream());
            string response = leitor.ReadToEnd();
			leitor.Close( );
            nfsecomum.Log.WriteLine("[Transmite] resposta: " + response);
            return response;
        }

        /// <summary>
        /// Wraps the payload in a SOAP 1.1 envelope whose body element is e:A24_ followed by the
        /// operation and .Execute, for example e:A24_RecepcionarLoteRps.Execute. The payload's &lt;
        /// and &gt; are escaped so it travels as text inside Nfsedadosmsg; &amp; and quotes are
        /// left as they are. The header is written already escaped and declares versaoDados 2.04,
        /// as CABECALHO does.
        /// </summary>
        private string MontaSoap(string operacao, string xmlEnvio)
        {
            xmlEnvio = xmlEnvio.Replace("<", "&lt;").Replace(">", "&gt;");
            // Para evitar o erro 'There is an error in XML document (2, 98).~ Reference to undeclared namespace prefix: 'e'.~ Invalid XML character (Unicode: 0x20).'
            // O padrao enviado na soap anterior, nao contem o xmlns:e
		   	return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" "
				+ "xmlns:e=\"http://www.e-nfs.com.br\">"
                + "<soapenv:Header/><soapenv:Body><e:A24_" + operacao + ".Execute><e:Nfsecabecmsg>"
				+ "&lt;cabecalho xmlns=&quot;http://www.abrasf.org.br/nfse.xsd&quot; versao=&quot;201001&quot;&gt; "
				+ "&lt;versaoDados&gt;2.04&lt;/versaoDados&gt;</e:Nfsecabecmsg>"
				+ "<e:Nfsedadosmsg>" 
				+ xmlEnvio 
				+ "</e:Nfsedadosmsg>"
				+ "</e:A24_" + operacao + ".Execute></soapenv:Body></soapenv:Envelope>";
		}
	}
}
