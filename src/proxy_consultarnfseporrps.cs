// Client of the city's e-nfs service ConsultarNfsePorRps, as wsdl.exe writes it: the constructor and Execute.
namespace proxy_consultarnfseporrps
{
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "A24_ConsultarNfsePorRpsSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public partial class A24_ConsultarNfsePorRps : SoapHttpClientProtocol
    {
        /// <summary>
        /// Default endpoint only; timeouts, proxy and certificates come from the inherited
        /// SoapHttpClientProtocol members and are set per instance.
        /// </summary>
        public A24_ConsultarNfsePorRps()
        {
            this.Url = "https://www.e-nfs.com.br/e-nfs_fentavex/servlet/aa24_consultarnfseporrps";
        }

        /// <summary>
        /// Request and response element names come from this attribute, not from the class or
        /// method name, so they must match the service's messages exactly.
        /// </summary>
        [SoapDocumentMethod("e-nfsaction/AA24_CONSULTARNFSEPORRPS.Execute", RequestElementName = "A24_ConsultarNfsePorRps.Execute", RequestNamespace = "http://www.e-nfs.com.br", ResponseElementName = "A24_ConsultarNfsePorRps.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            // Invoke is synchronous: it sends both strings, blocks for the reply, and throws
            // SoapException when the service answers with a SOAP fault message.
            object[] results = this.Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg });
            return ((string)(results[0]));
        }
    }
}
