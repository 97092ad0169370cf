/*
 * Runs each command of the encadeador through Ambiente and checks the text it answers.
 * Roda(operation, envelope) returns the response. Envia() sends the sample lot, or runs the named
 * send operation, and gets a protocol, while Roda("enviar") on the raw envelope is refused. Each
 * test builds a fresh Ambiente, and state lasts only across calls on that instance: a lot sent
 * first can then be queried or cancelled, and a second send or cancel meets the first. The atraso
 * argument controls how long a sent lot stays in Situacao 2, and numeroNotaPrefeitura changes how
 * NFS-e numbers are written back.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Xunit;

namespace Encadeadores.Testes
{
    // Cada operação rodada pelo Encadeador.exe como o usuário o roda, contra o stand-in do webservice da cidade
    public class EncadeadorTestes
    {
        [Fact]
        public void VersaoEUrls()
        {
            Ambiente ambiente = new Ambiente();
            Assert.Equal("4", ambiente.Roda("versao").Trim());
            // Carriage returns are stripped so the expected text matches whatever line ending the
            // output uses.
            Assert.Equal("producao: http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl\n" +
                         "homologacao: http://homologacaocataguases.agilistecnologia.com.br/webservices/1.00/nfse.wsdl\n",
                         ambiente.Roda("urls").Replace("\r", ""));
        }

        [Fact]
        public void OperacaoDesconhecidaOuEnvelopeQueFaltaMostraOUso()
        {
            Ambiente ambiente = new Ambiente();
            // Both an unknown operation and an envelope file that does not exist surface as
            // InvalidOperationException carrying the usage text.
            Assert.StartsWith("Uso:", Assert.Throws<InvalidOperationException>(() => ambiente.Roda("emitir")).Message);
            Assert.StartsWith("Uso:", Assert.Throws<InvalidOperationException>(() => ambiente.Roda("enviar", "nao-existe.xml")).Message);
        }

        [Fact]
        public void EnviaLoteAssinado()
        {
            string resposta = new Ambiente().Envia();
            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            // A fresh Ambiente answers lot 1 with protocol 1, and the consultar-lote and cancelar
            // envelopes in the later tests depend on that protocol.
            Assert.Contains("<Protocolo>1</Protocolo>", resposta);
        }

        [Fact]
        public void LoteSemAssinaturaRecusadoPelaPrefeitura()
        {
            Ambiente ambiente = new Ambiente();
            // Roda sends the envelope as it is, unlike Envia, and the answer must carry E4 with no
            // protocol.
            string resposta = ambiente.Roda("enviar", "enviar-lote.xml");
            Assert.Contains("<Codigo>E4</Codigo>", resposta);
            Assert.DoesNotContain("<Protocolo>", resposta);
        }

        [Fact]
        public void EnvioSincronoDevolveAsNfseDoLote()
        {
            // With atraso 1500 the lot is still in processing for the first query, so the
            // synchronous send has to poll until processing ends.
            Ambiente ambiente = new Ambiente(atraso: 1500);
            string resposta = ambiente.Envia("enviar-sincrono");
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
            // Alguma consulta viu o lote ainda em processamento e as consultas pararam quando ele foi processado
            Assert.Contains("<Situacao>2</Situacao>", ambiente.Log);
            // The log must show at least two lot queries (one seeing Situacao 2, then the final
            // one) and at most nine, so polling neither stops at the first answer nor keeps going
            // after the lot is done.
            Assert.InRange(Regex.Matches(ambiente.Log, "BeltaroConsultarLoteRps").Count, 2, 9);
        }

        [Fact]
        public void EnvioSincronoRecusadoDevolveARespostaDoEnvio()
        {
            Ambiente ambiente = new Ambiente();
            Assert.Contains("<Codigo>E4</Codigo>", ambiente.Roda("enviar-sincrono", "enviar-lote.xml"));
            // A send that is refused returns its own answer and never starts polling.
            Assert.DoesNotContain("BeltaroConsultarLoteRps", ambiente.Log);
        }

        [Fact]
        public void LoteComRpsJaInformadoDevolveOErroDeCadaRps()
        {
            Ambiente ambiente = new Ambiente();
            ambiente.Envia();
            // Sending the same lot again meets RPS already registered by the first send. The lot
            // ends in Situacao 3, with an IdentificacaoRps and code E10 listed for each RPS.
            string resposta = ambiente.Envia("enviar-sincrono");
            Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetornoLote>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>2</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><Codigo>E10</Codigo>", resposta);
        }

        [Fact]
        public void ConsultaLote()
        {
            Ambiente ambiente = new Ambiente();
            ambiente.Envia();
            string resposta = ambiente.Roda("consultar-lote", "consultar-lote.xml");
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo>", resposta);
            Assert.Contains("<InfNfse><Numero>2</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>2</Numero><Serie>A</Serie><Tipo>1</Tipo>", resposta);
        }

        [Fact]
        public void ConsultaLoteComONumeroComoAPrefeituraEscreve()
        {
            // With this setting the query keeps the 15-digit padded number instead of 1.
            Ambiente ambiente = new Ambiente(numeroNotaPrefeitura: "99888777000166, 11222333000181");
            ambiente.Envia();
            Assert.Contains("<InfNfse><Numero>000000000000001</Numero>", ambiente.Roda("consultar-lote", "consultar-lote.xml"));
        }

        [Fact]
        public void ConsultaLoteDeProtocoloDesconhecido()
        {
            // Nothing was sent, so the protocol in the envelope matches no lot.
            string resposta = new Ambiente().Roda("consultar-lote", "consultar-lote.xml");
            Assert.Contains("<Situacao>3</Situacao>", resposta);
            Assert.Contains("<Codigo>E86</Codigo>", resposta);
        }

        [Fact]
        public void ConsultaLoteEmProcessamento()
        {
            // A large atraso keeps the lot in processing, so the query gets Situacao 2 with E99
            // instead of the NFS-e.
            Ambiente ambiente = new Ambiente(atraso: 60000);
            ambiente.Envia();
            string resposta = ambiente.Roda("consultar-lote", "consultar-lote.xml");
            Assert.Contains("<Situacao>2</Situacao>", resposta);
            Assert.Contains("<Codigo>E99</Codigo>", resposta);
        }

        [Fact]
        public void ConsultaNfsePorRps()
        {
            Ambiente ambiente = new Ambiente();
            ambiente.Envia();
            string resposta = ambiente.Roda("consultar-rps", "consultar-rps.xml");
            Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>1</Numero><Serie>A</Serie>", resposta);
        }

        [Fact]
        public void ConsultaNfsePorRpsNaoEncontrado()
        {
            // With no lot sent, the RPS lookup finds nothing and answers E92 in
            // ListaMensagemRetorno.
            string resposta = new Ambiente().Roda("consultar-rps", "consultar-rps.xml");
            Assert.Contains("<ListaMensagemRetorno>", resposta);
            Assert.Contains("<Codigo>E92</Codigo>", resposta);
        }

        [Fact]
        public void ConsultaNfsePorFaixaDevolveCadaNfseComOsValoresDoRps()
        {
            Ambiente ambiente = new Ambiente();
            ambiente.Envia();
            string resposta = ambiente.Roda("consultar-faixa", "consultar-faixa.xml");
            // The response is deserialized so the amounts compare as decimals and not as text
            // formatting.
            nfsetipos.ConsultarNfseFaixaResposta faixa = (nfsetipos.ConsultarNfseFaixaResposta)new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta)).Deserialize(new StringReader(resposta));
            // On success Item holds the NFS-e list, and this cast fails if the response carries
            // errors instead.
            nfsetipos.tcCompNfse[] lista = ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)faixa.Item).CompNfse;
            Assert.Equal(2, lista.Length);
            nfsetipos.tcInfNfse nfse = lista[0].Nfse.InfNfse;
            Assert.Equal("000000000000001", nfse.Numero);
            // The figures agree with one another. Base 850 is 1000 − 100 deductions − 50
            // unconditional discount. ISS 42.50 is 850 × 0.05. Net 813 is 1000 − 117 (PIS, COFINS,
            // INSS, IR, CSLL, other and ISS) − 50 − 20.
            Assert.Equal(new[] { 850.00m, 42.50m, 813.00m }, new[] { nfse.ValoresNfse.BaseCalculo, nfse.ValoresNfse.ValorIss, nfse.ValoresNfse.ValorLiquidoNfse });
            nfsetipos.tcDadosServico servico = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico;
            Assert.True(servico.ResponsavelRetencaoSpecified && servico.ResponsavelRetencao == 1);
            nfsetipos.tcValoresDeclaracaoServico valores = servico.Valores;
            Assert.Equal(new[] { 1000m, 100m, 6.50m, 30m, 11m, 15m, 10m, 2m, 42.50m, 0.05m, 50m, 20m },
                         new[] { valores.ValorServicos, valores.ValorDeducoes, valores.ValorPis, valores.ValorCofins, valores.ValorInss, valores.ValorIr,
                                 valores.ValorCsll, valores.OutrasRetencoes, valores.ValorIss, valores.Aliquota, valores.DescontoIncondicionado, valores.DescontoCondicionado });
            // O tomador do exterior, sem identificação nem CEP, e a alíquota com fração de ponto percentual
            nfsetipos.tcInfDeclaracaoPrestacaoServico exterior = lista[1].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal("Example Corp", exterior.Tomador.RazaoSocial);
            Assert.Equal("Fifth Avenue", exterior.Tomador.Endereco.Endereco);
            Assert.Equal(0.0201m, exterior.Servico.Valores.Aliquota);
        }

        [Fact]
        public void CancelaNfseUmaVezSo()
        {
            Ambiente ambiente = new Ambiente();
            ambiente.Envia();
            // The first cancel answers RetCancelamento for the padded number 1.
            string resposta = ambiente.Roda("cancelar", "cancelar.xml");
            Assert.Contains("<RetCancelamento>", resposta);
            Assert.Contains("<IdentificacaoNfse><Numero>000000000000001</Numero>", resposta);
            // Cancelling the same NFS-e again gets E79 and no RetCancelamento.
            resposta = ambiente.Roda("cancelar", "cancelar.xml");
            Assert.DoesNotContain("<RetCancelamento>", resposta);
            Assert.Contains("<Codigo>E79</Codigo>", resposta);
        }
    }
}
