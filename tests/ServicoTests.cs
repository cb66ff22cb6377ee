/*
 * Runs each plug-in operation end to end over HTTP against a local server, then parses the XML
 * reply and checks its fields. The constructor picks a free loopback port and starts
 * servidor.Servidor on a background thread, and Dispose stops it. xUnit builds a new instance for
 * each test method, so each test gets its own server and URL. Envia loads the lot in enviar.xml,
 * sets its provider number and sends it; most tests call it first, because the queries and
 * cancellations that follow depend on that lot. UmaResposta serves one fixed SOAP reply on a
 * separate port, for replies the local server does not give.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using nfsecomum;
using Xunit;

namespace tests
{
    /// <summary>
    /// Each job through the plug-in against a fresh stand-in of the city's service.
    /// </summary>
    public class ServicoTests : IDisposable
    {
        /// <summary>
        /// Every element the assertions look up is in this namespace. A bare name matches nothing,
        /// so First or Single would throw and fail the test.
        /// </summary>
        private static readonly XNamespace NFSE = "http://www.abrasf.org.br/nfse.xsd";
        private const string PRESTADOR = "11222333000181";
        private const string OUTRO_PRESTADOR = "99888777000166";
        private readonly IPluginSolucao plugin = new plugins.plugin_jalvevio_fentavex();
        private readonly servidor.Servidor servidor;
        private readonly string url;

        public ServicoTests()
        {
            // The URL is kept without a trailing slash so tests can append service paths such as
            // /aa24_consultarnfseporrps. The server is given the same URL with the slash added.
            url = UrlLivre();
            servidor = new servidor.Servidor(url + "/");
            // The thread is a background thread so it cannot keep the test process alive. The
            // constructor returns without waiting for the server to begin listening.
            new Thread(servidor.Executa) { IsBackground = true }.Start();
        }

        private static string UrlLivre()
        {
            // Port 0 makes the operating system assign a free port. The listener is stopped at
            // once so that port can be bound again by the server.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            string url = "http://localhost:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/fentavex/servlet";
            livre.Stop();
            return url;
        }

        /// <summary>
        /// Answers one call with a reply of the city's service that the stand-in never gives, in
        /// the SOAP envelope the service clients read.
        /// </summary>
        private static string UmaResposta(string operacao, string resposta)
        {
            string urlResposta = UrlLivre();
            HttpListener listener = new HttpListener();
            // HttpListener prefixes must end in a slash, hence the appended "/".
            listener.Prefixes.Add(urlResposta + "/");
            listener.Start();
            new Thread(() =>
            {
                // GetContext blocks until the one expected request arrives. The thread then
                // answers it and ends, so only a single call is served.
                HttpListenerContext contexto = listener.GetContext();
                // The request body is read and discarded before the reply is written.
                new StreamReader(contexto.Request.InputStream).ReadToEnd();
                XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", servico = "http://www.e-nfs.com.br";
                // For operacao "ConsultarLoteRps", the body element is
                // A24_ConsultarLoteRps.ExecuteResponse in the service namespace. resposta becomes
                // the escaped text of Outputxml, so the client receives it back as a string.
                byte[] corpo = Encoding.UTF8.GetBytes(new XElement(soap + "Envelope", new XElement(soap + "Body",
                    new XElement(servico + ("A24_" + operacao + ".ExecuteResponse"), new XElement(servico + "Outputxml", resposta)))).ToString(SaveOptions.DisableFormatting));
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }) { IsBackground = true }.Start();
            // The URL is returned without the slash so it can be passed directly as the plug-in's
            // url argument.
            return urlResposta;
        }

        public void Dispose()
        {
            servidor.Para();
        }

        private static X509Certificate2 Certificado()
        {
            // The certificate file is loaded from the test output directory. It is used where a
            // test sends a signed request.
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx"), "1234");
        }

        private static XElement Xml(string resposta)
        {
            return XDocument.Parse(resposta).Root;
        }

        private static string Valor(XElement xml, string nome)
        {
            // Searches at any depth and takes the first match. If nothing matches, First throws
            // and the test fails.
            return xml.Descendants(NFSE + nome).First().Value;
        }

        private XElement Envia(string ambiente, X509Certificate2 certificado, string prestador = PRESTADOR)
        {
            // Le from PluginTests reads the sample file into the typed request. Ambiente is then
            // set to the caller's value; the tests use "h" or "p".
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = PluginTests.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            envio.Ambiente = ambiente;
            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = prestador;
            // The provider number is written both on the lot and on every RPS in it, so they
            // always match.
            foreach (nfsetipos.tcDeclaracaoPrestacaoServico rps in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
            {
                rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = prestador;
            }
            string resposta = "";
            // The plug-in fills resposta through the ref parameter, and that XML is what gets
            // parsed.
            plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            return Xml(resposta);
        }

        [Fact]
        public void EnviarLoteRps_homologacao_producao_assinado_e_lote_repetido()
        {
            // The first send has no certificate and gets protocol 1 and lot 1. The server also
            // writes lotes/<cnpj>.<protocol>, one line each for the RPS number, series and type.
            XElement homologacao = Envia("h", null);
            Assert.Equal("1", Valor(homologacao, "Protocolo"));
            Assert.Equal("1", Valor(homologacao, "NumeroLote"));
            Assert.Equal(new[] { "101", "A", "1" }, File.ReadAllLines(Path.Combine("lotes", PRESTADOR + ".1")));

            // A second provider in production, with a certificate, gets protocol 2. This shows the
            // protocol count runs across providers.
            XElement producao = Envia("p", Certificado(), OUTRO_PRESTADOR);
            Assert.Equal("2", Valor(producao, "Protocolo"));
            Assert.Equal(new[] { "101", "A", "1" }, File.ReadAllLines(Path.Combine("lotes", OUTRO_PRESTADOR + ".2")));

            // Sending the same RPS again for the first provider returns no protocol. Instead it
            // returns error E10, whose message names RPS 101.
            XElement repetido = Envia("h", null);
            Assert.Empty(repetido.Descendants(NFSE + "Protocolo"));
            XElement mensagem = repetido.Element(NFSE + "ListaMensagemRetorno").Element(NFSE + "MensagemRetorno");
            Assert.Equal("E10", Valor(mensagem, "Codigo"));
            Assert.Contains("101", Valor(mensagem, "Mensagem"));
            Assert.Equal("Envie um RPS com número, série e tipo ainda não informados.", Valor(mensagem, "Correcao"));
        }

        [Fact]
        public void EnviarLoteRps_converte_o_lote_como_o_servico_espera()
        {
            Envia("h", null);
            proxy_consultarnfseporrps.A24_ConsultarNfsePorRps servico = new proxy_consultarnfseporrps.A24_ConsultarNfsePorRps();
            servico.Url = url + "/aa24_consultarnfseporrps";
            // The generated SOAP proxy is called directly rather than through the plug-in, to see
            // the declaration exactly as the server stored it. Single requires exactly one
            // declaration per RPS.
            Func<string, XElement> declaracao = numero => Xml(servico.Execute("", "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><IdentificacaoRps><Numero>" + numero
                + "</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><Prestador><CpfCnpj><Cnpj>" + PRESTADOR + "</Cnpj></CpfCnpj></Prestador></ConsultarNfseRpsEnvio>"))
                .Descendants(NFSE + "InfDeclaracaoPrestacaoServico").Single();

            XElement completo = declaracao("101");
            Assert.Equal("Lote_101", (string)completo.Attribute("Id"));
            Assert.Equal("RPS101", (string)completo.Element(NFSE + "Rps").Attribute("Id"));
            Assert.Equal("01.07", Valor(completo, "ItemListaServico"));
            Assert.Equal("1", Valor(completo, "ResponsavelRetencao"));
            Assert.Equal("4204202", Valor(completo, "MunicipioIncidencia"));
            Assert.Equal("SC", Valor(completo, "Uf"));
            Assert.Equal("Suporte técnico em informática & redes", Valor(completo, "Discriminacao"));
            // The test fixes the order of children under Contato: Telefone, then Email.
            Assert.Equal(new[] { "Telefone", "Email" }, completo.Descendants(NFSE + "Contato").Single().Elements().Select(e => e.Name.LocalName));

            // RPS 102 comes back without ResponsavelRetencao or Endereco, and its Contato carries
            // only an Email.
            XElement soEmail = declaracao("102");
            Assert.Empty(soEmail.Descendants(NFSE + "ResponsavelRetencao"));
            Assert.Empty(soEmail.Descendants(NFSE + "Endereco"));
            Assert.Equal("maria@exemplo.com.br", soEmail.Descendants(NFSE + "Contato").Single().Elements(NFSE + "Email").Single().Value);
        }

        [Fact]
        public void ConsultarLoteRps_protocolo_conhecido_e_desconhecido()
        {
            Envia("h", null);
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = PluginTests.Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            string resposta = "";
            // The protocol in consultarlote.xml matches the lot just sent. The reply has Situacao
            // 4 and one note numbered 0000001, with an eight-digit uppercase hexadecimal
            // verification code.
            plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
            XElement lote = Xml(resposta);
            Assert.Equal("4", Valor(lote, "Situacao"));
            XElement nota = lote.Descendants(NFSE + "InfNfse").Single();
            Assert.Equal("0000001", nota.Element(NFSE + "Numero").Value);
            Assert.Matches("^[0-9A-F]{8}$", nota.Element(NFSE + "CodigoVerificacao").Value);
            Assert.Equal("101", Valor(nota.Descendants(NFSE + "IdentificacaoRps").Single(), "Numero"));

            // Protocol 99 was never issued, so the reply has Situacao 3, code E4 and a message
            // naming 99.
            envio.ConsultarLoteRpsEnvio.Protocolo = "99";
            plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
            XElement desconhecido = Xml(resposta);
            Assert.Equal("3", Valor(desconhecido, "Situacao"));
            Assert.Equal("E4", Valor(desconhecido, "Codigo"));
            Assert.Contains("99", Valor(desconhecido, "Mensagem"));
            Assert.Equal("Informe o protocolo recebido no envio do lote.", Valor(desconhecido, "Correcao"));

            // This reply comes from UmaResposta, because the local server does not produce a
            // per-RPS error list. It checks that the plug-in passes Codigo and Mensagem through.
            plugin.BeltaroConsultarLoteRps(envio, UmaResposta("ConsultarLoteRps", "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao>"
                + "<ListaMensagemRetornoLote><MensagemRetorno><IdentificacaoRps><Numero>101</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>"
                + "<Codigo>E160</Codigo><Mensagem>Alíquota do ISS inválida.</Mensagem></MensagemRetorno></ListaMensagemRetornoLote></ConsultarLoteRpsResposta>"), null, ref resposta);
            XElement comErros = Xml(resposta);
            Assert.Equal("3", Valor(comErros, "Situacao"));
            Assert.Equal("E160", Valor(comErros, "Codigo"));
            Assert.Equal("Alíquota do ISS inválida.", Valor(comErros, "Mensagem"));
        }

        [Fact]
        public void ConsultarNfseRps_rps_conhecido_e_desconhecido()
        {
            Envia("h", null);
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = PluginTests.Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            string resposta = "";
            // consultarrps.xml identifies RPS 101. Here the note number comes back as "1", not the
            // "0000001" seen in the lot query.
            plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
            XElement nota = Xml(resposta).Element(NFSE + "CompNfse");
            Assert.Equal("1", Valor(nota, "Numero"));
            Assert.Matches("^[0-9A-F]{8}$", Valor(nota, "CodigoVerificacao"));
            XElement rps = nota.Descendants(NFSE + "IdentificacaoRps").Single();
            Assert.Equal(new[] { "101", "A", "1" }, rps.Elements().Select(e => e.Value));

            // RPS 999 was never sent, so the reply is code E92 with a message naming 999.
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "999";
            plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
            XElement mensagem = Xml(resposta).Element(NFSE + "ListaMensagemRetorno").Element(NFSE + "MensagemRetorno");
            Assert.Equal("E92", Valor(mensagem, "Codigo"));
            Assert.Contains("999", Valor(mensagem, "Mensagem"));
        }

        [Fact]
        public void CancelarNfse_assinado_sem_assinatura_repetido_e_desconhecido()
        {
            Envia("h", null);
            nfsetipos.BeltaroCancelarNfseEnvio envio = PluginTests.Le<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar.xml");
            string resposta = "";
            // Cancelling without a certificate is confirmed for note 1 under the provider's CNPJ.
            // Its DataHora must be within one minute of now.
            plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
            XElement confirmacao = Xml(resposta).Descendants(NFSE + "Confirmacao").Single();
            Assert.Equal("1", Valor(confirmacao, "Numero"));
            Assert.Equal(PRESTADOR, Valor(confirmacao, "Cnpj"));
            Assert.True(DateTime.Now - DateTime.Parse(Valor(confirmacao, "DataHora")) < TimeSpan.FromMinutes(1));

            // Cancelling the same note a second time returns E79.
            plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
            Assert.Equal("E79", Valor(Xml(resposta), "Codigo"));

            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "0000002";
            // Note 0000002 is cancelled with a signed request and confirmed as number 2.
            plugin.BeltaroCancelarNfse(envio, url, Certificado(), ref resposta);
            Assert.Equal("2", Valor(Xml(resposta).Descendants(NFSE + "Confirmacao").Single(), "Numero"));

            // Note 0000009 was never issued, so the reply is E78 with its fixed correction text.
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "0000009";
            plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
            XElement mensagem = Xml(resposta).Element(NFSE + "ListaMensagemRetorno").Element(NFSE + "MensagemRetorno");
            Assert.Equal("E78", Valor(mensagem, "Codigo"));
            Assert.Equal("Informe o número de uma NFS-e emitida pelo prestador.", Valor(mensagem, "Correcao"));
        }
    }
}
