// Stand-in for the EET client library (security codes and message signature): PKP, BKP and the
// WS-Security signature of the SOAP body.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using WelreNex.EET.Models;

namespace WelreNex.EET.Security
{
    /// <summary>
    /// Podpisový (PKP) a bezpečnostní (BKP) kód poplatníka.
    /// </summary>
    public static class EetSecurityCodes
    {
        public static string FormatDate(DateTimeOffset time)
        {
            return time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        public static string FormatAmount(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>dic_popl|id_provoz|id_pokl|porad_cis|dat_trzby|celk_trzba</summary>
        public static string GetPkpPlainText(Trzba trzba)
        {
            return string.Join("|", trzba.DicPopl, trzba.IdProvoz.ToString(CultureInfo.InvariantCulture), trzba.IdPokl, trzba.PoradCis,
                FormatDate(trzba.DatTrzby), FormatAmount(trzba.CelkTrzba));
        }

        /// <summary>RSA-SHA256 (PKCS#1 v1.5) podpis textu PKP soukromým klíčem certifikátu.</summary>
        public static byte[] ComputePkp(Trzba trzba, X509Certificate2 certificate)
        {
            using (RSA key = certificate.GetRSAPrivateKey())
            {
                if (key == null)
                    throw new CryptographicException("Certifikát " + certificate.Subject + " nemá privátní klíč RSA.");
                return key.SignData(Encoding.UTF8.GetBytes(GetPkpPlainText(trzba)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>SHA-1 z PKP, 40 hexa znaků velkými písmeny v pěti skupinách po osmi oddělených pomlčkou.</summary>
        public static string ComputeBkp(byte[] pkp)
        {
            string hex = Convert.ToHexString(SHA1.HashData(pkp));
            StringBuilder bkp = new StringBuilder();
            for (int index = 0; index < hex.Length; index += 8)
            {
                if (index > 0)
                    bkp.Append('-');
                bkp.Append(hex, index, 8);
            }
            return bkp.ToString();
        }
    }

    /// <summary>
    /// Podpis těla SOAP zprávy podle WS-Security (BinarySecurityToken s certifikátem a XML podpis
    /// odkazující na <c>soap:Body</c> přes <c>wsu:Id</c>) a jeho ověření.
    /// </summary>
    public static class WsSecurity
    {
        public const string SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string WSSE_NS = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string WSU_NS = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string X509_TOKEN = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        private const string BASE64 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

        /// <summary>Podepíše tělo obálky <paramref name="envelope"/> (musí mít soap:Header a soap:Body).</summary>
        public static void Sign(XmlDocument envelope, X509Certificate2 certificate)
        {
            string bodyId = "Body-" + Guid.NewGuid().ToString("N");
            string tokenId = "X509-" + Guid.NewGuid().ToString("N");
            ((XmlElement)envelope.DocumentElement.GetElementsByTagName("Body", SOAP_NS)[0]).SetAttribute("Id", WSU_NS, bodyId);
            // Nodes created in memory carry their namespaces without xmlns attributes, and the
            // canonical form only sees attributes: the text read back is what the receiver checks.
            envelope.LoadXml(envelope.OuterXml);
            XmlElement header = (XmlElement)envelope.DocumentElement.GetElementsByTagName("Header", SOAP_NS)[0];

            XmlElement security = envelope.CreateElement("wsse", "Security", WSSE_NS);
            security.SetAttribute("mustUnderstand", SOAP_NS, "1");
            XmlElement token = envelope.CreateElement("wsse", "BinarySecurityToken", WSSE_NS);
            token.SetAttribute("EncodingType", BASE64);
            token.SetAttribute("ValueType", X509_TOKEN);
            token.SetAttribute("Id", WSU_NS, tokenId);
            token.InnerText = Convert.ToBase64String(certificate.RawData);
            security.AppendChild(token);
            header.AppendChild(security);

            using (RSA key = certificate.GetRSAPrivateKey())
            {
                if (key == null)
                    throw new CryptographicException("Certifikát " + certificate.Subject + " nemá privátní klíč RSA.");
                WsuSignedXml signed = new WsuSignedXml(envelope) { SigningKey = key };
                signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
                signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                Reference reference = new Reference("#" + bodyId) { DigestMethod = SignedXml.XmlDsigSHA256Url };
                reference.AddTransform(new XmlDsigExcC14NTransform());
                signed.AddReference(reference);

                XmlElement tokenReference = envelope.CreateElement("wsse", "SecurityTokenReference", WSSE_NS);
                XmlElement tokenLink = envelope.CreateElement("wsse", "Reference", WSSE_NS);
                tokenLink.SetAttribute("URI", "#" + tokenId);
                tokenLink.SetAttribute("ValueType", X509_TOKEN);
                tokenReference.AppendChild(tokenLink);
                signed.KeyInfo = new KeyInfo();
                signed.KeyInfo.AddClause(new KeyInfoNode(tokenReference));

                signed.ComputeSignature();
                security.AppendChild(envelope.ImportNode(signed.GetXml(), true));
            }
        }

        /// <summary>
        /// Ověří podpis těla obálky certifikátem z BinarySecurityToken a vrátí tento certifikát.
        /// Zpráva bez podpisu, s podpisem jiné části než těla nebo s neplatným podpisem vyhodí
        /// <see cref="CryptographicException"/>.
        /// </summary>
        public static X509Certificate2 Verify(XmlDocument envelope)
        {
            XmlElement body = (XmlElement)envelope.DocumentElement.GetElementsByTagName("Body", SOAP_NS)[0];
            XmlElement token = (XmlElement)envelope.DocumentElement.GetElementsByTagName("BinarySecurityToken", WSSE_NS)[0];
            XmlElement signature = (XmlElement)envelope.DocumentElement.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            if (body == null || token == null || signature == null)
                throw new CryptographicException("Zpráva není podepsaná (chybí BinarySecurityToken nebo Signature).");

            X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token.InnerText.Trim()));
            WsuSignedXml signed = new WsuSignedXml(envelope);
            signed.LoadXml(signature);
            // Only a signature whose single reference is the body proves the body; anything else
            // could sign a harmless part and leave the body open to change.
            if (signed.SignedInfo.References.Count != 1
                || ((Reference)signed.SignedInfo.References[0]).Uri != "#" + body.GetAttribute("Id", WSU_NS))
                throw new CryptographicException("Podpis zprávy se nevztahuje k jejímu tělu.");
            using (RSA key = certificate.GetRSAPublicKey())
            {
                if (key == null || !signed.CheckSignature(key))
                    throw new CryptographicException("Podpis zprávy neodpovídá certifikátu " + certificate.Subject + ".");
            }
            return certificate;
        }

        /// <summary>SignedXml, který dohledá odkazovaný prvek i podle atributu <c>wsu:Id</c>.</summary>
        private sealed class WsuSignedXml : SignedXml
        {
            public WsuSignedXml(XmlDocument document)
                : base(document)
            {
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                XmlElement element = base.GetIdElement(document, idValue);
                if (element != null)
                    return element;
                foreach (XmlNode node in document.GetElementsByTagName("*"))
                {
                    if (node is XmlElement candidate && candidate.GetAttribute("Id", WSU_NS) == idValue)
                        return candidate;
                }
                return null;
            }
        }
    }
}
