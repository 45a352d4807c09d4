// Stand-in for the EET receipt-recording service (SOAP, schema v3), for tests and trials on
// 127.0.0.1; it answers as the playground (test="true"). It checks the message signature, the
// security codes and the data like the service does, answers a fiscal code (FIK), code 0 for
// verification mode or an EET error code, adds EET warnings, and signs its reply with a key
// certified by its own sub CA (Keys/playground-*.crt, embedded in WelreNex.MikroKasa.Eet as the playground trust anchors).
//
// The taxpayer's DIC in the certificate: the subject CN when it has the DIC form (CZ + 8 to 10
// digits), as in the EET certificates; a certificate without such a CN carries no DIC.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using WelreNex.EET.Security;

namespace EetService
{
    public sealed class EetStandInService : IDisposable
    {
        private const string EET_NS = "http://fs.mfcr.cz/eet/schema/v3";
        private const string DATE_FORMAT = "yyyy-MM-dd'T'HH:mm:sszzz";

        /// <summary>Tržba starší než tolik dní před přijetím dostane varování 5.</summary>
        public const int PAST_DAYS = 5;

        private static readonly Regex s_dic = new Regex(@"^CZ[0-9]{8,10}$");
        private static readonly Regex s_text20 = new Regex(@"^[0-9a-zA-Z\.,:;/#\-_ ]{1,20}$");
        private static readonly Regex s_amount = new Regex(@"^((0|-?[1-9][0-9]{0,7})\.[0-9]{2}|-0\.(0[1-9]|[1-9][0-9]))$");
        private static readonly Regex s_idProvoz = new Regex(@"^[1-9][0-9]{0,5}$");

        private readonly HttpListener m_listener = new HttpListener();
        private readonly X509Certificate2 m_replyCertificate;
        // FIK already given for a BKP, so a repeated sending of the same receipt gets the same FIK.
        private readonly ConcurrentDictionary<string, string> m_fiks = new ConcurrentDictionary<string, string>();

        public EetStandInService(int port)
        {
            Url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/eet/services/EETServiceSOAP/v3";
            m_listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            m_replyCertificate = X509Certificate2.CreateFromPem(ReadResource("reply.crt"), ReadResource("reply.key"));
        }

        /// <summary>Adresa pro MIKROKASA_EET_URL.</summary>
        public string Url { get; }

