/*
 * Adds enveloped XML signatures in place to an XmlDocument. The single static method first
 * collects the target elements, then signs each one separately with the certificate's private key,
 * embeds the certificate in KeyInfo and inserts the resulting Signature element into the same
 * document.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public class AssinadorXml
    {
        // Assina (XML-DSig envelopada, C14N, RSA-SHA1) cada elemento "tag" que tem o atributo "atributoId" e põe a
        // assinatura logo depois do seu ancestral "tagApos", ou do próprio elemento quando tagApos é null
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagApos, ref XmlDocument xmlDoc)
        {
            // The matches are copied into a list first, because inserting Signature nodes while
            // enumerating the live node list from GetElementsByTagName would change it mid-loop;
            // "*" matches the local name in any namespace.
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in xmlDoc.GetElementsByTagName(tag, "*"))
            {
                if (elemento.HasAttribute(atributoId))
                    elementos.Add(elemento);
            }

            foreach (XmlElement elemento in elementos)
            {
                SignedXml signedXml = new SignedXml(xmlDoc);
                signedXml.SigningKey = certificado.PrivateKey;
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                // SignedXml resolves this "#value" URI by looking for an element whose Id, id or
                // ID attribute carries that value.
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(referencia);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();

                XmlNode apos = elemento;
                // The climb starts at the element itself, so a tagApos equal to tag places the
                // signature right after the signed element. Example: tag
                // InfDeclaracaoPrestacaoServico with tagApos Rps puts the Signature after the
                // enclosing Rps.
                while (tagApos != null && apos.LocalName != tagApos)
                    apos = apos.ParentNode;
                // GetXml returns a node owned by another document, so ImportNode is needed before
                // it can be inserted here.
                apos.ParentNode.InsertAfter(xmlDoc.ImportNode(signedXml.GetXml(), true), apos);
            }
        }
    }
}
