/*
 * Tests the plugins.plugin_jalvevio_fentavex plug-in on its own, without starting any server: its
 * version and URLs through IPluginSolucao, its answer to the range query, and the two conversions,
 * from the integrator's nfsetipos types to the nfse_jalvevio_fentavex types for the request and
 * back for the reply. Requests come from XML files read by Le, and service replies are written
 * inline as XML text and read by LeTexto, so each test depends only on XmlSerializer and the
 * plug-in's conversion code.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using Xunit;

namespace tests
{
    public class PluginTests
    {
        /// <summary>
        /// xUnit builds a new PluginTests for each test, so every test gets its own plug-in
        /// instance and none sees state left by another.
        /// </summary>
        private readonly plugins.plugin_jalvevio_fentavex plugin = new plugins.plugin_jalvevio_fentavex();

        /// <summary>
        /// Opens the file from the application base folder rather than the current directory, so
        /// data files such as consultarfaixa.xml must sit in the test output folder. The stream is
        /// closed once deserialization ends. A missing file, or a root element that does not match
        /// T, throws. Being internal, it can be used by other classes in the test assembly.
        /// </summary>
        internal static T Le<T>(string arquivo)
        {
            using (FileStream stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Does what Le does, but for XML held in a string. The root element name and namespace
        /// must match T's mapping, otherwise XmlSerializer throws InvalidOperationException.
        /// </summary>
        private static T LeTexto<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        [Fact]
        public void Versao_e_URLs()
        {
            // The calls go through the interface, as a host holding only an IPluginSolucao would
            // make them. The ref strings start empty, so the asserts pass only if the plug-in
            // fills them.
            IPluginSolucao solucao = plugin;
            string versao = "", producao = "", homologacao = "";
            solucao.Versao(ref versao);
            solucao.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("3", versao);
            Assert.Equal("https://www.e-nfs.com.br/e-nfs_fentavex/servlet", producao);
            Assert.Equal("https://enfs-hom.jalvevio.com.br/fentavex/servlet", homologacao);
        }

        [Fact]
        public void ConsultarNfse_faixa_responde_operacao_nao_implementada()
        {
            IPluginSolucao solucao = plugin;
            string resposta = "";
            // The expected text comes from Rotinas.OperacaoNaoImplementada with the operation
            // name, so this assert keeps passing if that wording changes. Only the name
            // ConsultarNfseFaixa is fixed here.
            solucao.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>("consultarfaixa.xml"), "http://localhost:1/servlet", null, ref resposta);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa"), resposta);
        }

        [Fact]
        public void ConverteConsultarNfseEnvio_normaliza_a_faixa_e_mantem_cpf_ou_cnpj()
        {
            nfsetipos.ConsultarNfseFaixaEnvio envio = Le<nfsetipos.BeltaroConsultarNfseEnvio>("consultarfaixa.xml").ConsultarNfseFaixaEnvio;
            nfse_jalvevio_fentavex.ConsultarNfseFaixaEnvio cnpj = plugin.ConverteConsultarNfseEnvio(envio);
            // The service types have their own ItemChoiceType, so the converter must carry the
            // choice across by name. The CNPJ digits pass through unchanged as one string.
            Assert.Equal(nfse_jalvevio_fentavex.ItemChoiceType.Cnpj, cnpj.Prestador.CpfCnpj.ItemElementName);
            Assert.Equal("11222333000181", cnpj.Prestador.CpfCnpj.Item);
            Assert.Equal("1", cnpj.Faixa.NumeroNfseInicial);
            Assert.Equal("2", cnpj.Faixa.NumeroNfseFinal);
            Assert.Equal(1, cnpj.Pagina);

            // Only the choice tag of the source is changed, while Item still holds the 14-digit
            // CNPJ. This checks that Cpf is carried across, rather than being fixed to Cnpj or
            // worked out from how many digits there are.
            envio.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cpf;
            Assert.Equal(nfse_jalvevio_fentavex.ItemChoiceType.Cpf, plugin.ConverteConsultarNfseEnvio(envio).Prestador.CpfCnpj.ItemElementName);
        }

        [Fact]
        public void ConverteConsultarNfseResposta_com_uma_nota()
        {
            // The reply holds one CompNfse with no ValoresNfse element. It puts the provider
            // address under PrestadorServico/Endereco and the service taker under TomadorServico,
            // names that differ from the nfsetipos fields EnderecoPrestadorServico and Tomador.
            // The asserts below check that the converter moves each part to its field.
            nfsetipos.ConsultarNfseFaixaResposta resposta = plugin.ConverteConsultarNfseResposta(LeTexto<nfse_jalvevio_fentavex.ConsultarNfseFaixaResposta>(
                "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse Id=\"N7\">"
                + "<Numero>7</Numero><CodigoVerificacao>AB12CD34</CodigoVerificacao><DataEmissao>2026-12-10T10:30:00</DataEmissao>"
                + "<PrestadorServico><Endereco><Endereco>Rua A</Endereco><Numero>1</Numero><CodigoMunicipio>4204202</CodigoMunicipio><Uf>SC</Uf><Cep>89800000</Cep></Endereco></PrestadorServico>"
                + "<OrgaoGerador><CodigoMunicipio>4204202</CodigoMunicipio><Uf>SC</Uf></OrgaoGerador>"
                + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>"
                + "<Rps><IdentificacaoRps><Numero>101</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2026-12-10</DataEmissao><Status>1</Status></Rps>"
                + "<Competencia>2026-12-01</Competencia>"
                + "<Servico><Valores><ValorServicos>1500.00</ValorServicos><ValorPis>5.33</ValorPis><ValorIr>12.31</ValorIr></Valores><IssRetido>2</IssRetido><ItemListaServico>01.07</ItemListaServico>"
                + "<Discriminacao>Suporte</Discriminacao><CodigoMunicipio>4204202</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>"
                + "<Prestador><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>123456</InscricaoMunicipal></Prestador>"
                + "<TomadorServico><IdentificacaoTomador><CpfCnpj><Cpf>12345678909</Cpf></CpfCnpj></IdentificacaoTomador><RazaoSocial>Maria</RazaoSocial>"
                + "<Endereco><CodigoMunicipio>4106902</CodigoMunicipio><Uf>PR</Uf><Cep>80000000</Cep></Endereco><Contato><Telefone>4933001122</Telefone><Email>maria@exemplo.com.br</Email></Contato></TomadorServico>"
                + "<OptanteSimplesNacional>1</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal>"
                + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>"));

            // Assert.Single fails unless exactly one CompNfse comes through. The cast throws if
            // Item holds the message list instead of the ListaNfse type.
            nfsetipos.tcInfNfse nota = Assert.Single(((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)resposta.Item).CompNfse).Nfse.InfNfse;
            Assert.Equal("7", nota.Numero);
            Assert.Equal("AB12CD34", nota.CodigoVerificacao);
            // The time of day in DataEmissao must survive the conversion, not only the day.
            Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), nota.DataEmissao);
            // The reply carries no ValoresNfse, so the plug-in derives this net value from the
            // declaration: 1500.00 minus the 5.33 of PIS and the 12.31 of IR gives 1482.36.
            // IssRetido is 2, and the input gives no ISS amount.
            Assert.Equal(1482.36m, nota.ValoresNfse.ValorLiquidoNfse);
            Assert.Equal("SC", nota.EnderecoPrestadorServico.Uf);
            Assert.Equal("89800000", nota.EnderecoPrestadorServico.Cep);
            Assert.Equal("SC", nota.OrgaoGerador.Uf);
            nfsetipos.tcInfDeclaracaoPrestacaoServico declaracao = nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal("101", declaracao.Rps.IdentificacaoRps.Numero);
            Assert.Equal("A", declaracao.Rps.IdentificacaoRps.Serie);
            Assert.Equal(new DateTime(2026, 12, 1), declaracao.Competencia);
            Assert.Equal(1500m, declaracao.Servico.Valores.ValorServicos);
            Assert.Equal("11222333000181", declaracao.Prestador.CpfCnpj.Item);
            // The service taker was sent with a Cpf element, so its choice tag must come out as
            // Cpf, while the provider above keeps Cnpj.
            Assert.Equal(nfsetipos.ItemChoiceType.Cpf, declaracao.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
            Assert.Equal("12345678909", declaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item);
            Assert.Equal("PR", declaracao.Tomador.Endereco.Uf);
            Assert.Equal("maria@exemplo.com.br", declaracao.Tomador.Contato.Email);
            Assert.Equal("4933001122", declaracao.Tomador.Contato.Telefone);
            Assert.Equal(1, declaracao.OptanteSimplesNacional);
        }

        [Fact]
        public void ConverteConsultarNfseResposta_com_mensagens()
        {
            // The second message has no Correcao element.
            nfsetipos.ConsultarNfseFaixaResposta resposta = plugin.ConverteConsultarNfseResposta(LeTexto<nfse_jalvevio_fentavex.ConsultarNfseFaixaResposta>(
                "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                + "<MensagemRetorno><Codigo>E1</Codigo><Mensagem>Primeira</Mensagem><Correcao>Corrija a primeira</Correcao></MensagemRetorno>"
                + "<MensagemRetorno><Codigo>E2</Codigo><Mensagem>Segunda</Mensagem></MensagemRetorno>"
                + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>"));

            nfsetipos.tcMensagemRetorno[] mensagens = ((nfsetipos.ListaMensagemRetorno)resposta.Item).MensagemRetorno;
            Assert.Equal(2, mensagens.Length);
            Assert.Equal(new[] { "E1", "Primeira", "Corrija a primeira" }, new[] { mensagens[0].Codigo, mensagens[0].Mensagem, mensagens[0].Correcao });
            // A missing Correcao stays null after conversion instead of becoming an empty string.
            Assert.Equal(new[] { "E2", "Segunda", null }, new[] { mensagens[1].Codigo, mensagens[1].Mensagem, mensagens[1].Correcao });

            // An empty ListaMensagemRetorno must still convert to a ListaMensagemRetorno. A null
            // Item would make the member access below throw, and another type would make the cast
            // throw. Its MensagemRetorno must stay null rather than become an empty array.
            resposta = plugin.ConverteConsultarNfseResposta(LeTexto<nfse_jalvevio_fentavex.ConsultarNfseFaixaResposta>(
                "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno/></ConsultarNfseFaixaResposta>"));
            Assert.Null(((nfsetipos.ListaMensagemRetorno)resposta.Item).MensagemRetorno);
        }
    }
}
