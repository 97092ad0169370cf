/*
 * Adapts the program's generic NFS-e request and response objects (nfsetipos) to the municipal web
 * service whose addresses RetornaURLs returns, with one public method per operation: sending an
 * RPS lot, polling a lot, querying by RPS, querying a number range and cancelling. Each operation
 * takes the same path: a Converte method copies the generic request into the service's own
 * classes, XmlSerializer turns it into XML, Transmite wraps it in a SOAP envelope and posts it,
 * and the returned text loses its envelope through exact string replacement. The result reaches
 * the caller as an XML string in the ref parameter resposta. It is built either by deserializing
 * and converting back to nfsetipos types or by hand from selected elements. The only state kept
 * between calls is the protocolo field, which the lot-send path fills and the synchronous send
 * reads.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using nfse_agilis_cataguases;
using nfsecomum;
using Funcoes;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao. Each instance holds the protocolo field, so one instance carries
    /// the lot protocol from the send to the polling that follows it inside
    /// BeltaroEnviarLoteRpsSincrono.
    /// </summary>
    public class plugin_agilis_cataguases : IPluginSolucao
    {
        /// <summary>
        /// Value handed back by Versao; VERSAO below is only written into the log line at the start
        /// of each operation.
        /// </summary>
        private const string VERSAONOVA = "4";
        private const string VERSAO = "v4 26/02/2021";
        /// <summary>
        /// Sent verbatim inside a CDATA section as nfseCabecMsg of every request built in
        /// Transmite, so every operation declares data version 2.02 whichever URL is used.
        /// </summary>
        private const string CABECALHO = "<cabecalho versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>";
        private const string NAMESPACE = "http:/www.abrasf.org.br/nfse.xsd";

        /// <summary>
        /// Protocol of the last lot the service answered with a Protocolo item. It is assigned only
        /// in ConverteEnviarLoteRpsResposta and cleared to null by BeltaroEnviarLoteRpsSincrono
        /// before it sends; later sends on the same instance overwrite it.
        /// </summary>
        private string protocolo;

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both addresses use plain http, so Transmite attaches neither the client certificate nor
        /// ValidaCertificado for them; that happens only when a caller passes a URL beginning with
        /// https.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl";
            homologacao = "http://homologacaocataguases.agilistecnologia.com.br/webservices/1.00/nfse.wsdl";
        }

        /// <summary>
        /// Installed per request by Transmite for https URLs. It logs the server certificate's name
        /// and accepts the connection only when the platform reported no SSL policy errors, so an
        /// expired, mismatched or untrusted server certificate makes the request fail with an
        /// exception.
        /// </summary>
        private static bool ValidaCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends one RPS lot: converts the generic envelope, serializes it, signs it when a
        /// certificate is given, posts it as RecepcionarLoteRps and returns the answer
        /// re-serialized as nfsetipos.EnviarLoteRpsResposta. Converting the answer also stores any
        /// returned protocol in protocolo. Nothing is caught here, so a failed request, an
        /// unparsable answer or one that does not fit EnviarLoteRpsResposta propagates to the
        /// caller and resposta keeps its old value.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_agilis_cataguases BeltaroEnviarLoteRps " + VERSAO);

            EnviarLoteRpsEnvio env = ConverteEnviarLoteRpsEnvio(envio);

            // 512000 is only the initial capacity; the stream grows if the serialized lot is
            // larger, and stream.Length reports the bytes actually written, which is what the byte
            // array is sized to.
            Stream stream = new MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            xs.Serialize(stream, env);
            // Rewinds before reading: after Serialize the position sits at the end, and reading
            // from there would return no bytes.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string xml = Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument xmlDoc = new XmlDocument();
            // The XML is loaded into a DOM because the signer works on an XmlDocument passed by
            // reference; the text that is sent is read back from OuterXml after signing.
            xmlDoc.LoadXml(xml);

            // Without a certificate the lot is sent unsigned and the same XML goes to Transmite.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());

                // Each Rps is signed before LoteRps, so the lot signature is computed over a
                // document that already contains the RPS signatures; swapping the two calls
                // changes what the lot signature is taken over.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmlDoc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlDoc);
            }

            xml = xmlDoc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + xml);

            // The operation name selects both the request element and the SOAPAction header built
            // in Transmite.
            string ret = Transmite(url, certificado, "RecepcionarLoteRps", xml);

            // The service returns its payload escaped inside outputXML; turning &lt; and &gt; back
            // into brackets makes it markup again. The following Replace calls drop the XML
            // declaration and the SOAP wrapper tags by exact text, so a difference in prefixes,
            // namespace declarations or spacing from these strings leaves the wrapper in place and
            // the deserialization below fails.
            ret = ret.Replace("&lt;", "<").Replace("&gt;", ">");
            ret = ret.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
            ret = ret.Replace("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl\">", "");
            ret = ret.Replace("<SOAP-ENV:Body>", "");
            ret = ret.Replace("<ns1:RecepcionarLoteRpsResponse>", "");
            ret = ret.Replace("<outputXML>", "");
            ret = ret.Replace("</outputXML>", "");
            ret = ret.Replace("</ns1:RecepcionarLoteRpsResponse>", "");
            ret = ret.Replace("</SOAP-ENV:Body>", "");
            ret = ret.Replace("</SOAP-ENV:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + ret);

            // The cleaned text is deserialized into the service's EnviarLoteRpsResposta; its root
            // element and namespace must match that class's serialization attributes, otherwise
            // Deserialize throws InvalidOperationException.
            stream = new MemoryStream(512000);
            bytes = Encoding.UTF8.GetBytes(ret);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, SeekOrigin.Begin);
            xs = new XmlSerializer(typeof(EnviarLoteRpsResposta));
            EnviarLoteRpsResposta r = (EnviarLoteRpsResposta)xs.Deserialize(stream);
            // Besides mapping the items, this conversion assigns protocolo when a Protocolo item
            // is present.
            nfsetipos.EnviarLoteRpsResposta ri = ConverteEnviarLoteRpsResposta(r);

            // A new stream is used because the previous one still holds the answer text from its
            // start.
            stream = new MemoryStream(512000);
            xs = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            xs.Serialize(stream, ri);
            stream.Seek(0, SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Sends a lot and then polls it with the same url and certificate. protocolo is cleared
        /// first so a value left by an earlier call cannot be taken for this lot's; when the send
        /// yields no protocol, resposta keeps the send answer. Otherwise each attempt waits
        /// intervalo milliseconds, then queries, and polling stops at the first answer without
        /// &lt;Situacao&gt;2&lt;/Situacao&gt;. With tentativas 3 and intervalo 2000, at most three
        /// queries run, the first after two seconds, and if all show 2 the third answer is
        /// returned. tentativas of zero or less returns the send answer.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                                int tentativas, int intervalo, ref string resposta)
        {
            protocolo = null;
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            if (protocolo == null)
                return;

            // The query identifies the provider by the lot's own CpfCnpj and InscricaoMunicipal,
            // so those fields of envio must be filled even though the protocol is what selects the
            // lot.
            nfsetipos.BeltaroConsultarLoteRpsEnvio consulta = new nfsetipos.BeltaroConsultarLoteRpsEnvio();
            consulta.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
            consulta.ConsultarLoteRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj;
            consulta.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            for (int i = 0; i < tentativas; i++)
            {
                System.Threading.Thread.Sleep(intervalo);
                BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);
                // A plain substring test on the XML built by BeltaroConsultarLoteRps, which writes
                // Situacao 2 only when the answer had no messages at all, together with the E99
                // processing message.
                if (!resposta.Contains("<Situacao>2</Situacao>"))
                    break;
            }
        }

        /// <summary>
        /// Queries a lot by protocol through ConsultarLoteRps and rewrites the answer into a
        /// ConsultarLoteRpsResposta built by string concatenation, not by serialization. A lot with
        /// issued notes gets Situacao 4 and one CompNfse per note, a lot with errors gets Situacao
        /// 3, and an answer with neither notes nor messages gets Situacao 2. Failures in Transmite
        /// propagate, but everything from parsing onward sits in the try, so a parse error or a
        /// missing element becomes an E97 answer rather than an exception.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_agilis_cataguases BeltaroConsultarLoteRps " + VERSAO);

            ConsultarLoteRpsEnvio env = ConverteConsultarLoteRpsEnvio(envio);

            // Same serialize, rewind and read sequence as in BeltaroEnviarLoteRps; this request is
            // not signed even when a certificate is passed.
            Stream stream = new MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
            xs.Serialize(stream, env);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            string ret = Transmite(url, certificado, "ConsultarLoteRps", xml);

            ret = ret.Replace("&lt;", "<").Replace("&gt;", ">");
            ret = ret.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
            ret = ret.Replace("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl\">", "");
            ret = ret.Replace("<SOAP-ENV:Body>", "");
            ret = ret.Replace("<ns1:ConsultarLoteRpsResponse>", "");
            ret = ret.Replace("<outputXML>", "");
            ret = ret.Replace("</outputXML>", "");
            ret = ret.Replace("</ns1:ConsultarLoteRpsResponse>", "");
            ret = ret.Replace("</SOAP-ENV:Body>", "");
            ret = ret.Replace("</SOAP-ENV:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + ret);

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the answer are not
                // fetched while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(ret);
                // Searches by qualified name anywhere in the document; a single CodigoVerificacao
                // anywhere is the only test for the success branch.
                XmlNodeList listaElementosCodigoVerificacao = xmlDoc.GetElementsByTagName("CodigoVerificacao");

                if (listaElementosCodigoVerificacao != null && listaElementosCodigoVerificacao.Count > 0)
                {
                    // The root is opened here with Situacao 4 and ListaNfse, filled in the loop
                    // and closed after it, so the loop must not leave early without the closing
                    // text being appended.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" " +
                                    "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                    "xsi:schemaLocation=\"nfse.xsd\"><Situacao>4</Situacao><ListaNfse>\n";
                    // Each CompNfse is read through its own descendants, in document order: Numero
                    // index 0 is written as the note number and index 1 as the RPS number. An
                    // index past the end of a list yields null, and reading InnerText on it throws
                    // into the catch below, so every CompNfse needs two Numero plus Serie, Tipo,
                    // DataEmissao and CodigoVerificacao.
                    foreach (XmlElement compNfse in xmlDoc.GetElementsByTagName("CompNfse"))
                    {
                        XmlNodeList listaElementosNumeroNfse = compNfse.GetElementsByTagName("Numero");
                        XmlNodeList listaElementosDataEmissaoNfse = compNfse.GetElementsByTagName("DataEmissao");
                        listaElementosCodigoVerificacao = compNfse.GetElementsByTagName("CodigoVerificacao");
                        XmlNodeList listaElementosSerie = compNfse.GetElementsByTagName("Serie");
                        XmlNodeList listaElementosTipo = compNfse.GetElementsByTagName("Tipo");
                        string numeroNota = listaElementosNumeroNfse[0].InnerText;
                        // The note number passes through FunGenericas.retornaNumeroNfse unless
                        // FunGenericas.CarregaParamNumeroNotaPrefeitura returns true for the
                        // provider's CPF/CNPJ, in which case it is written exactly as the service
                        // returned it.
                        if (!FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item))
                        {
                            numeroNota = FunGenericas.retornaNumeroNfse(numeroNota);
                        }

                        // The first DataEmissao inside the CompNfse fills three places: the note's
                        // emission date, the RPS emission date and Competencia. Status is written
                        // as 0 in this branch whatever the service sent.
                        resposta = resposta +
                                    "<CompNfse><Nfse><InfNfse><Numero>" + numeroNota + "</Numero><CodigoVerificacao>" + 
                                    listaElementosCodigoVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + 
                                    listaElementosDataEmissaoNfse[0].InnerText + 
                                    "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + 
                                    listaElementosNumeroNfse[1].InnerText + "</Numero><Serie>" + listaElementosSerie[0].InnerText + 
                                    "</Serie><Tipo>" + listaElementosTipo[0].InnerText + "</Tipo></IdentificacaoRps><DataEmissao>" + 
                                    listaElementosDataEmissaoNfse[0].InnerText + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + 
                                    listaElementosDataEmissaoNfse[0].InnerText + 
                                    "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
                    }
                    // Closes the elements opened before the loop; with CompNfse elements absent
                    // but a CodigoVerificacao present the result is an empty ListaNfse with
                    // Situacao 4.
                    resposta = resposta + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    string msgErro = "";
                    // These two searches use the any-namespace overload, so they match by local
                    // name whatever prefix the answer uses.
                    XmlNodeList listaMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    XmlNodeList listaMensagemRetornoLote = xmlDoc.GetElementsByTagName("ListaMensagemRetornoLote", "*");
                    string lista = "ListaMensagemRetorno";
                    string situacao = "";
                    // A lot-level list takes priority over individual messages: its inner XML is
                    // copied verbatim into a ListaMensagemRetornoLote element with Situacao 3.
                    if (listaMensagemRetornoLote.Count > 0)
                    {
                        situacao = "3";
                        lista = "ListaMensagemRetornoLote";
                        msgErro = listaMensagemRetornoLote[0].InnerXml;
                    }
                    else if (listaMensagemRetorno.Count == 0)
                    {
                        // No messages at all is reported as a lot still in processing: Situacao 2
                        // with the fixed E99 message, which is what the polling loop in
                        // BeltaroEnviarLoteRpsSincrono keeps waiting on.
                        situacao = "2";
                        msgErro = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Nota em Processamento (Por favor, tente novamente mais tarde).</Mensagem><Correcao>Realizar operação ConsultaLote</Correcao></MensagemRetorno>";
                    }
                    else
                    {
                        situacao = "3";
                        msgErro = "";
                        // Each message is rebuilt from its child nodes by position: first as
                        // Codigo, second as Mensagem, third as Correcao. LoadXml drops whitespace
                        // between elements by default, so positions count elements; a missing
                        // third child gives an empty Correcao through the null-conditional, while
                        // a missing first or second child throws into the catch.
                        foreach (XmlNode node in listaMensagemRetorno)
                        {
                            msgErro = msgErro + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText +
                               "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText +
                               "</Mensagem><Correcao>" + node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";

                        }

                    }
                    // The list element takes its name from lista, so a lot list from the service
                    // stays a ListaMensagemRetornoLote and every other case becomes
                    // ListaMensagemRetorno.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                               "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<Situacao>" +
                               situacao +
                               "</Situacao><" + lista + ">" + msgErro + "</" + lista + "></ConsultarLoteRpsResposta>";
                }

            }
            catch (Exception e)
            {
                // Any exception from loading or from reading the expected elements becomes an E97
                // answer carrying the exception text; this answer has no Situacao, so the polling
                // loop stops at it.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<ListaMensagemRetorno>" +
                           "<MensagemRetorno><Codigo>E97</Codigo><Mensagem>" + e.Message + "</Mensagem></MensagemRetorno>" +
                           "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

        }

        /// <summary>
        /// Looks up the note issued for one RPS through ConsultarNfsePorRps. When the answer
        /// contains any Numero element, the result is assembled by hand from the first elements of
        /// each kind found anywhere in the document. Otherwise the answer is deserialized as the
        /// service's ConsultarNfseRpsResposta, converted to the generic type and re-serialized.
        /// Failures after the transmission become a fixed E99 answer.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_agilis_cataguases BeltaroConsultarNfseRps " + VERSAO);
            ConsultarNfseRpsEnvio env = ConverteConsultarNfseRpsEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(ConsultarNfseRpsEnvio));
            xs.Serialize(stream, env);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            // Failures of the HTTP call itself are outside the try below and reach the caller as
            // exceptions.
            string ret = Transmite(url, certificado, "ConsultarNfsePorRps", xml);

            ret = ret.Replace("&lt;", "<").Replace("&gt;", ">");
            ret = ret.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
            ret = ret.Replace("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl\">", "");
            ret = ret.Replace("<SOAP-ENV:Body>", "");
            ret = ret.Replace("<ns1:ConsultarNfsePorRpsResponse>", "");
            ret = ret.Replace("<outputXML>", "");
            ret = ret.Replace("</outputXML>", "");
            ret = ret.Replace("</ns1:ConsultarNfsePorRpsResponse>", "");
            ret = ret.Replace("</SOAP-ENV:Body>", "");
            ret = ret.Replace("</SOAP-ENV:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + ret);
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(ret);
                // All four searches use the any-namespace overload over the whole document, so
                // with one note in the answer Numero index 0 is the note number and index 1 the
                // RPS number, in document order.
                XmlNodeList listaElementosDataEmissao = xmlDoc.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList listaElementosNumeroNfse = xmlDoc.GetElementsByTagName("Numero", "*");
                XmlNodeList listaElementosSerie = xmlDoc.GetElementsByTagName("Serie", "*");
                XmlNodeList listaElementosCodigoVerificacao = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");

                if (listaElementosNumeroNfse != null && listaElementosNumeroNfse.Count > 0)
                {
                    string numeroNota = listaElementosNumeroNfse[0].InnerText;

                    // Same numbering rule as in BeltaroConsultarLoteRps: the
                    // FunGenericas.retornaNumeroNfse step is skipped only when
                    // CarregaParamNumeroNotaPrefeitura returns true for the provider's document.
                    if (!FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item))
                    {
                        numeroNota = FunGenericas.retornaNumeroNfse(numeroNota);
                    }

                    // Tipo and Status are both written as 1 whatever the answer contains, and the
                    // first DataEmissao fills the note date, the RPS date and Competencia.
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>" + numeroNota +
                                "</Numero><CodigoVerificacao>" + listaElementosCodigoVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + 
                                listaElementosDataEmissao[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" +
                                listaElementosNumeroNfse[1].InnerText + "</Numero><Serie>" + listaElementosSerie[0].InnerText + 
                                "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + listaElementosDataEmissao[0].InnerText +
                                "</DataEmissao><Status>1</Status></Rps><Competencia>" + listaElementosDataEmissao[0].InnerText + 
                                "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                }
                else
                {

                    // Reached when the answer has no Numero element;
                    // ConverteConsultarNfseRpsResposta keeps a message list or a single note
                    // chosen by the runtime type of Item.
                    stream = new MemoryStream(512000);
                    bytes = Encoding.UTF8.GetBytes(ret);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Seek(0, SeekOrigin.Begin);
                    xs = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
                    ConsultarNfseRpsResposta r = (ConsultarNfseRpsResposta)xs.Deserialize(stream);
                    // Transforma o objeto em string
                    nfsetipos.ConsultarNfseRpsResposta ri = ConverteConsultarNfseRpsResposta(r);

                    stream = new MemoryStream(512000);

                    xs = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
                    xs.Serialize(stream, ri);
                    stream.Seek(0, SeekOrigin.Begin);
                    bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    resposta = Encoding.UTF8.GetString(bytes);
                    Log.WriteLine("RESPOSTA convertida\r\n" + ret);

                }

            }
            catch (Exception e)
            {
                // Any failure, including a deserialization error from the branch above, ends here;
                // the caller gets a fixed E99 answer and the exception text goes only to the log.
                Log.WriteLine("Nota com erro 2: catch " + e.Message);
                resposta = "<ConsultarNfseRpsResposta " +
                                   "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                   "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
                                   "xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                       "<ListaMensagemRetorno>" +
                            "<MensagemRetorno>" +
                              "<Codigo>E99</Codigo>" +
                              "<Mensagem>Erro de exceção no plugin_agilis_cataguases</Mensagem>" +
                              "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                            "</MensagemRetorno>" +
                       "</ListaMensagemRetorno>" +
                    "</ConsultarNfseRpsResposta>"; 
            }

        }

        /// <summary>
        /// Queries the notes in a number range through ConsultarNfsePorFaixa. The answer is always
        /// deserialized and converted, with no hand-built branch, and nothing is wrapped in try, so
        /// a transport error, an answer that does not fit ConsultarNfseFaixaResposta or a
        /// conversion failure reaches the caller as an exception and resposta is not assigned.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_agilis_cataguases BeltaroConsultarNfse " + VERSAO);

            // Both range bounds are rewritten by FunGenericas.retornaNumeroNfse inside the
            // conversion, with no CarregaParamNumeroNotaPrefeitura check.
            ConsultarNfseFaixaEnvio env = ConverteConsultarNfseEnvio(envio);

            
            Stream stream = new MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(ConsultarNfseFaixaEnvio));
            xs.Serialize(stream, env);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            string ret = Transmite(url, certificado, "ConsultarNfsePorFaixa", xml);

            ret = ret.Replace("&lt;", "<").Replace("&gt;", ">");
            ret = ret.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
            ret = ret.Replace("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl\">", "");
            ret = ret.Replace("<SOAP-ENV:Body>", "");
            ret = ret.Replace("<ns1:ConsultarNfsePorFaixaResponse>", "");
            ret = ret.Replace("<outputXML>", "");
            ret = ret.Replace("</outputXML>", "");
            ret = ret.Replace("</ns1:ConsultarNfsePorFaixaResponse>", "");
            ret = ret.Replace("</SOAP-ENV:Body>", "");
            ret = ret.Replace("</SOAP-ENV:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + ret);

            stream = new MemoryStream(512000);
            bytes = Encoding.UTF8.GetBytes(ret);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, SeekOrigin.Begin);
            xs = new XmlSerializer(typeof(ConsultarNfseFaixaResposta));
            // ConverteConsultarNfseResposta keeps either a message list or a ListaNfse whose
            // CompNfse entries are each rebuilt by ConverteListaNfse.
            ConsultarNfseFaixaResposta r = (ConsultarNfseFaixaResposta)xs.Deserialize(stream);
            // Transforma o objeto em string
            nfsetipos.ConsultarNfseFaixaResposta ri = ConverteConsultarNfseResposta(r);

            stream = new MemoryStream(512000);

            xs = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
            xs.Serialize(stream, ri);
            stream.Seek(0, SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = Encoding.UTF8.GetString(bytes);
            Log.WriteLine("RESPOSTA convertida\r\n" + ret);
        }

        /// <summary>
        /// Cancels one note through CancelarNfse. A RetCancelamento anywhere in the answer counts
        /// as success and a CancelarNfseResposta with a confirmation is built by hand from the
        /// first matching elements; otherwise every MensagemRetorno is rebuilt into a message list.
        /// Errors after the transmission become an E99 answer whose Correcao holds the exception
        /// text.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_agilis_cataguases BeltaroCancelarNfse " + VERSAO);

            // The conversion passes the note number through FunGenericas.retornaNumeroNfse and
            // always marks CodigoCancelamento as present.
            CancelarNfseEnvio env = ConverteCancelarNfseEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(CancelarNfseEnvio));
            xs.Serialize(stream, env);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            string ret = Transmite(url, certificado, "CancelarNfse", xml);

            ret = ret.Replace("&lt;", "<").Replace("&gt;", ">");
            ret = ret.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
            ret = ret.Replace("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl\">", "");
            ret = ret.Replace("<SOAP-ENV:Body>", "");
            ret = ret.Replace("<ns1:CancelarNfseResponse>", "");
            ret = ret.Replace("<outputXML>", "");
            ret = ret.Replace("</outputXML>", "");
            ret = ret.Replace("</ns1:CancelarNfseResponse>", "");
            ret = ret.Replace("</SOAP-ENV:Body>", "");
            ret = ret.Replace("</SOAP-ENV:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + ret);
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(ret);
                // The first four searches match by local name in any namespace, while
                // CodigoMunicipio, DataHora and CodigoCancelamento match by qualified name, so
                // those three must appear without a prefix for the success branch to find them.
                XmlNodeList listaElementosRetCancel = xmlDoc.GetElementsByTagName("RetCancelamento", "*");
                XmlNodeList listaElementosNumero = xmlDoc.GetElementsByTagName("Numero", "*");
                XmlNodeList listaElementosCnpj = xmlDoc.GetElementsByTagName("Cnpj", "*");
                XmlNodeList listaElementosInscMunicipal = xmlDoc.GetElementsByTagName("InscricaoMunicipal", "*");
                XmlNodeList listaElementosCodMunic = xmlDoc.GetElementsByTagName("CodigoMunicipio");
                XmlNodeList listaElementosDateTime = xmlDoc.GetElementsByTagName("DataHora");
                XmlNodeList listaElementosCodigoCancelamento = xmlDoc.GetElementsByTagName("CodigoCancelamento");

                if (listaElementosRetCancel != null && listaElementosRetCancel.Count > 0)
                {

                    // Numero is copied as the service returned it, without the retornaNumeroNfse
                    // step applied to the number sent, and the NfseCancelamento version is fixed
                    // at 2.00. A missing element among the seven gives a null list entry, and
                    // reading its InnerText throws into the catch.
                    resposta = "<?xml version=\"1.0\" ?>" +
                                "<CancelarNfseResposta " +
                                    "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                    "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
                                    "xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<RetCancelamento><NfseCancelamento versao=\"2.00\">" +
                                        "<Confirmacao><Pedido>" +
                                            "<InfPedidoCancelamento><IdentificacaoNfse><Numero>" + listaElementosNumero[0].InnerText + "</Numero>" +
                                            "<CpfCnpj><Cnpj>" + listaElementosCnpj[0].InnerText + "</Cnpj></CpfCnpj>" +
                                            "<InscricaoMunicipal>" + listaElementosInscMunicipal[0].InnerText + "</InscricaoMunicipal>" +
                                            "<CodigoMunicipio>" + listaElementosCodMunic[0].InnerText + "</CodigoMunicipio></IdentificacaoNfse>" +
                                            "<CodigoCancelamento>" + listaElementosCodigoCancelamento[0].InnerText + "</CodigoCancelamento>" +
                                            "</InfPedidoCancelamento></Pedido>" +
                                            "<DataHora>" + listaElementosDateTime[0].InnerText + "</DataHora></Confirmacao>" +
                                    "</NfseCancelamento></RetCancelamento>" +
                                "</CancelarNfseResposta>";
                }
                else
                {
                    // ret is reused to collect the messages, each rebuilt from its first three
                    // child nodes by position as in BeltaroConsultarLoteRps. With no
                    // MensagemRetorno at all the result is an empty ListaMensagemRetorno.
                    XmlNodeList listaMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    ret = "";
                    foreach (XmlNode node in listaMensagemRetorno)
                    {
                        ret = ret + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText +
                           "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText +
                           "</Mensagem><Correcao>" + node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";

                    }
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                  "<ListaMensagemRetorno>" + ret + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }

            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                  "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_issintegra</Mensagem><Correcao>" +
                    e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

        }

        #region Conversão de Classes

        /// <summary>
        /// Copies a generic lot into the service's EnviarLoteRpsEnvio field by field.
        /// QuantidadeRps, not the length of the source list, sizes the destination array and drives
        /// the loop: extra source entries are ignored, and a source list shorter than the count
        /// throws IndexOutOfRangeException. Tomador identification, address and contact are copied
        /// only when present, while prestador, service values and RPS identification are read
        /// without null checks.
        /// </summary>
        public EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            EnviarLoteRpsEnvio dest = new EnviarLoteRpsEnvio();
            dest.LoteRps = new tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new tcCpfCnpj();
            // Any document kind other than Cnpj is mapped to Cpf; the same two-way mapping recurs
            // in every CpfCnpj conversion below.
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico destInf = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origInf = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                destInf.Rps = new tcInfRps();
                tcInfRps destRps = destInf.Rps;
                nfsetipos.tcInfRps origRps = origInf.Rps;
                destInf.Competencia = origInf.Competencia;
                destInf.Servico = new tcDadosServico();
                tcDadosServico destServico = destInf.Servico;
                nfsetipos.tcDadosServico origServico = origInf.Servico;

                destRps.Id = origRps.Id;
                destRps.IdentificacaoRps = new tcIdentificacaoRps();
                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;
                destRps.Status = origRps.Status;
                // Substituted RPS data is never carried over, and Intermediario is likewise
                // cleared at the end of the loop, even when the source has them.
                destRps.RpsSubstituido = null;
                destInf.RegimeEspecialTributacaoSpecified = origInf.RegimeEspecialTributacaoSpecified;
                destInf.RegimeEspecialTributacao = origInf.RegimeEspecialTributacao;
                destInf.OptanteSimplesNacional = origInf.OptanteSimplesNacional;             
                destInf.IncentivoFiscal = origInf.IncentivoFiscal;
               
                destServico.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico destValores = destServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origServico.Valores;
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                // The rate is divided by 100 and rounded to four decimals through a formatted
                // string: 5 becomes 0.05, written as 0.0500 and parsed back; 2.345678 becomes
                // 0.02345678 and then 0.0235. Both ToString and Convert.ToDecimal use the current
                // culture, so the separators written by n4 are the ones the parse expects.
                destValores.Aliquota = Convert.ToDecimal((origValores.Aliquota / 100).ToString("n4"));
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;


               
                
                destServico.IssRetido = origServico.IssRetido;
                destServico.ResponsavelRetencaoSpecified = origServico.ResponsavelRetencaoSpecified;
                destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                destServico.CodigoPais = origServico.CodigoPais;
                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                // MunicipioIncidencia is sent only for ExigibilidadeISS values 1, 6 and 7, and
                // then takes the service's CodigoMunicipio; for every other value the Specified
                // flag keeps XmlSerializer from writing it.
                destServico.MunicipioIncidenciaSpecified = false;
                if (origServico.ExigibilidadeISS == 1 || origServico.ExigibilidadeISS == 6 || origServico.ExigibilidadeISS == 7)
                {
                    destServico.MunicipioIncidenciaSpecified = true;
                    destServico.MunicipioIncidencia = origServico.CodigoMunicipio;
                }
                destServico.NumeroProcesso = origServico.NumeroProcesso;
                destInf.Prestador = new tcIdentificacaoPrestador();
                destInf.Prestador.CpfCnpj = new tcCpfCnpj();
                destInf.Prestador.CpfCnpj.ItemElementName = (origInf.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                destInf.Prestador.CpfCnpj.Item = origInf.Prestador.CpfCnpj.Item;
                destInf.Prestador.InscricaoMunicipal = origInf.Prestador.InscricaoMunicipal;
    
                destInf.Tomador = new tcDadosTomador();
                tcDadosTomador destTomador = destInf.Tomador;
                nfsetipos.tcDadosTomador origTomador = origInf.Tomador;
                // IdentificacaoTomador and its CpfCnpj are each optional, so a tomador without
                // identification is sent with RazaoSocial and whatever address and contact it has.
                if (origTomador.IdentificacaoTomador != null)
                {
                    destTomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        destTomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                        destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                }
                destTomador.RazaoSocial = origTomador.RazaoSocial;

                // For ExigibilidadeISS 4 the country code may be replaced from ComplementoServicos
                // at the same index as the RPS, so that array needs an entry at position i
                // whenever this value occurs; a null CodigoPais there keeps the one copied above.
                if (origServico.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                        destServico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                }

                if (origTomador.Endereco != null)
                {
                    // Only the fields listed here are carried over; the address's country code is
                    // not.
                    destTomador.Endereco = new tcEndereco();
                    destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                    destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                    destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                    destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                    destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                    destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                    destTomador.Endereco.Uf = origTomador.Endereco.Uf;
                    destTomador.Endereco.Cep = origTomador.Endereco.Cep;
                }
                if (origTomador.Contato != null)
                {
                    destTomador.Contato = new tcContato();
                    destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                    destTomador.Contato.Email = origTomador.Contato.Email;
                }
                destInf.Intermediario = null;
            }
            return dest;
        }

        /// <summary>
        /// Walks the parallel arrays Items and ItemsElementName together, so position i of one
        /// describes position i of the other. Four kinds are mapped; an item of any other kind
        /// leaves null in Items and the enum's default value in ItemsElementName at that position.
        /// Mapping Protocolo is also where protocolo is set, which BeltaroEnviarLoteRpsSincrono
        /// relies on; an answer with no Protocolo leaves the field as it was.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    // The cast expects the protocol as a string; any other runtime type throws
                    // InvalidCastException.
                    protocolo = (string)orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    // The destination list is created first and then filled in place by
                    // ConverteListaMensagemRetorno.
                    ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }

        /// <summary>
        /// Copies provider identification and protocol; BeltaroConsultarLoteRps runs it both for
        /// external requests and for the request built by the synchronous send.
        /// </summary>
        public ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            ConsultarLoteRpsEnvio dest = new ConsultarLoteRpsEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;

            return dest;
        }

        /// <summary>
        /// Maps the answer by the exact runtime type of Item: a message list, a lot message list or
        /// a ListaNfse. Any other type leaves dest.Item null and a null Item throws. Because
        /// GetType is compared exactly, a subclass of these types would not match. Situacao is
        /// copied unchanged.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                ConsultarLoteRpsRespostaListaNfse listaNfse = (ConsultarLoteRpsRespostaListaNfse)orig.Item;
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = ConverteListaNfse(listaNfse.CompNfse);
            }

            return dest;
        }

        /// <summary>
        /// Copies provider and RPS identification; the RPS number is passed as given, without the
        /// FunGenericas step used for note numbers.
        /// </summary>
        public ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            ConsultarNfseRpsEnvio dest = new ConsultarNfseRpsEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Chooses by the runtime type of Item: a message list goes through
        /// ConverteListaMensagemRetorno, and a single tcCompNfse is rebuilt through ConverteNfse
        /// into a new generic tcCompNfse whose Nfse.versao is left unset; any other type leaves
        /// Item null.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(tcCompNfse))
            {
                nfsetipos.tcCompNfse compNfse = new nfsetipos.tcCompNfse();
                compNfse.Nfse = new nfsetipos.tcNfse();
                compNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                tcInfNfse origInfNfse = ((tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse destInfNfse = compNfse.Nfse.InfNfse;
                ConverteNfse(origInfNfse, destInfNfse);
                dest.Item = compNfse;
            }

            return dest;
        }
        /// <summary>
        /// Builds the range request; both bounds go through FunGenericas.retornaNumeroNfse and
        /// Pagina is copied unchanged.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            ConsultarNfseFaixaEnvio dest = new ConsultarNfseFaixaEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
            dest.Faixa.NumeroNfseFinal = FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;


            return dest;
        }


        /// <summary>
        /// Same type dispatch as the other answer conversions: a message list or a ListaNfse; Item
        /// of any other type stays null.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                ConsultarNfseFaixaRespostaListaNfse listaNfse = (ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = ConverteListaNfse(listaNfse.CompNfse);
            }
            return dest;
        }

        /// <summary>
        /// Builds the cancellation request. The note number goes through
        /// FunGenericas.retornaNumeroNfse, and CodigoCancelamentoSpecified is set to true so
        /// XmlSerializer always writes CodigoCancelamento, even when it holds the default value.
        /// </summary>
        public CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            nfse_agilis_cataguases.CancelarNfseEnvio dest = new CancelarNfseEnvio();
            dest.Pedido = new tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FunGenericas.retornaNumeroNfse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

            return dest;
        }

        /// <summary>
        /// Turns a cancellation answer into the generic type. A confirmation becomes a one-element
        /// tcCancelamentoNfse array with version 2.02, and the cancelled note's CpfCnpj is always
        /// marked as Cnpj whatever kind the service sent.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(tcCancelamentoNfse))
            {
                nfsetipos.tcCancelamentoNfse[] cancelamentos = new nfsetipos.tcCancelamentoNfse[1];
                cancelamentos[0] = new nfsetipos.tcCancelamentoNfse();
                cancelamentos[0].versao = "2.02";

                nfsetipos.tcConfirmacaoCancelamento conf = new nfsetipos.tcConfirmacaoCancelamento();
                tcConfirmacaoCancelamento origConf = ((tcCancelamentoNfse)orig.Item).Confirmacao;
                conf.Pedido = new nfsetipos.tcPedidoCancelamento();
                conf.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                conf.Pedido.InfPedidoCancelamento.Id = origConf.Pedido.InfPedidoCancelamento.Id;
                conf.Pedido.InfPedidoCancelamento.CodigoCancelamento = origConf.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                conf.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                conf.DataHora = origConf.DataHora;
                cancelamentos[0].Confirmacao = conf;
                dest.Item = cancelamentos;
            }

            return dest;


        }

        /// <summary>
        /// Copies Codigo, Mensagem and Correcao of each message into a new array of the same
        /// length; a null or empty source leaves dest.MensagemRetorno untouched, which for a
        /// freshly created dest means null.
        /// </summary>
        private void ConverteListaMensagemRetorno(ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
            {
                dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];

                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                    dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
                }
            }
        }

        /// <summary>
        /// Works like ConverteListaMensagemRetorno but for lot messages, which carry the
        /// identification of the RPS they refer to and no Correcao; a message without
        /// IdentificacaoRps throws NullReferenceException.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
            {
                dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];

                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                    dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                    dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                    dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                    dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                }
            }
        }

        /// <summary>
        /// Builds one generic CompNfse per source entry with Nfse.versao fixed at 2.00 and hands
        /// the content to ConverteNfse. A null list throws; an empty one yields an empty array.
        /// </summary>
        private nfsetipos.tcCompNfse[] ConverteListaNfse(tcCompNfse[] listaNfse)
        {
            nfsetipos.tcCompNfse[] destListaNfse = new nfsetipos.tcCompNfse[listaNfse.Length];
            for (int i = 0; i < destListaNfse.Length; i++)
            {
                destListaNfse[i] = new nfsetipos.tcCompNfse();
                destListaNfse[i].Nfse = new nfsetipos.tcNfse();
                destListaNfse[i].Nfse.versao = "2.00";
                destListaNfse[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                tcInfNfse infNfse = listaNfse[i].Nfse.InfNfse;
                nfsetipos.tcInfNfse destInfNfse = destListaNfse[i].Nfse.InfNfse;
                ConverteNfse(infNfse, destInfNfse);
            }
            return destListaNfse;
        }

        /// <summary>
        /// Fills an already created generic tcInfNfse from the service's note. Substitution data,
        /// OutrasInformacoes, Intermediario and ConstrucaoCivil are always left empty and the RPS
        /// Status is set to 1. PrestadorServico must be present, since its Endereco is read without
        /// a null check; values, address, generating body and declaration are copied only when
        /// present.
        /// </summary>
        private void ConverteNfse(tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                // Convert.ToInt32 turns a null country code into 0 and throws FormatException on
                // non-numeric text; with CodigoPaisSpecified false the value is not serialized
                // anyway.
                nfseDest.EnderecoPrestadorServico.CodigoPais = Convert.ToInt32(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // Without a declaration the note keeps only the fields set above; everything below,
            // including the closing RegimeEspecialTributacao and OptanteSimplesNacional copies, is
            // skipped.
            if (nfseOrig.DeclaracaoPrestacaoServico == null)
                return;

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

            nfsetipos.tcInfDeclaracaoPrestacaoServico destInf = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            tcInfDeclaracaoPrestacaoServico origInf = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            destInf.Rps = new nfsetipos.tcInfRps();
            destInf.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            destInf.Rps.IdentificacaoRps.Numero = origInf.Rps.IdentificacaoRps.Numero;
            destInf.Rps.IdentificacaoRps.Serie = origInf.Rps.IdentificacaoRps.Serie;
            destInf.Rps.IdentificacaoRps.Tipo = origInf.Rps.IdentificacaoRps.Tipo;
            destInf.Rps.DataEmissao = origInf.Rps.DataEmissao;
            // Status is written as 1 rather than copied from the service.
            destInf.Rps.Status = 1;
            destInf.Rps.RpsSubstituido = null;
            destInf.Competencia = origInf.Competencia;
            if (origInf.Servico != null)
            {
                destInf.Servico = new nfsetipos.tcDadosServico();

                tcDadosServico origServico = origInf.Servico;
                nfsetipos.tcDadosServico destServico = destInf.Servico;
                if (origServico.Valores != null)
                {
                    destInf.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    tcValoresDeclaracaoServico origValores = origServico.Valores;
                    nfsetipos.tcValoresDeclaracaoServico destValores = destServico.Valores;
                    destValores.ValorServicos = origValores.ValorServicos;
                    destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                    destValores.ValorDeducoes = origValores.ValorDeducoes;
                    destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                    destValores.ValorPis = origValores.ValorPis;
                    destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                    destValores.ValorCofins = origValores.ValorCofins;
                    destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                    destValores.ValorInss = origValores.ValorInss;
                    destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                    destValores.ValorIr = origValores.ValorIr;
                    destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                    destValores.ValorCsll = origValores.ValorCsll;
                    destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                    destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                    destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                    destValores.ValorIss = origValores.ValorIss;
                    destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                    destValores.Aliquota = origValores.Aliquota;
                    destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                    destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                    destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                    destValores.DescontoCondicionado = origValores.DescontoCondicionado;

                }

                destServico.IssRetido = origServico.IssRetido;
                destServico.ResponsavelRetencaoSpecified = origServico.ResponsavelRetencaoSpecified;
                destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                destServico.CodigoPais = origServico.CodigoPais;
                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                destServico.MunicipioIncidenciaSpecified = origServico.MunicipioIncidenciaSpecified;
                destServico.MunicipioIncidencia = origServico.MunicipioIncidencia;
                destServico.NumeroProcesso = origServico.NumeroProcesso;
            }
            if (origInf.Prestador != null)
            {
                destInf.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                destInf.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The provider's document is always marked as Cnpj, while the tomador's kind below
                // follows the source.
                destInf.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                destInf.Prestador.CpfCnpj.Item = origInf.Prestador.CpfCnpj.Item;
                destInf.Prestador.InscricaoMunicipal = origInf.Prestador.InscricaoMunicipal;
            }
            if (origInf.Tomador != null)
            {
                destInf.Tomador = new nfsetipos.tcDadosTomador();
                if (origInf.Tomador.IdentificacaoTomador != null)
                {
                    destInf.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    // CpfCnpj is created and read whenever IdentificacaoTomador exists, so an
                    // identification without CpfCnpj throws NullReferenceException here.
                    destInf.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    destInf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origInf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf);
                    destInf.Tomador.IdentificacaoTomador.CpfCnpj.Item = origInf.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    destInf.Tomador.IdentificacaoTomador.InscricaoMunicipal = origInf.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                }
                destInf.Tomador.RazaoSocial = origInf.Tomador.RazaoSocial;
                if (origInf.Tomador.Endereco != null)
                {
                    destInf.Tomador.Endereco = new nfsetipos.tcEndereco();
                    destInf.Tomador.Endereco.Endereco = origInf.Tomador.Endereco.Endereco;
                    destInf.Tomador.Endereco.Numero = origInf.Tomador.Endereco.Numero;
                    destInf.Tomador.Endereco.Complemento = origInf.Tomador.Endereco.Complemento;
                    destInf.Tomador.Endereco.Bairro = origInf.Tomador.Endereco.Bairro;
                    destInf.Tomador.Endereco.CodigoMunicipioSpecified = origInf.Tomador.Endereco.CodigoMunicipioSpecified;
                    destInf.Tomador.Endereco.CodigoMunicipio = origInf.Tomador.Endereco.CodigoMunicipio;
                    destInf.Tomador.Endereco.Uf = origInf.Tomador.Endereco.Uf;
                    destInf.Tomador.Endereco.CodigoPaisSpecified = false;
                    // Same conversion as for the provider's address: null becomes 0, and the value
                    // is not serialized while CodigoPaisSpecified is false.
                    destInf.Tomador.Endereco.CodigoPais = Convert.ToInt32(origInf.Tomador.Endereco.CodigoPais);
                    destInf.Tomador.Endereco.Cep = origInf.Tomador.Endereco.Cep;
                }
                if (origInf.Tomador.Contato != null)
                {
                    destInf.Tomador.Contato = new nfsetipos.tcContato();
                    destInf.Tomador.Contato.Email = origInf.Tomador.Contato.Email;
                    destInf.Tomador.Contato.Telefone = origInf.Tomador.Contato.Telefone;
                }

            }
            destInf.Intermediario = null;
            destInf.ConstrucaoCivil = null;
            destInf.RegimeEspecialTributacaoSpecified = origInf.RegimeEspecialTributacaoSpecified;
            destInf.RegimeEspecialTributacao = origInf.RegimeEspecialTributacao;
            destInf.OptanteSimplesNacional = origInf.OptanteSimplesNacional;
            destInf.IncentivoFiscal = origInf.IncentivoFiscal;
        }
        #endregion


        /// <summary>
        /// Wraps one request in a SOAP 1.1 envelope, posts it synchronously and returns the raw
        /// response body. The fixed header and the payload each go inside a CDATA section, so the
        /// payload must not contain the sequence ]]&gt;, which would close the section early. The
        /// request element is the operation name plus Request, and SOAPAction is the URL, a # and
        /// the operation name, so RecepcionarLoteRps on the production URL yields the WSDL address
        /// ending in #RecepcionarLoteRps.
        /// </summary>
        private string Transmite(string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, string operacao, string xml)
        {
            // Soap Envelope
            string soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                          "xmlns:nfse=\"http://nfse.cataguases.mg.gov.br/webservices/2.02/nfse.wsdl\"><soapenv:Header/><soapenv:Body>" +
                          "<nfse:" + operacao + "Request>" +
                          "<nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg>" +
                          "<nfseDadosMsg><![CDATA[" + xml + "]]></nfseDadosMsg>" +
                          "</nfse:" + operacao + "Request>" +
                          "</soapenv:Body>" +
                          "</soapenv:Envelope>";

            // The whole envelope, payload included, goes to the log before sending.
            Log.WriteLine("Soap: " + soap);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // The client certificate and the server check are attached only for URLs starting with
            // https, compared case-insensitively.
            if (url.ToLower().StartsWith("https"))
            {
                req.ClientCertificates.Add(certificado);
                req.ServerCertificateValidationCallback = ValidaCertificado;
            }
            req.Method = "POST";
            req.ContentType = "text/xml;charset=UTF-8";
            string operacaoCompleta = url + "#" + operacao;
            req.Headers.Add("SOAPAction", operacaoCompleta);
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] data = encoding.GetBytes(soap);
            // ContentLength is the UTF-8 byte count, not the character count, so accented text in
            // the payload is measured correctly.
            req.ContentLength = data.Length;
            Stream newStream = req.GetRequestStream();
            newStream.Write(data, 0, data.Length);
            newStream.Close();
            // GetResponse throws WebException on a non-success HTTP status or a network failure;
            // nothing here catches it, so it reaches the public method that called Transmite.
            WebResponse resp = req.GetResponse();
            // StreamReader reads the body as UTF-8 unless a byte order mark indicates another
            // encoding.
            StreamReader r = new StreamReader(resp.GetResponseStream());
            string ret = r.ReadToEnd();
            r.Close();

            return ret;

        }


    }
}
