// Stand-in for UnionPay's SDK (ObteLix.PayInterface.Unionpay.SDKUtil), which can't be had here: checks
// signMethod 11 (SHA-256 with the secure key set in Web.config as UnionpaySecureKey).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObteLix.PayInterface.Unionpay
{
    public static class SDKUtil
    {
        /// <summary>
        /// signature = sha256(除 signature 外按键名排序的 k=v&amp;… + "&amp;" + sha256(密钥))
        /// </summary>
        public static bool Validate(Dictionary<string, string> data, Encoding encoding)
        {
            string content = string.Join("&", data
                .Where(p => p.Key != "signature")
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            string secureKey = Sha256(ConfigurationManager.AppSettings["UnionpaySecureKey"], encoding);
            return Sha256(content + "&" + secureKey, encoding) == data["signature"];
        }

        private static string Sha256(string text, Encoding encoding)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(encoding.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
