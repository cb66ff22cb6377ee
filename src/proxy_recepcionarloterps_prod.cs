// Client of the city's e-nfs service RecepcionarLoteRps (production), as wsdl.exe writes it: the constructor and Execute.
namespace proxy_recepcionarloterps_prod
{
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "A24_RecepcionarLoteRpsSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public partial class A24_RecepcionarLoteRps : SoapHttpClientProtocol
    {
        /// <summary>
        /// Matches the client in proxy_recepcionarloterps_hom in binding, action and parameters;
        /// only this default Url differs, so callers pick the target by namespace or by overwriting
        /// Url.
        /// </summary>
        public A24_RecepcionarLoteRps()
        {
            this.Url = "https://www.e-nfs.com.br/e-nfs_fentavex/servlet/aa24_recepcionarloterps";
        }

        /// <summary>
        /// The SOAPAction and the element names here must match the service contract; Invoke finds
        /// them through the method name Execute.
        /// </summary>
        [SoapDocumentMethod("e-nfsaction/AA24_RECEPCIONARLOTERPS.Execute", RequestElementName = "A24_RecepcionarLoteRps.Execute", RequestNamespace = "http://www.e-nfs.com.br", ResponseElementName = "A24_RecepcionarLoteRps.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            // Synchronous: blocks for the reply and returns the Outputxml text; an error reply
            // from the service surfaces as SoapException.
            object[] results = this.Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg });
            return ((string)(results[0]));
        }
    }
}
