// Stand-in of the city's e-nfs SOAP service, which can't be had here: it answers the four
// operations the plug-in calls, on a localhost prefix, keeping batches and invoices in memory for
// the life of the process. Every value in a reply comes from a request or from its own state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace servidor
{
    public class Servidor
    {
        private static readonly XNamespace NFSE = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly XNamespace SERVICO = "http://www.e-nfs.com.br";
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Nota
        {
            public int Numero;
            public string CodigoVerificacao;
            public DateTime DataEmissao;
            public string Prestador;
            public string Rps;
            public XElement Declaracao;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, KeyValuePair<string, List<Nota>>> lotes = new Dictionary<string, KeyValuePair<string, List<Nota>>>();
        private readonly List<Nota> notas = new List<Nota>();
        private int ultimoProtocolo;

        public static void Main(string[] args)
        {
            Servidor servidor = new Servidor(args.Length > 0 ? args[0] : "http://localhost:8085/fentavex/servlet/");
            Console.WriteLine("servidor: ouvindo em " + servidor.listener.Prefixes.First());
            servidor.Executa();
        }

        public Servidor(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
            listener.Start();
        }

        /// <summary>
        /// Answers one request at a time until Para is called.
        /// </summary>
        public void Executa()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Responde(contexto);
            }
        }

        public void Para()
        {
            listener.Close();
        }

        private void Responde(HttpListenerContext contexto)
        {
            byte[] corpo;
            try
            {
                string caminho = contexto.Request.Url.AbsolutePath;
                string operacao = caminho.Substring(caminho.LastIndexOf('/') + 1);
                XmlDocument soap = new XmlDocument();
                soap.Load(contexto.Request.InputStream);
                XmlDocument pedido = new XmlDocument();
                pedido.LoadXml(soap.GetElementsByTagName("Nfsedadosmsg", SERVICO.NamespaceName)[0].InnerText);
                XElement dados = XElement.Parse(pedido.OuterXml);
                string nome;
                XElement resposta;
                switch (operacao)
                {
                    case "aa24_recepcionarloterps":
                        nome = "RecepcionarLoteRps";
                        resposta = RecepcionaLote(pedido, dados);
                        break;
                    case "aa24_consultarloterps":
                        nome = "ConsultarLoteRps";
                        resposta = ConsultaLote(dados);
                        break;
                    case "aa24_consultarnfseporrps":
                        nome = "ConsultarNfsePorRps";
                        resposta = ConsultaNfsePorRps(dados);
                        break;
                    case "aa24_cancelarnfse":
                        nome = "CancelarNfse";
                        resposta = CancelaNfse(pedido, dados);
                        break;
                    default:
                        throw new ArgumentException("operação desconhecida: " + operacao);
                }
                XElement envelope = new XElement(SOAP + "Envelope", new XElement(SOAP + "Body",
                    new XElement(SERVICO + ("A24_" + nome + ".ExecuteResponse"), new XElement(SERVICO + "Outputxml", resposta.ToString(SaveOptions.DisableFormatting)))));
                corpo = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
                contexto.Response.ContentType = "text/xml; charset=utf-8";
            }
            catch (Exception ex)
            {
                corpo = Encoding.UTF8.GetBytes(ex.Message);
                contexto.Response.StatusCode = 500;
            }
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }

        private XElement RecepcionaLote(XmlDocument pedido, XElement dados)
        {
            if (!AssinaturaValida(pedido))
            {
                return Mensagem("EnviarLoteRpsResposta", "E1", "Assinatura do lote inválida.", "Assine o lote com o certificado do prestador.");
            }
            XElement lote = dados.Element(NFSE + "LoteRps");
            string prestador = CpfCnpj(lote.Element(NFSE + "Prestador"));
            List<XElement> declaracoes = lote.Descendants(NFSE + "InfDeclaracaoPrestacaoServico").ToList();
            foreach (XElement declaracao in declaracoes)
            {
                string rps = ChaveRps(prestador, declaracao.Descendants(NFSE + "IdentificacaoRps").First());
                if (notas.Any(n => n.Rps == rps))
                {
                    return Mensagem("EnviarLoteRpsResposta", "E10", "RPS já informado: " + rps + ".", "Envie um RPS com número, série e tipo ainda não informados.");
                }
            }
            string protocolo = (++ultimoProtocolo).ToString();
            DateTime agora = DateTime.Now;
            List<Nota> notasLote = new List<Nota>();
            foreach (XElement declaracao in declaracoes)
            {
                Nota nota = new Nota();
                nota.Numero = notas.Count + 1;
                nota.Prestador = prestador;
                nota.Rps = ChaveRps(prestador, declaracao.Descendants(NFSE + "IdentificacaoRps").First());
                nota.CodigoVerificacao = CodigoVerificacao(nota.Rps);
                nota.DataEmissao = agora;
                nota.Declaracao = declaracao;
                notas.Add(nota);
                notasLote.Add(nota);
            }
            lotes[protocolo] = new KeyValuePair<string, List<Nota>>(prestador, notasLote);
            return new XElement(NFSE + "EnviarLoteRpsResposta",
                new XElement(NFSE + "NumeroLote", lote.Element(NFSE + "NumeroLote").Value),
                new XElement(NFSE + "DataRecebimento", agora.ToString("yyyy-MM-ddTHH:mm:ss")),
                new XElement(NFSE + "Protocolo", protocolo));
        }

        private XElement ConsultaLote(XElement dados)
        {
            string protocolo = dados.Element(NFSE + "Protocolo").Value;
            KeyValuePair<string, List<Nota>> lote;
            if (!lotes.TryGetValue(protocolo, out lote) || lote.Key != CpfCnpj(dados.Element(NFSE + "Prestador")))
            {
                return Mensagem("ConsultarLoteRpsResposta", "E4", "Lote de protocolo " + protocolo + " não encontrado para o prestador.", "Informe o protocolo recebido no envio do lote.");
            }
            return new XElement(NFSE + "ConsultarLoteRpsResposta", new XElement(NFSE + "Situacao", 4),
                new XElement(NFSE + "ListaNfse", lote.Value.Select(CompNfse)));
        }

        private XElement ConsultaNfsePorRps(XElement dados)
        {
            string rps = ChaveRps(CpfCnpj(dados.Element(NFSE + "Prestador")), dados.Element(NFSE + "IdentificacaoRps"));
            Nota nota = notas.FirstOrDefault(n => n.Rps == rps);
            if (nota == null)
            {
                return Mensagem("ConsultarNfseRpsResposta", "E92", "RPS " + rps + " não encontrado.", "Informe um RPS já convertido em NFS-e.");
            }
            return new XElement(NFSE + "ConsultarNfseRpsResposta", CompNfse(nota));
        }

        private XElement CancelaNfse(XmlDocument pedido, XElement dados)
        {
            if (!AssinaturaValida(pedido))
            {
                return Mensagem("CancelarNfseResposta", "E1", "Assinatura do pedido inválida.", "Assine o pedido com o certificado do prestador.");
            }
            XElement infPedido = dados.Descendants(NFSE + "InfPedidoCancelamento").First();
            XElement identificacao = infPedido.Element(NFSE + "IdentificacaoNfse");
            string numero = identificacao.Element(NFSE + "Numero").Value;
            string prestador = CpfCnpj(identificacao);
            Nota nota = notas.FirstOrDefault(n => n.Numero.ToString() == numero.TrimStart('0') && n.Prestador == prestador);
            if (nota == null)
            {
                return Mensagem("CancelarNfseResposta", "E78", "NFS-e " + numero + " não encontrada para o prestador.", "Informe o número de uma NFS-e emitida pelo prestador.");
            }
            if (nota.Cancelada)
            {
                return Mensagem("CancelarNfseResposta", "E79", "NFS-e " + numero + " já está cancelada.", "Não envie de novo o cancelamento desta NFS-e.");
            }
            nota.Cancelada = true;
            return new XElement(NFSE + "CancelarNfseResposta", new XElement(NFSE + "RetCancelamento",
                new XElement(NFSE + "NfseCancelamento", new XElement(NFSE + "Confirmacao",
                    new XElement(NFSE + "Pedido", infPedido),
                    new XElement(NFSE + "DataHora", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"))))));
        }

        private static XElement CompNfse(Nota nota)
        {
            return new XElement(NFSE + "CompNfse", new XElement(NFSE + "Nfse", new XElement(NFSE + "InfNfse",
                new XElement(NFSE + "Numero", nota.Numero.ToString("D7")),
                new XElement(NFSE + "CodigoVerificacao", nota.CodigoVerificacao),
                new XElement(NFSE + "DataEmissao", nota.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss")),
                new XElement(NFSE + "DeclaracaoPrestacaoServico", nota.Declaracao))));
        }

        private static XElement Mensagem(string raiz, string codigo, string mensagem, string correcao)
        {
            return new XElement(NFSE + raiz, new XElement(NFSE + "ListaMensagemRetorno", new XElement(NFSE + "MensagemRetorno",
                new XElement(NFSE + "Codigo", codigo), new XElement(NFSE + "Mensagem", mensagem), new XElement(NFSE + "Correcao", correcao))));
        }

        private static bool AssinaturaValida(XmlDocument pedido)
        {
            foreach (XmlElement assinatura in pedido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml signedXml = new SignedXml(pedido);
                signedXml.LoadXml(assinatura);
                if (!signedXml.CheckSignature()) return false;
            }
            return true;
        }

        private static string CpfCnpj(XElement pai)
        {
            return pai.Element(NFSE + "CpfCnpj").Elements().First().Value;
        }

        private static string ChaveRps(string prestador, XElement identificacaoRps)
        {
            return prestador + "/" + string.Join("/", identificacaoRps.Elements().Select(e => e.Value));
        }

        private static string CodigoVerificacao(string rps)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(rps))).Replace("-", "").Substring(0, 8);
            }
        }
    }
}
