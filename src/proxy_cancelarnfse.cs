// Client of the city's e-nfs service CancelarNfse, as wsdl.exe writes it: the constructor and Execute.
namespace proxy_cancelarnfse
{
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "A24_CancelarNfseSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public partial class A24_CancelarNfse : SoapHttpClientProtocol
    {
        /// <summary>
        /// Sets only the default endpoint; SoapHttpClientProtocol supplies the rest, so a different
        /// Url, timeout or client certificate is set on the instance before Execute.
        /// </summary>
        public A24_CancelarNfse()
        {
            this.Url = "https://www.e-nfs.com.br/e-nfs_fentavex/servlet/aa24_cancelarnfse";
        }

        /// <summary>
        /// Wrapped document/literal call: both strings travel as Nfsecabecmsg and Nfsedadosmsg
        /// children of the request element, and the reply's Outputxml child is returned.
        /// </summary>
        [SoapDocumentMethod("e-nfsaction/AA24_CANCELARNFSE.Execute", RequestElementName = "A24_CancelarNfse.Execute", RequestNamespace = "http://www.e-nfs.com.br", ResponseElementName = "A24_CancelarNfse.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            // Invoke looks up this method by the name "Execute" to read its attributes, so the
            // string must match the method name.
            object[] results = this.Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg });
            return ((string)(results[0]));
        }
    }
}
