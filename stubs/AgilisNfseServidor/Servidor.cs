// Stand-in do webservice de NFS-e da Agilis para Cataguases-MG (que daqui não se alcança), escrito a partir do
// que o plugin_agilis_cataguases envia e lê: recebe o SOAP 1.1 do plugin, guarda lotes e NFS-e em memória e
// responde em XML ABRASF 2.02 dentro do envelope SOAP que o plugin retira. Só as operações e os campos que o
// plugin usa. Uso: AgilisNfseServidor.exe [porta] [atraso-ms]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace AgilisNfseServidor
{
    public class Servidor
    {
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

        private class Lote
        {
            public string Protocolo;
            public string CpfCnpj;
            public DateTime Recebido;
            public List<XmlElement> Declaracoes = new List<XmlElement>();
            public List<Nota> Notas;
            public string Erros;
        }

        private class Nota
        {
            public long Numero;
            public string CpfCnpj;
            public string InscricaoMunicipal;
            public string Rps;
            public string CompNfse;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly int atraso;
        /// <summary>
        /// Lots and NFS-e exist only in these lists for as long as the process runs, so a restart
        /// forgets every protocol and NFS-e, whereas the city's service keeps the NFS-e it issues.
        /// </summary>
        private readonly List<Lote> lotes = new List<Lote>();
        private readonly List<Nota> notas = new List<Nota>();

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8080;
            new Servidor(porta, args.Length > 1 ? int.Parse(args[1]) : 0);
            Console.WriteLine("Webservice de NFS-e (stand-in da Agilis/Cataguases) em http://localhost:" + porta + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public Servidor(int porta, int atraso)
        {
            this.atraso = atraso;
            listener.Prefixes.Add("http://localhost:" + porta + "/");
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto = listener.GetContext();
                string resposta;
                try
                {
                    XmlDocument soap = new XmlDocument();
                    soap.Load(new StreamReader(contexto.Request.InputStream, Encoding.UTF8));
                    XmlNode pedido = soap.GetElementsByTagName("nfseDadosMsg")[0].ParentNode;
                    string operacao = pedido.LocalName.Replace("Request", "");
                    XmlDocument dados = new XmlDocument();
                    dados.PreserveWhitespace = true;
                    dados.LoadXml(pedido.LastChild.InnerText);
                    string saida = Responde(operacao, dados).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                               "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl\">" +
                               "<SOAP-ENV:Body><ns1:" + operacao + "Response><outputXML>" + saida + "</outputXML></ns1:" + operacao + "Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                }
                catch (Exception e)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = e.Message;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.ContentType = "text/xml; charset=UTF-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(string operacao, XmlDocument dados)
        {
            foreach (Lote lote in lotes)
            {
                if (lote.Notas == null && DateTime.Now >= lote.Recebido.AddMilliseconds(atraso))
                    Processa(lote);
            }

            string cpfCnpj = Texto(dados, "CpfCnpj");
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    return RecepcionaLote(dados, cpfCnpj);
                case "ConsultarLoteRps":
                    string protocolo = Texto(dados, "Protocolo");
                    Lote consultado = lotes.Find(l => l.Protocolo == protocolo && l.CpfCnpj == cpfCnpj);
                    if (consultado == null)
                        return Erro("ConsultarLoteRpsResposta", "E86", "Número do protocolo não encontrado para este prestador", null);
                    if (consultado.Notas == null)
                        return "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>2</Situacao></ConsultarLoteRpsResposta>";
                    if (consultado.Erros != null)
                        return "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>3</Situacao><ListaMensagemRetornoLote>" + consultado.Erros + "</ListaMensagemRetornoLote></ConsultarLoteRpsResposta>";
                    return "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>4</Situacao>" + ListaNfse(consultado.Notas) + "</ConsultarLoteRpsResposta>";
                case "ConsultarNfsePorRps":
                    string rps = Rps(dados);
                    Nota nota = notas.Find(n => n.Rps == rps && n.CpfCnpj == cpfCnpj);
                    if (nota == null)
                        return Erro("ConsultarNfseRpsResposta", "E92", "RPS não encontrado ou ainda não convertido em NFS-e", "Confira número, série e tipo do RPS");
                    return "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\">" + nota.CompNfse + "</ConsultarNfseRpsResposta>";
                case "ConsultarNfsePorFaixa":
                    long inicial = long.Parse(Texto(dados, "NumeroNfseInicial"));
                    string numeroFinal = Texto(dados, "NumeroNfseFinal");
                    long final = numeroFinal == null ? inicial : long.Parse(numeroFinal);
                    string pagina = Texto(dados, "Pagina");
                    List<Nota> faixa = notas.FindAll(n => n.CpfCnpj == cpfCnpj && n.Numero >= inicial && n.Numero <= final);
                    int inicio = ((pagina == null ? 1 : int.Parse(pagina)) - 1) * 50;
                    if (faixa.Count <= inicio)
                        return Erro("ConsultarNfseFaixaResposta", "E78", "Nenhuma NFS-e do prestador na faixa informada", "Confira a faixa e a página");
                    return "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\">" + ListaNfse(faixa.GetRange(inicio, Math.Min(50, faixa.Count - inicio))) + "</ConsultarNfseFaixaResposta>";
                case "CancelarNfse":
                    long numero = long.Parse(Texto(dados, "Numero"));
                    Nota cancelada = notas.Find(n => n.Numero == numero && n.CpfCnpj == cpfCnpj);
                    if (cancelada == null)
                        return Erro("CancelarNfseResposta", "E78", "NFS-e não encontrada para este prestador", "Confira o número da NFS-e e o CNPJ");
                    if (cancelada.Cancelada)
                        return Erro("CancelarNfseResposta", "E79", "NFS-e já está cancelada", null);
                    cancelada.Cancelada = true;
                    return "<CancelarNfseResposta xmlns=\"" + NAMESPACE + "\"><RetCancelamento><NfseCancelamento versao=\"2.02\"><Confirmacao><Pedido>" +
                           "<InfPedidoCancelamento><IdentificacaoNfse><Numero>" + cancelada.Numero.ToString("D15") + "</Numero>" +
                           "<CpfCnpj><Cnpj>" + cancelada.CpfCnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + cancelada.InscricaoMunicipal + "</InscricaoMunicipal>" +
                           "<CodigoMunicipio>" + Texto(dados, "CodigoMunicipio") + "</CodigoMunicipio></IdentificacaoNfse>" +
                           "<CodigoCancelamento>" + Texto(dados, "CodigoCancelamento") + "</CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
                           "<DataHora>" + DateTime.Now.ToString("s") + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
            }
            throw new InvalidOperationException("Operação desconhecida: " + operacao);
        }

        private string RecepcionaLote(XmlDocument dados, string cpfCnpj)
        {
            XmlElement loteRps = (XmlElement)dados.GetElementsByTagName("LoteRps", "*")[0];
            XmlNode assinaturaLote = loteRps.NextSibling;
            if (assinaturaLote == null || assinaturaLote.LocalName != "Signature")
                return Erro("EnviarLoteRpsResposta", "E4", "Lote sem assinatura", "Assine o LoteRps com o certificado do prestador");
            // Only the signatures (checked against the key each one carries) and QuantidadeRps are
            // verified here. An ABRASF service also validates the message against the nfse.xsd
            // schema and rejects it when it does not conform.
            foreach (XmlElement assinatura in dados.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml signedXml = new SignedXml(dados);
                signedXml.LoadXml(assinatura);
                if (!signedXml.CheckSignature())
                    return Erro("EnviarLoteRpsResposta", "E4", "Assinatura inválida", "Assine de novo o lote e cada RPS");
            }

            Lote lote = new Lote();
            foreach (XmlElement declaracao in dados.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*"))
                lote.Declaracoes.Add(declaracao);
            if (Texto(loteRps, "QuantidadeRps") != lote.Declaracoes.Count.ToString())
                return Erro("EnviarLoteRpsResposta", "E69", "QuantidadeRps difere do número de RPS do lote", "Informe em QuantidadeRps quantos RPS o lote leva");

            lote.Protocolo = (lotes.Count + 1).ToString();
            lote.CpfCnpj = cpfCnpj;
            lote.Recebido = DateTime.Now;
            lotes.Add(lote);
            return "<EnviarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><NumeroLote>" + Texto(loteRps, "NumeroLote") + "</NumeroLote>" +
                   "<DataRecebimento>" + lote.Recebido.ToString("s") + "</DataRecebimento><Protocolo>" + lote.Protocolo + "</Protocolo></EnviarLoteRpsResposta>";
        }

        // Cada RPS do lote vira uma NFS-e com o próximo número; um RPS que já virou NFS-e recusa o lote todo (E10)
        private void Processa(Lote lote)
        {
            lote.Notas = new List<Nota>();
            foreach (XmlElement declaracao in lote.Declaracoes)
            {
                string rps = Rps(declaracao);
                if (notas.Exists(n => n.Rps == rps && n.CpfCnpj == lote.CpfCnpj))
                    lote.Erros += "<MensagemRetornoLote><IdentificacaoRps><Numero>" + Texto(declaracao, "Numero") + "</Numero><Serie>" + Texto(declaracao, "Serie") +
                                  "</Serie><Tipo>" + Texto(declaracao, "Tipo") + "</Tipo></IdentificacaoRps><Codigo>E10</Codigo><Mensagem>RPS já informado</Mensagem></MensagemRetornoLote>";
            }
            if (lote.Erros != null)
                return;
            foreach (XmlElement declaracao in lote.Declaracoes)
            {
                decimal servicos = Valor(declaracao, "ValorServicos");
                decimal baseCalculo = servicos - Valor(declaracao, "ValorDeducoes") - Valor(declaracao, "DescontoIncondicionado");
                decimal aliquota = Valor(declaracao, "Aliquota");
                decimal iss = Math.Round(baseCalculo * aliquota, 2);
                decimal liquido = servicos - Valor(declaracao, "ValorPis") - Valor(declaracao, "ValorCofins") - Valor(declaracao, "ValorInss") -
                                  Valor(declaracao, "ValorIr") - Valor(declaracao, "ValorCsll") - Valor(declaracao, "OutrasRetencoes") -
                                  (Texto(declaracao, "IssRetido") == "1" ? iss : 0) -
                                  Valor(declaracao, "DescontoIncondicionado") - Valor(declaracao, "DescontoCondicionado");

                Nota nota = new Nota();
                nota.Numero = notas.Count + 1;
                nota.CpfCnpj = lote.CpfCnpj;
                XmlNode prestador = declaracao.SelectSingleNode("*[local-name()='Prestador']");
                nota.InscricaoMunicipal = Texto(prestador, "InscricaoMunicipal");
                nota.Rps = Rps(declaracao);
                nota.CompNfse = "<CompNfse><Nfse versao=\"2.02\"><InfNfse Id=\"nfse" + nota.Numero + "\"><Numero>" + nota.Numero.ToString("D15") + "</Numero>" +
                                "<CodigoVerificacao>" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper() + "</CodigoVerificacao>" +
                                "<DataEmissao>" + DateTime.Now.ToString("s") + "</DataEmissao><ValoresNfse>" +
                                "<BaseCalculo>" + Formata(baseCalculo) + "</BaseCalculo><Aliquota>" + aliquota.ToString(CultureInfo.InvariantCulture) + "</Aliquota>" +
                                "<ValorIss>" + Formata(iss) + "</ValorIss><ValorLiquidoNfse>" + Formata(liquido) + "</ValorLiquidoNfse></ValoresNfse>" +
                                "<PrestadorServico><IdentificacaoPrestador>" + prestador.InnerXml + "</IdentificacaoPrestador></PrestadorServico>" +
                                "<OrgaoGerador><CodigoMunicipio>3115300</CodigoMunicipio><Uf>MG</Uf></OrgaoGerador>" +
                                "<DeclaracaoPrestacaoServico>" + declaracao.OuterXml + "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
                notas.Add(nota);
                lote.Notas.Add(nota);
            }
        }

        private static string ListaNfse(List<Nota> lista)
        {
            StringBuilder xml = new StringBuilder("<ListaNfse>");
            foreach (Nota nota in lista)
                xml.Append(nota.CompNfse);
            return xml.Append("</ListaNfse>").ToString();
        }

        private static string Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return "<" + raiz + " xmlns=\"" + NAMESPACE + "\">" + (raiz == "ConsultarLoteRpsResposta" ? "<Situacao>1</Situacao>" : "") +
                   "<ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem>" +
                   (correcao == null ? "" : "<Correcao>" + correcao + "</Correcao>") + "</MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }

        private static string Texto(XmlNode no, string nome)
        {
            XmlNode achado = no.SelectSingleNode(".//*[local-name()='" + nome + "']");
            return achado == null ? null : achado.InnerText.Trim();
        }

        // Número/série/tipo do RPS, a chave com que o stand-in acha a NFS-e de um RPS
        private static string Rps(XmlNode no)
        {
            return Texto(no, "Numero") + "/" + Texto(no, "Serie") + "/" + Texto(no, "Tipo");
        }

        private static decimal Valor(XmlNode no, string nome)
        {
            string texto = Texto(no, nome);
            return texto == null ? 0 : decimal.Parse(texto, CultureInfo.InvariantCulture);
        }

        private static string Formata(decimal valor)
        {
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
