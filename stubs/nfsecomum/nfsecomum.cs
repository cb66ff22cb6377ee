// Stand-in of the integrator's library (namespace nfsecomum): only the members the plug-in
// calls, written from its calls. The real library comes with the integrator.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    /// <summary>
    /// The operations the integrator calls on a city plug-in.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        private static readonly object trava = new object();

        /// <summary>
        /// Appends the line, with date and time, to the integrator's log file in the working
        /// directory.
        /// </summary>
        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText("nfsecomum.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
            }
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs the element named tag (enveloped signature, C14N, RSA with the certificate's
        /// private key, X509Data in KeyInfo), referenced as "#" + the value of its idAttribute.
        /// The Signature goes into the element named tagPai when one is given, otherwise right
        /// after the signed element.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string idAttribute, string tagPai, ref XmlDocument doc)
        {
            XmlElement elemento = (XmlElement)doc.GetElementsByTagName(tag)[0];
            SignedXml assinatura = new SignedXml(doc);
            assinatura.SigningKey = certificado.PrivateKey;
            Reference referencia = new Reference("#" + elemento.GetAttribute(idAttribute));
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.KeyInfo = keyInfo;
            assinatura.ComputeSignature();
            XmlElement xmlAssinatura = (XmlElement)doc.ImportNode(assinatura.GetXml(), true);
            if (tagPai == null)
            {
                elemento.ParentNode.InsertAfter(xmlAssinatura, elemento);
            }
            else
            {
                doc.GetElementsByTagName(tagPai)[0].AppendChild(xmlAssinatura);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates the document against the schema file found beside the running program, and
        /// throws with the validator's message when it is invalid.
        /// </summary>
        public static void ValidaXML(string ns, string arquivo, XmlDocument doc)
        {
            doc.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo));
            doc.Validate(null);
        }
    }

    public static class Rotinas
    {
        /// <summary>
        /// The integrator's standard reply for an operation that a city does not offer.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>"
                + "<Codigo>NI_" + operacao + "</Codigo>"
                + "<Mensagem>Operação " + operacao + " não implementada para este município.</Mensagem>"
                + "<Correcao>Não utilize a operação " + operacao + " para este município.</Correcao>"
                + "</MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
