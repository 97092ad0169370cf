/*
 * Checks that signing puts a signature on each RPS and on the lot where the ABRASF layout expects
 * them, and that each signature verifies independently. The test deserializes the sample lot,
 * converts it with the plugin, serializes it back and reloads it as an XmlDocument. It then signs
 * it twice, with the RPS pass before the lot pass. Verifica checks every Signature element in
 * document order, so the asserted arrays follow that order.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using Xunit;

namespace Encadeadores.Testes
{
    public class AssinadorXmlTestes
    {
        [Fact]
        public void AssinaCadaRpsEOLoteOndeAAbrasfPoe()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio;
            using (FileStream arquivo = File.OpenRead("exemplos/enviar-lote.xml"))
                envio = (nfsetipos.BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio)).Deserialize(arquivo);
            // The generic sample type is converted by the plugin into the city's envelope type, so
            // the signatures land on the XML that this plugin sends.
            nfse_agilis_cataguases.EnviarLoteRpsEnvio env = new plugins.plugin_agilis_cataguases().ConverteEnviarLoteRpsEnvio(envio);
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(typeof(nfse_agilis_cataguases.EnviarLoteRpsEnvio)).Serialize(stream, env);
            XmlDocument xmlDoc = new XmlDocument();
            // AssinaXML takes an XmlDocument by ref, so the serialized bytes are parsed back into
            // one before signing.
            xmlDoc.LoadXml(Encoding.UTF8.GetString(stream.ToArray()));
            X509Certificate2 certificado = new X509Certificate2("certificado-teste.pfx", "1234");

            // The RPS pass runs first so that the lot signature, taken afterwards, already covers
            // the RPS signatures inside LoteRps.
            AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmlDoc);
            AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlDoc);

            XmlNodeList assinaturas = xmlDoc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            // The sample holds two RPS. Each RPS signature follows its
            // InfDeclaracaoPrestacaoServico, and the lot signature follows LoteRps, third in
            // document order.
            Assert.Equal(new[] { "InfDeclaracaoPrestacaoServico", "InfDeclaracaoPrestacaoServico", "LoteRps" },
                         new[] { assinaturas[0].PreviousSibling.LocalName, assinaturas[1].PreviousSibling.LocalName, assinaturas[2].PreviousSibling.LocalName });
            Assert.Equal(new[] { true, true, true }, Verifica(xmlDoc));

            // Mudar o número do primeiro RPS quebra a assinatura dele e a do lote, não a do segundo RPS
            xmlDoc.GetElementsByTagName("IdentificacaoRps", "*")[0].FirstChild.InnerText = "9";
            // The first child of IdentificacaoRps is Numero, as the identification order in the
            // other tests shows.
            Assert.Equal(new[] { false, true, false }, Verifica(xmlDoc));
        }

        /// <summary>
        /// Each Signature element gets its own SignedXml, because one instance loads a single
        /// signature. CheckSignature() with no argument checks it against the key carried in its
        /// KeyInfo.
        /// </summary>
        private static bool[] Verifica(XmlDocument xmlDoc)
        {
            XmlNodeList assinaturas = xmlDoc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            bool[] validas = new bool[assinaturas.Count];
            for (int i = 0; i < assinaturas.Count; i++)
            {
                SignedXml signedXml = new SignedXml(xmlDoc);
                signedXml.LoadXml((XmlElement)assinaturas[i]);
                validas[i] = signedXml.CheckSignature();
            }
            return validas;
        }
    }
}
