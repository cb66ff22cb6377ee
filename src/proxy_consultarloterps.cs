// Client of the city's e-nfs service ConsultarLoteRps, as wsdl.exe writes it: the constructor and Execute.
namespace proxy_consultarloterps
{
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "A24_ConsultarLoteRpsSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public partial class A24_ConsultarLoteRps : SoapHttpClientProtocol
    {
        /// <summary>
        /// Only the default endpoint is set here; overwrite Url on the instance to target another
        /// address, and add client certificates through the inherited ClientCertificates.
        /// </summary>
        public A24_ConsultarLoteRps()
        {
            this.Url = "https://www.e-nfs.com.br/e-nfs_fentavex/servlet/aa24_consultarloterps";
        }

        /// <summary>
        /// The first argument becomes the SOAPAction header; Wrapped with Literal puts the two
        /// parameters inside the request element as child elements named after them.
        /// </summary>
        [SoapDocumentMethod("e-nfsaction/AA24_CONSULTARLOTERPS.Execute", RequestElementName = "A24_ConsultarLoteRps.Execute", RequestNamespace = "http://www.e-nfs.com.br", ResponseElementName = "A24_ConsultarLoteRps.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            object[] results = this.Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg });
            // results[0] is the content of Outputxml as a plain string; any XML inside it must be
            // parsed by the caller.
            return ((string)(results[0]));
        }
    }
}
