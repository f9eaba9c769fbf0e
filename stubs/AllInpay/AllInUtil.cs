// Stand-in for AllInPay's SDK helper (ObteLix.PayInterface.AllInpay.AllInUtil), which can't be had here:
// SHA1withRSA checks against the certificate at AllInConfig.CertPath, and the URL encoding they sign.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace ObteLix.PayInterface.AllInpay
{
    public static class AllInUtil
    {
        /// <summary>
        /// ext 中代替 ( 的全角括号
        /// </summary>
        public const string LEFTParentheses = "（";

        /// <summary>
        /// ext 中代替 ) 的全角括号
        /// </summary>
        public const string RightParentheses = "）";

        /// <summary>
        /// 用通联证书的公钥验 SHA1withRSA 签名（Base64）
        /// </summary>
        public static bool verify(string data, string sign)
        {
            X509Certificate2 cert = new X509Certificate2(HostingEnvironment.MapPath(AllInConfig.CertPath));
            using (RSA rsa = cert.GetRSAPublicKey())
            {
                return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(sign), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// UTF-8 URL 编码，%XX 为大写
        /// </summary>
        public static string UrlEncoderUpper(string value)
        {
            return Regex.Replace(HttpUtility.UrlEncode(value, Encoding.UTF8), "%[0-9a-f]{2}", m => m.Value.ToUpperInvariant());
        }
    }
}
