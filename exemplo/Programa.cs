// The host's part: does what the integrator does with this plug-in and no more. It loads
// plugin_jalvevio_fentavex.dll from its own folder, creates the class that implements
// IPluginSolucao, reads the request file into the integrator's type, calls the operation and
// prints the reply.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace exemplo
{
    public static class Programa
    {
        public static int Main(string[] args)
        {
            // Resolves the plug-in against the program's own folder rather than the working
            // directory; a missing or unloadable file throws here, before any argument is checked.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_jalvevio_fentavex.dll"));
            // Takes the first type in the assembly that can be assigned to IPluginSolucao; First
            // throws when none exists, and CreateInstance needs a public parameterless
            // constructor.
            IPluginSolucao plugin = (IPluginSolucao)Activator.CreateInstance(assembly.GetTypes().First(t => typeof(IPluginSolucao).IsAssignableFrom(t)));
            // Null when the appSettings key is absent; it is passed on unchanged to every file
            // operation.
            string url = ConfigurationManager.AppSettings["UrlServico"];
            // A certificate is built only with four or more arguments (pfx path in args[2],
            // password in args[3]); with fewer, the operations receive null.
            X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[2], args[3]) : null;
            string resposta = "";
            // No arguments map to the empty string, which reaches the usage message and exit code
            // 1.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "versao":
                    plugin.Versao(ref resposta);
                    break;
                case "urls":
                    string homologacao = "";
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    // Folds the two ref outputs into one two-line reply.
                    resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                    break;
                case "enviar":
                    // Only the file operations read args[1], so "enviar" without a file name
                    // throws IndexOutOfRangeException.
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultarlote":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultarrps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultarfaixa":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("uso: exemplo.exe versao | urls | enviar|consultarlote|consultarrps|consultarfaixa|cancelar <arquivo> [certificado.pfx senha]");
                    return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Reads the whole file with an XmlSerializer for T; the root element must match T's
        /// XmlRoot or Deserialize throws, and using closes the file in either case.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (FileStream stream = File.OpenRead(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