        /// <summary>Volný port na 127.0.0.1 (pro spuštění z testu).</summary>
        public static int FindFreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            m_listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            if (m_listener.IsListening)
                m_listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            m_listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is HttpListenerException || exception is ObjectDisposedException || exception is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string request;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = reader.ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(Process(request));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.AddHeader("X-Global-Transaction-Id", Guid.NewGuid().ToString("N"));
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("EET stand-in: " + exception.Message);
                context.Response.Abort();
            }
        }

        /// <summary>Zpracuje SOAP požadavek a vrátí podepsanou SOAP odpověď.</summary>
        public string Process(string requestText)
        {
            DateTimeOffset now = DateTimeOffset.Now;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            XmlDocument request = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            try
            {
                request.LoadXml(requestText);
            }
            catch (XmlException)
            {
                return Error(null, null, now, 3, "XML zpráva nevyhověla kontrole XML schématu");
            }

            XmlNamespaceManager names = new XmlNamespaceManager(request.NameTable);
            names.AddNamespace("soap", WsSecurity.SOAP_NS);
            names.AddNamespace("eet", EET_NS);
            XmlElement header = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/eet:Trzba/eet:Hlavicka", names);
            XmlElement data = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/eet:Trzba/eet:Data", names);
            XmlElement pkpElement = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/eet:Trzba/eet:KontrolniKody/eet:pkp", names);
            XmlElement bkpElement = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/eet:Trzba/eet:KontrolniKody/eet:bkp", names);
            string uuid = header?.GetAttribute("uuid_zpravy");
            string bkp = bkpElement?.InnerText.Trim();
            if (header == null || data == null || pkpElement == null || bkpElement == null || !IsValidHeader(header) || !IsValidData(data))
                return Error(uuid, bkp, now, 3, "XML zpráva nevyhověla kontrole XML schématu");

            X509Certificate2 certificate = VerifySignature(request);
            if (certificate == null)
                return Error(uuid, bkp, now, 4, "Neplatný podpis SOAP zprávy");

            byte[] pkp;
            try
            {
                pkp = Convert.FromBase64String(pkpElement.InnerText.Trim());
            }
            catch (FormatException)
            {
                return Error(uuid, bkp, now, 3, "XML zpráva nevyhověla kontrole XML schématu");
            }
            if (bkp != EetSecurityCodes.ComputeBkp(pkp))
                return Error(uuid, bkp, now, 5, "Neplatný kontrolní bezpečnostní kód poplatníka (BKP)");

            string dic = data.GetAttribute("dic_popl");
            string delegatingDic = data.HasAttribute("dic_poverujiciho") ? data.GetAttribute("dic_poverujiciho") : null;
            if (!HasValidDicStructure(dic))
                return Error(uuid, bkp, now, 6, "DIČ poplatníka má chybnou strukturu");
            // A taxpayer can't delegate to itself: the data contradict each other.
            if (delegatingDic == dic)
                return Error(uuid, bkp, now, 8, "Datová zpráva nebyla zpracována kvůli technické chybě nebo chybě dat");

            StringBuilder warnings = new StringBuilder();
            string certificateDic = certificate.GetNameInfo(X509NameType.SimpleName, false);
            if (s_dic.IsMatch(certificateDic ?? "") && certificateDic != dic)
                AppendWarning(warnings, 1, "DIČ poplatníka v datové zprávě se neshoduje s DIČ v certifikátu");
            if (delegatingDic != null && !HasValidDicStructure(delegatingDic))
                AppendWarning(warnings, 2, "Chybný formát DIČ pověřujícího poplatníka");
            if (!VerifyPkp(data, pkp, certificate))
                AppendWarning(warnings, 3, "Chybná hodnota PKP");
            DateTimeOffset revenueTime = DateTimeOffset.ParseExact(data.GetAttribute("dat_trzby"), DATE_FORMAT, CultureInfo.InvariantCulture);
            if (revenueTime > now)
                AppendWarning(warnings, 4, "Datum a čas přijetí tržby je novější než datum a čas přijetí zprávy");
            if (revenueTime < now.AddDays(-PAST_DAYS))
                AppendWarning(warnings, 5, "Datum a čas přijetí tržby je výrazně v minulosti");

            if (header.GetAttribute("overeni") == "true")
                return Error(uuid, bkp, now, 0, "Datovou zprávu evidované tržby v ověřovacím módu se podařilo zpracovat", warnings.ToString());

            string fik = NewFik();
            if (header.GetAttribute("prvni_zaslani") == "false")
                fik = m_fiks.GetOrAdd(bkp, fik);
            else
                m_fiks[bkp] = fik;
            return Sign("<eet:Hlavicka uuid_zpravy=\"" + Escape(uuid) + "\" bkp=\"" + Escape(bkp) + "\" dat_prij=\"" + now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture) + "\"/>"
                + "<eet:Potvrzeni fik=\"" + fik + "\" test=\"true\"/>" + warnings);
        }

        private static bool IsValidHeader(XmlElement header)
        {
            return Guid.TryParse(header.GetAttribute("uuid_zpravy"), out _)
                && DateTimeOffset.TryParseExact(header.GetAttribute("dat_odesl"), DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                && (header.GetAttribute("prvni_zaslani") == "true" || header.GetAttribute("prvni_zaslani") == "false")
                && (!header.HasAttribute("overeni") || header.GetAttribute("overeni") == "true" || header.GetAttribute("overeni") == "false");
        }

        private static bool IsValidData(XmlElement data)
        {
            return s_dic.IsMatch(data.GetAttribute("dic_popl"))
                && (!data.HasAttribute("dic_poverujiciho") || s_dic.IsMatch(data.GetAttribute("dic_poverujiciho")))
                && s_idProvoz.IsMatch(data.GetAttribute("id_provoz"))
                && s_text20.IsMatch(data.GetAttribute("id_pokl"))
                && s_text20.IsMatch(data.GetAttribute("porad_cis"))
                && DateTimeOffset.TryParseExact(data.GetAttribute("dat_trzby"), DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                && s_amount.IsMatch(data.GetAttribute("celk_trzba"))
                && new[] { "urceno_cerp_zuct", "cerp_zuct" }.All(name => !data.HasAttribute(name) || s_amount.IsMatch(data.GetAttribute(name)))
                && (!data.HasAttribute("rezim") || data.GetAttribute("rezim") == "0" || data.GetAttribute("rezim") == "1");
        }

        /// <summary>
        /// Kontrola struktury DIČ: 8 číslic – kontrolní číslice IČO (modulo 11), 10 číslic – rodné
        /// číslo dělitelné 11; 9 číslic (rodná čísla do roku 1953) se nekontrolují.
        /// </summary>
        private static bool HasValidDicStructure(string dic)
        {
            string digits = dic.Substring(2);
            if (digits.Length == 8)
            {
                int sum = 0;
                for (int index = 0; index < 7; index++)
                    sum += (digits[index] - '0') * (8 - index);
                return (11 - sum % 11) % 10 == digits[7] - '0';
            }
            return digits.Length != 10 || long.Parse(digits, CultureInfo.InvariantCulture) % 11 == 0;
        }

        /// <summary>PKP je RSA-SHA256 podpis textu dic_popl|id_provoz|id_pokl|porad_cis|dat_trzby|celk_trzba.</summary>
        private static bool VerifyPkp(XmlElement data, byte[] pkp, X509Certificate2 certificate)
        {
            string plain = string.Join("|", new[] { "dic_popl", "id_provoz", "id_pokl", "porad_cis", "dat_trzby", "celk_trzba" }.Select(data.GetAttribute));
            using (RSA key = certificate.GetRSAPublicKey())
                return key != null && key.VerifyData(Encoding.UTF8.GetBytes(plain), pkp, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>Certifikát z BinarySecurityToken, jehož podpis platí pro tělo zprávy, jinak null.</summary>
        private static X509Certificate2 VerifySignature(XmlDocument request)
        {
            try
            {
                return WsSecurity.Verify(request);
            }
            catch (Exception exception) when (exception is CryptographicException || exception is FormatException)
            {
                return null;
            }
        }

        private string Error(string uuid, string bkp, DateTimeOffset now, int code, string text, string warnings = "")
        {
            return Sign("<eet:Hlavicka" + (uuid == null ? "" : " uuid_zpravy=\"" + Escape(uuid) + "\"") + (string.IsNullOrEmpty(bkp) ? "" : " bkp=\"" + Escape(bkp) + "\"")
                + " dat_odmit=\"" + now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture) + "\"/>"
                + "<eet:Chyba kod=\"" + code.ToString(CultureInfo.InvariantCulture) + "\" test=\"true\">" + Escape(text) + "</eet:Chyba>" + warnings);
        }

        private static void AppendWarning(StringBuilder warnings, int code, string text)
        {
            warnings.Append("<eet:Varovani kod_varov=\"").Append(code.ToString(CultureInfo.InvariantCulture)).Append("\">").Append(Escape(text)).Append("</eet:Varovani>");
        }

        /// <summary>Obálka odpovědi s podpisem těla (WS-Security) klíčem služby.</summary>
        private string Sign(string answer)
        {
            XmlDocument reply = new XmlDocument { PreserveWhitespace = true };
            reply.LoadXml("<soapenv:Envelope xmlns:soapenv=\"" + WsSecurity.SOAP_NS + "\"><soapenv:Header/>"
                + "<soapenv:Body><eet:Odpoved xmlns:eet=\"" + EET_NS + "\">" + answer + "</eet:Odpoved></soapenv:Body></soapenv:Envelope>");
            WsSecurity.Sign(reply, m_replyCertificate);
            return reply.OuterXml;
        }

        /// <summary>FIK: 16 bajtů ve tvaru GUID a 1 bajt navíc (39 znaků), malými písmeny.</summary>
        private static string NewFik()
        {
            return Guid.NewGuid().ToString("D") + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(1)).ToLowerInvariant();
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text ?? "");
        }

        private static string ReadResource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
