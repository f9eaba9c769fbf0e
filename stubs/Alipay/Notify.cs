// Stand-in for Alipay's notification check (ObteLix.PayInterface.Alipay.Notify), which can't be had here:
// checks the MD5 sign with the key set in Web.config. Alipay's own check of notify_id on its server is
// not here, and RSA (sec_id 0001) is not taken.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObteLix.PayInterface.Alipay
{
    public class Notify
    {
        private readonly string key;

        /// <summary>
        /// MD5 密钥：小区自己的 AlipayKey.小区简称，没有时用 AlipayKey
        /// </summary>
        public Notify(string precinctShortName)
        {
            key = ConfigurationManager.AppSettings["AlipayKey." + precinctShortName] ?? ConfigurationManager.AppSettings["AlipayKey"];
        }

        /// <summary>
        /// 移动支付通知：除 sign、sign_type 和空值外的参数按键名排序拼成 k=v&amp;k=v 再加密钥做 MD5
        /// </summary>
        public bool Verify(SortedDictionary<string, string> para, string notifyId, string sign)
        {
            string content = string.Join("&", para
                .Where(p => p.Key != "sign" && p.Key != "sign_type" && !string.IsNullOrEmpty(p.Value))
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            return !string.IsNullOrEmpty(notifyId) && Md5(content) == sign;
        }

        /// <summary>
        /// WAP 通知：service、v、sec_id、notify_data 按此固定顺序拼接再加密钥做 MD5
        /// </summary>
        public bool VerifyNotify(Dictionary<string, string> para, string sign)
        {
            string content = "service=" + para["service"] + "&v=" + para["v"] + "&sec_id=" + para["sec_id"] + "&notify_data=" + para["notify_data"];
            return Md5(content) == sign;
        }

        /// <summary>
        /// sec_id 为 MD5 时 notify_data 为明文，原样返回
        /// </summary>
        public Dictionary<string, string> Decrypt(Dictionary<string, string> para)
        {
            return para;
        }

        private string Md5(string content)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(content + key)).Select(b => b.ToString("x2")));
            }
        }
    }
}
