// Stand-in of the integrator's library (namespace Funcoes): only the members the plug-in
// calls, written from its calls. The real library comes with the integrator.
using System;
using System.Configuration;
using System.Linq;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// The integrator's form of an NFS-e number: its digits, leading zeros removed.
        /// </summary>
        public static string retornaNumeroNfse(string numero)
        {
            return new string(numero.Where(char.IsDigit).ToArray()).TrimStart('0');
        }

        /// <summary>
        /// True when the CNPJ is listed (separated by ';') in the appSettings key that keeps the
        /// city's invoice numbers as received.
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            string lista = ConfigurationManager.AppSettings["NumeroNotaPrefeitura"] ?? "";
            return lista.Split(';').Select(c => c.Trim()).Contains(cnpj);
        }
    }
}
