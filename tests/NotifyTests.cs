/*
 * End-to-end tests of the payment notification page. SiteFixture starts the site, and each test
 * seeds an unpaid order with NewOrder. The test then builds the body a provider would send, signed
 * the way the site checks it, and posts it with Post. Finally it asserts the reply text and reads
 * the order back. Every provider posts to the same URL, so the page must tell them apart by the
 * body alone. Tests that need extra configuration rows add them with Sql and delete them in a
 * finally block, so later tests see the main database as it was.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Xunit;
using static ServerDemo.Tests.SiteFixture;

namespace ServerDemo.Tests
{
    /// <summary>
    /// Each test seeds its own unpaid order, posts what the provider posts to the started site and reads the answer and the order.
    /// </summary>
    public class NotifyTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// The part before the first -&gt; names the precinct. The precinct-database test swaps in
        /// P2 to route the write-off elsewhere.
        /// </summary>
        private const string Subject = "P1->1幢->101";
        private readonly SiteFixture site;

        public NotifyTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public async Task WeChatPaymentIsWrittenOffQueuesTwoMessagesAndTellsTheParkingPlatform()
        {
            string orderNo = NewOrder();
            string url = Setting("ParkingCloudUrl");
            using (HttpListener parking = new HttpListener())
            {
                // HttpListener prefixes must end with a slash, so the configured URL is cut after
                // its last slash. For example, a URL ending in /cloud/notify listens on /cloud/.
                parking.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
                parking.Start();
                // The wait for the request starts before the post, so the site's call finds a
                // listener. Closing the response lets the site's upload return, and the body read
                // from the request is returned for the check below.
                Task<string> received = parking.GetContextAsync().ContinueWith(t =>
                {
                    using (StreamReader reader = new StreamReader(t.Result.Request.InputStream))
                    {
                        string body = reader.ReadToEnd();
                        t.Result.Response.Close();
                        return body;
                    }
                });
                // Post blocks until the site replies, and the parking call happens while the site
                // handles the notification, so received completes from that call.
                Assert.Equal("success", Post(WeChat(orderNo, "4200001", Subject)));
                Assert.Contains(orderNo, await received);
            }
            AssertPaid(orderNo, "101");
            // Two Wygl_Message rows are expected, which matches the mail and push methods of
            // ChargeDao each inserting one row.
            Assert.Equal(2, Messages(orderNo));
        }

        [Fact]
        public void RepeatedNotificationLeavesTheOrderAsFirstPaid()
        {
            string orderNo = NewOrder();
            Post(WeChat(orderNo, "4200002", Subject));
            // The repeated notification is still answered success. Because WriteOff only updates
            // rows at Status = 0, the first trade number stays.
            Assert.Equal("success", Post(WeChat(orderNo, "4200003", Subject)));
            Assert.Equal("4200002", Order(orderNo)["TradeNo"]);
        }

        [Fact]
        public void OrderOfAPrecinctWithItsOwnDatabaseIsWrittenOffThere()
        {
            const string db = "precinct.db";
            // The precinct file starts empty with the shared schema, so a file left by an earlier
            // run cannot already hold orders.
            File.Delete(Path.Combine(AppData, db));
            Sql(db, File.ReadAllText(Path.Combine(AppData, "schema.sql")));
            string orderNo = NewOrder(db);
            // Maps precinct P2 to the file just created. The order exists only there, not in the
            // main database.
            Sql(MainDb, "INSERT INTO Wygl_System_SubConnConfig (PrecinctShortName, ConnString) VALUES ('P2', 'Data Source=|DataDirectory|precinct.db')");
            try
            {
                // The attach text starts with P2, so the write-off goes to the precinct file
                // through GetPrecinctConnString.
                Assert.Equal("success", Post(WeChat(orderNo, "4200004", "P2->1幢->101")));
                AssertPaid(orderNo, "101", db);
            }
            finally
            {
                // Runs even on failure, so P1 orders in other tests keep using the main database.
                Sql(MainDb, "DELETE FROM Wygl_System_SubConnConfig");
            }
        }

        [Fact]
        public void XinEFuPosPaymentIsAnswered601AndWrittenOffWithItsChannelPayType()
        {
            const string key = "00112233445566778899AABBCCDDEEFF";
            // Stores the AES key where the site reads it through SystemParamValue.getParamValue.
            // @p0 is filled from Sql's extra argument.
            Sql(MainDb, "INSERT INTO System_ParamValue (ParamCode, ParamIndex, ParamValue) VALUES ('3035151030', '1', @p0)", key);
            string orderNo = NewOrder();
            // additionalContent is itself JSON text. Its ordernumber, not the outer orderId,
            // carries the order number.
            string message = new JObject
            {
                ["accountNumber1"] = "POS001", ["orderId"] = "X1", ["payOrderId"] = "X2", ["tradeType"] = "pay.weixin.micropay", ["merchantFee"] = "1000",
                ["additionalContent"] = new JObject { ["ordernumber"] = orderNo, ["transSerial"] = "S5", ["channelType"] = "0074" }.ToString()
            }.ToString();
            // The message is encrypted with the site's own encoder and the seeded key, so both
            // sides agree on the format.
            string body = new JObject { ["tradeType"] = "600", ["tradeMessage"] = AlipayAsynNotify.AESEncode_XinEFu(message, key) }.ToString();
            JObject answer = JObject.Parse(Post(Body(body, "application/json")));
            // The reply is JSON with tradeType 601 and a nested tradeMessage that carries
            // respCode.
            Assert.Equal("601", (string)answer["tradeType"]);
            Assert.Equal("000000", (string)answer["tradeMessage"]["respCode"]);
            // As the test name says, the expected pay type comes from the channel in the message.
            AssertPaid(orderNo, "1032");
            // The decrypted plain message, not the hex posted, is saved as ReturnStr.
            Assert.Equal(message, Order(orderNo)["ReturnStr"]);
        }

        [Fact]
        public void YiShengPaymentIsAnsweredAndWrittenOffAsWeChat()
        {
            string orderNo = NewOrder();
            // tradetrace carries the order number. The reply must match this compact JSON exactly.
            string body = "{\"tradetrace\":\"" + orderNo + "\",\"wtorderid\":\"Y6\",\"wxtransactionid\":\"4200006\"}";
            Assert.Equal("{\"resultcode\":\"00\"}", Post(Body(body, "application/json")));
            AssertPaid(orderNo, "217");
        }

        [Fact]
        public void AllInPayCashierPaymentIsWrittenOffAtItsPayTime()
        {
            string orderNo = NewOrder();
            // Form pairs are key then value. The paytime field is read as yyyyMMddHHmmss.
            Assert.Equal("success", Post(Form("appid", "A7", "cusid", "C7", "cusorderid", orderNo, "trxid", "T7", "trxcode", "VSP511", "trxstatus", "0000", "paytime", "20261201081500")));
            AssertPaid(orderNo, "215");
            // PayTime stores the provider's time from the form, not the time of the post.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 15, 0), Order(orderNo)["PayTime"]);
            // Only one message row is expected here, unlike the two on the WeChat path.
            Assert.Equal(1, Messages(orderNo));
        }

        [Fact]
        public void YiShengCloudCashierPaymentIsWrittenOffByTheLast16DigitsOfItsTrace()
        {
            string orderNo = NewOrder();
            string bizData = "{\"pcTrace\":\"PC8\",\"payFunc\":\"ALIPAY\",\"tradeDate\":\"20261201\",\"tradeTime\":\"081500\"}";
            // orgTrace puts ORG before the order number, so the site must take the order number
            // from the end of the trace.
            string body = new JObject { ["orgTrace"] = "ORG" + orderNo, ["bizData"] = bizData }.ToString();
            Assert.Equal("{\"tradeRetCode\":\"000000\"}", Post(Body(body, "application/json")));
            AssertPaid(orderNo, "215");
        }

        [Fact]
        public void EverbrightPaymentIsWrittenOffWithItsPayType()
        {
            string orderNo = NewOrder();
            string reqdata = "{\"merOrderNo\":\"" + orderNo + "\",\"order_status\":\"3\",\"transacNo\":\"G9\",\"payType\":\"1\"}";
            // reqdata is Base64 of UTF-8 JSON whose merOrderNo names the order. The expected reply
            // is plain ok.
            Assert.Equal("ok", Post(Form("reqdata", Convert.ToBase64String(Encoding.UTF8.GetBytes(reqdata)), "sign", "S9")));
            AssertPaid(orderNo, "98");
        }

        [Fact]
        public void UnionPayBillPaidByWeChatIsWrittenOff()
        {
            string orderNo = NewOrder();
            // billNo is the order number behind a 3194 prefix. targetSys WXPay is expected to give
            // pay type 345.
            Assert.Equal("SUCCESS", Post(Form("billNo", "3194" + orderNo, "billStatus", "PAID", "targetSys", "WXPay")));
            AssertPaid(orderNo, "345");
        }

        [Fact]
        public void AlipayWapNotificationIsVerifiedAndWrittenOff()
        {
            string orderNo = NewOrder();
            string notifyData = "<notify><out_trade_no>" + orderNo + "</out_trade_no><trade_no>A0</trade_no><trade_status>TRADE_SUCCESS</trade_status><subject>"
                + Subject + "</subject><total_fee>0.01</total_fee></notify>";
            // Lowercase hex MD5 over service, v, sec_id and notify_data in that fixed order, with
            // the Alipay key appended. This is the same content that Notify.VerifyNotify hashes.
            string sign = Hash(MD5.Create(), "service=alipay.wap.trade.create.direct&v=1.0&sec_id=MD5&notify_data=" + notifyData + Setting("AlipayKey"));
            Assert.Equal("success", Post(Form("service", "alipay.wap.trade.create.direct", "v", "1.0", "sec_id", "MD5", "notify_data", notifyData, "sign", sign)));
            AssertPaid(orderNo, "99");
            Assert.Equal(1, Messages(orderNo));
        }

        [Fact]
        public void AlipayMobileNotificationIsVerifiedAndWrittenOffOnlyWhenItsSubjectNamesThePrecinct()
        {
            string orderNo = NewOrder(), withoutPrecinct = NewOrder();
            Assert.Equal("success", Post(AlipayMobile(orderNo, Setting("AlipayKey"))));
            AssertPaid(orderNo, "99");
            // With a subject of just P1, without the -> parts, a correctly signed notification is
            // answered fail and the order stays at status 0.
            Assert.Equal("fail", Post(AlipayMobile(withoutPrecinct, Setting("AlipayKey"), "P1")));
            Assert.Equal(0, Convert.ToInt32(Order(withoutPrecinct)["Status"]));
        }

        [Fact]
        public void UnionPayWapNotificationIsVerifiedAndWrittenOff()
        {
            string orderNo = NewOrder();
            Assert.Equal("success", Post(UnionPayWap(orderNo, Setting("UnionpaySecureKey"))));
            AssertPaid(orderNo, "98");
            Assert.Equal(1, Messages(orderNo));
        }

        [Fact]
        public void AllInPayNotificationIsVerifiedAndWrittenOff()
        {
            string orderNo = NewOrder();
            // Signed and posted with the same timestamp, so the RSA check passes.
            Assert.Equal("success", Post(AllInPay(orderNo, "20261201081500")));
            AssertPaid(orderNo, "100");
        }

        [Fact]
        public void ForgedNotificationsAreAnsweredFailAndLeaveTheOrderUnpaid()
        {
            string alipay = NewOrder(), unionPay = NewOrder(), allInPay = NewOrder();
            // Each body is well formed but either signed with another key or, for AllInPay, posted
            // with a timestamp other than the signed one. All three must be answered fail with no
            // write-off.
            Assert.Equal("fail", Post(AlipayMobile(alipay, "another-key")));
            Assert.Equal("fail", Post(UnionPayWap(unionPay, "another-key")));
            Assert.Equal("fail", Post(AllInPay(allInPay, "20261201081501")));
            Assert.All(new[] { alipay, unionPay, allInPay }, orderNo => Assert.Equal(0, Convert.ToInt32(Order(orderNo)["Status"])));
        }

        [Fact]
        public void Sm2BankCallbackIsAnsweredSignedAndEncryptedAndWritesOffPaidOrdersOnly()
        {
            // One SM2 key pair stands for both sides. The site gets the private key from the
            // seeded parameters and uses it to decrypt, to sign, and through the derived public
            // key to encrypt the reply. The test can therefore read and check the reply with the
            // same pair.
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1")), new SecureRandom()));
            AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
            // Seeds the company row, then parameter index 2 with the signing user ID and index 3
            // with the private key as hex.
            Sql(MainDb, "INSERT INTO System_Company (CompanyID) VALUES (192)");
            Sql(MainDb, "INSERT INTO System_ParamValue (ParamCode, ParamIndex, ParamValue) VALUES ('30350208', '2', 'SRC192'), ('30350208', '3', @p0)",
                ((ECPrivateKeyParameters)key.Private).D.ToString(16));
            try
            {
                string paid = NewOrder(), unpaid = NewOrder(), forged = NewOrder();
                // The reply has the same layout as the request: signature hex, |+|, then
                // ciphertext hex. Order numbers in the callback carry a leading W.
                string[] answer = Post(Sm2Callback(key, "W" + paid, "02")).Split(new[] { "|+|" }, StringSplitOptions.None);
                JObject reply = JObject.Parse(Encoding.UTF8.GetString(Sm2(false, key.Private, Hex.Decode(answer[1]))));
                Assert.Equal("000000", (string)reply["head"]["respCode"]);
                Assert.Equal("M1", (string)reply["head"]["msgId"]);
                SM2Signer signer = new SM2Signer();
                signer.Init(false, new ParametersWithID(key.Public, Encoding.UTF8.GetBytes("SRC192")));
                // The signature covers the ciphertext hex text, not the plain JSON. Hex is ASCII,
                // so its length equals its byte count.
                signer.BlockUpdate(Encoding.UTF8.GetBytes(answer[1]), 0, answer[1].Length);
                Assert.True(signer.VerifySignature(Hex.Decode(answer[0])));
                AssertPaid(paid, "201");

                // Status 01 is answered but leaves the order unpaid, while 02 above writes it off.
                Post(Sm2Callback(key, "W" + unpaid, "01"));
                Assert.Equal(0, Convert.ToInt32(Order(unpaid)["Status"]));
                // The signature 00 fails the check, so the reply is fail and nothing is written.
                Assert.Equal("fail", Post(Sm2Callback(key, "W" + forged, "02", "00")));
                Assert.Equal(0, Convert.ToInt32(Order(forged)["Status"]));
            }
            finally
            {
                // Only the company row is removed; the parameter rows stay.
                Sql(MainDb, "DELETE FROM System_Company");
            }
        }

        private string Post(HttpContent content)
        {
            // Blocks on .Result, so each test has the reply before it reads the database. Every
            // provider posts to the same page.
            return site.Client.PostAsync("AlipayAsynNotify.aspx", content).Result.Content.ReadAsStringAsync().Result;
        }

        private static HttpContent Body(string text, string contentType)
        {
            return new StringContent(text, Encoding.UTF8, contentType);
        }

        private static HttpContent Form(params string[] pairs)
        {
            // Values alternate key and value. Integer halving drops an odd last item; for example,
            // 5 items give 2 fields.
            return new FormUrlEncodedContent(Enumerable.Range(0, pairs.Length / 2).Select(i => new KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1])));
        }

        private static HttpContent WeChat(string orderNo, string transactionId, string attach)
        {
            // attach carries the subject that the site takes the precinct from.
            return Body("<xml><return_code>SUCCESS</return_code><mch_id>1900000109</mch_id><attach>" + attach + "</attach><transaction_id>" + transactionId
                + "</transaction_id><out_trade_no>" + orderNo + "</out_trade_no><result_code>SUCCESS</result_code></xml>", "text/xml");
        }

        private static HttpContent AlipayMobile(string orderNo, string key, string subject = Subject)
        {
            // Parameters other than sign and sign_type, in ordinal key order, joined with & and
            // followed directly by the key, as Notify.Verify hashes. notify_id must be non-empty
            // for that check to pass.
            string sign = Hash(MD5.Create(), "notify_id=N1&os=ios&out_trade_no=" + orderNo + "&subject=" + subject + "&trade_no=A1&trade_status=TRADE_FINISHED" + key);
            return Form("notify_id", "N1", "os", "ios", "out_trade_no", orderNo, "subject", subject, "trade_no", "A1", "trade_status", "TRADE_FINISHED", "sign", sign, "sign_type", "MD5");
        }

        private static HttpContent UnionPayWap(string orderNo, string secureKey)
        {
            // The keys are already in ordinal order. The signature is SHA-256 over this string,
            // then &, then the SHA-256 hex of the secure key, matching SDKUtil.Validate.
            string signed = "orderId=" + orderNo + "&queryId=Q2&reqReserved=" + Subject + "&respCode=00&signMethod=11";
            string signature = Hash(SHA256.Create(), signed + "&" + Hash(SHA256.Create(), secureKey));
            return Form("orderId", orderNo, "queryId", "Q2", "reqReserved", Subject, "respCode", "00", "signMethod", "11", "signature", signature);
        }

        /// <summary>Signed over timestamp 20261201081500; another timestamp makes a tampered notification.</summary>
        private HttpContent AllInPay(string orderNo, string timestamp)
        {
            string rps = "{\"status\":\"OK\",\"returnValue\":{\"orderNo\":\"" + orderNo + "\",\"payOrderNo\":\"AP3\",\"ext\":\"P1-%3E1-%3E101\"}}";
            // The signed text is sysid, the URL-escaped rps and the fixed timestamp run together.
            // The site's check fails when the posted timestamp differs.
            byte[] signed = Encoding.UTF8.GetBytes("S3" + Uri.EscapeDataString(rps) + "20261201081500");
            ISigner signer = SignerUtilities.GetSigner("SHA1withRSA");
            // The private half of site.AllInPayKey signs, and the site checks with the public key
            // of the certificate it loads.
            signer.Init(true, site.AllInPayKey.Private);
            signer.BlockUpdate(signed, 0, signed.Length);
            return Form("sysid", "S3", "timestamp", timestamp, "rps", rps, "sign", Convert.ToBase64String(signer.GenerateSignature()));
        }

        /// <summary>Signed by the bank's key unless a forged signature is given.</summary>
        private static HttpContent Sm2Callback(AsymmetricCipherKeyPair key, string orderNo, string orderStatus, string forgedSign = null)
        {
            // head.msgId is echoed in the reply, and body carries the order number and status.
            string json = "{\"head\":{\"msgId\":\"M1\",\"channelId\":\"C1\"},\"body\":{\"orderNo\":\"" + orderNo + "\",\"orderStatus\":\"" + orderStatus + "\"}}";
            string cipher = Hex.ToHexString(Sm2(true, key.Public, Encoding.UTF8.GetBytes(json)));
            SM2Signer signer = new SM2Signer();
            signer.Init(true, new ParametersWithID(key.Private, Encoding.UTF8.GetBytes("SRC192")));
            signer.BlockUpdate(Encoding.UTF8.GetBytes(cipher), 0, cipher.Length);
            // A forged signature replaces the real one but keeps a valid ciphertext, so only the
            // signature check can reject it.
            return Body((forgedSign ?? Hex.ToHexString(signer.GenerateSignature())) + "|+|" + cipher, "text/plain");
        }

        private static byte[] Sm2(bool encrypt, ICipherParameters key, byte[] data)
        {
            SM2Engine engine = new SM2Engine();
            // Encryption needs a random source; decryption takes the key as it is.
            engine.Init(encrypt, encrypt ? new ParametersWithRandom(key, new SecureRandom()) : key);
            return engine.ProcessBlock(data, 0, data.Length);
        }

        private static string Hash(HashAlgorithm algorithm, string text)
        {
            // Lowercase hex, the form the site's MD5 and SHA-256 checks compare against.
            return string.Concat(algorithm.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static void AssertPaid(string orderNo, string payType, string db = MainDb)
        {
            DataRow order = Order(orderNo, db);
            // Converted because SQLite can return the integer column as a long.
            Assert.Equal(1, Convert.ToInt32(order["Status"]));
            Assert.Equal(payType, order["PayType"]);
        }

        private static int Messages(string orderNo)
        {
            // Counts queued message rows for the order in the main database only, where AddMessage
            // writes them.
            return Convert.ToInt32(Sql(MainDb, "SELECT COUNT(*) FROM Wygl_Message WHERE OrderNo = @p0", orderNo).Rows[0][0]);
        }
    }
}
