/*
 * Test fixture that deletes the site's main SQLite database, writes a new self-signed certificate
 * into App_Data, runs start.sh from the repository root and polls over HTTP until the site
 * answers. Dispose stops the site with SIGTERM. Static helpers read appSettings from Web.config
 * and run parameterized SQL on App_Data databases. NewOrder and Order build on Sql. Root is found
 * by walking up from the test binary directory until start.sh appears, and AppData and Setting
 * depend on it.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;
using Mono.Data.Sqlite;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ServerDemo.Tests
{
    /// <summary>
    /// Starts the site with start.sh on a fresh database (and a fresh AllInPay certificate) and stops it with SIGTERM.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public const string MainDb = "wygl.db";
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string AppData = Path.Combine(Root, "src", "App_Data");
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };
        public readonly AsymmetricCipherKeyPair AllInPayKey;
        private readonly Process site;
        private static int orderCount;

        public SiteFixture()
        {
            // File.Delete does nothing when the file is absent, so a first run also works.
            File.Delete(Path.Combine(AppData, MainDb));
            // The certificate and key are written before the process starts, and the key pair
            // stays available to tests.
            AllInPayKey = WriteAllInPayCertificate();
            site = Process.Start(new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root, UseShellExecute = false });
            // Polls once a second and throws after three minutes, or at once if the process has
            // exited, instead of hanging.
            for (DateTime end = DateTime.Now.AddMinutes(3); !Answers(); Thread.Sleep(1000))
            {
                if (DateTime.Now > end || site.HasExited) throw new InvalidOperationException("the site did not start");
            }
        }

        public static string Setting(string key)
        {
            // Reloads the file on every call. First throws if no add element has this key.
            return XDocument.Load(Path.Combine(Root, "src", "Web.config")).Descendants("add")
                .First(a => (string)a.Attribute("key") == key).Attribute("value").Value;
        }

        /// <summary>Runs SQL (values as @p0, @p1, …) on a database file in App_Data.</summary>
        public static DataTable Sql(string db, string sql, params object[] values)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(AppData, db)))
            using (SqliteCommand cmd = new SqliteCommand(sql, conn))
            {
                conn.Open();
                // Values bind by position, so values[0] becomes @p0.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                DataTable dt = new DataTable();
                // Reads every row into memory. Statements that return no rows give an empty table.
                dt.Load(cmd.ExecuteReader());
                return dt;
            }
        }

        /// <summary>An unpaid order with a new 16-digit order no.</summary>
        public static string NewOrder(string db = MainDb)
        {
            // For example, the third call at 03-10 14:05:09 gives "0310140509" + "000003". The
            // static interlocked counter keeps numbers distinct within the process, but past
            // 999999 the number grows beyond 16 digits.
            string orderNo = DateTime.Now.ToString("MMddHHmmss") + Interlocked.Increment(ref orderCount).ToString("000000");
            Sql(db, "INSERT INTO Wygl_Charge_Order (OrderNo, Status) VALUES (@p0, 0)", orderNo);
            return orderNo;
        }

        public static DataRow Order(string orderNo, string db = MainDb)
        {
            // Rows[0] throws if no order matches.
            return Sql(db, "SELECT * FROM Wygl_Charge_Order WHERE OrderNo = @p0", orderNo).Rows[0];
        }

        public void Dispose()
        {
            // Waits for kill itself, then up to 60 seconds for the site to exit.
            Process.Start("kill", "-TERM " + site.Id).WaitForExit();
            site.WaitForExit(60000);
        }

        private bool Answers()
        {
            try
            {
                // Any success status counts as started. Connection failures surface through Result
                // as AggregateException and mean "not yet".
                return Client.GetAsync("AlipayAsynNotify.aspx").Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private static AsymmetricCipherKeyPair WriteAllInPayCertificate()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
            X509V3CertificateGenerator cert = new X509V3CertificateGenerator();
            cert.SetSerialNumber(BigInteger.One);
            cert.SetIssuerDN(new X509Name("CN=AllInPay test"));
            cert.SetSubjectDN(new X509Name("CN=AllInPay test"));
            // The certificate is valid from one day before generation to one day after.
            cert.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cert.SetNotAfter(DateTime.UtcNow.AddDays(1));
            cert.SetPublicKey(key.Public);
            File.WriteAllBytes(Path.Combine(AppData, "allinpay.cer"), cert.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private)).GetEncoded());
            return key;
        }

        private static string FindRoot(string dir)
        {
            // Trimming the trailing slash lets GetDirectoryName step up one level. If no ancestor
            // holds start.sh, dir eventually becomes null and the call throws.
            return File.Exists(Path.Combine(dir, "start.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }
    }
}
