/*
 * Receives asynchronous payment-result callbacks from several payment channels on a single ASP.NET
 * page and posts each confirmed payment to the property billing system. Page_Load first calls
 * JudgeFrom, which reads the raw request body through GetData and maps it to a payType code from 0
 * to 10. For codes 0–4 the page then verifies the callback through GetPostAndVerify. It extracts
 * the order number, trade number and status in a per-channel branch, normalises success to
 * "TRADE_SUCCESS", calls ChargeDao.AlipayCharge and writes the acknowledgement text that channel
 * expects. The page keeps no fields, so each request carries its own loggers and DAO instances,
 * and the hex and AES helpers at the end serve only the payType 5 channel.
 */
using SydeBex.Entity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Web;
using System.Security.Cryptography;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using WyglClass.Charge;
using ObteLix.PayInterface;
using ObteLix.PayInterface.Alipay;
using SydeBex.BLL.Charge;
using ObteLix.PayInterface.Unionpay;
using ObteLix.PayInterface.AllInpay;
using WyglClass.ParingCloud;

namespace ServerDemo
{
    /// <summary>
    /// Web Forms page with Page_Load as its only event handler. Because it declares no instance
    /// fields, nothing is carried from one callback to the next and every request is handled from
    /// scratch.
    /// </summary>
    public class AlipayAsynNotify : System.Web.UI.Page
    {
        /// <summary>
        /// 验证支付宝返回异步通知
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="common"></param>
        /// <param name="aliNotify"></param>
        /// <returns></returns>
        private bool GetPostAndVerify(int flag, Common common, Notify aliNotify)
        {
            // Stays false unless a branch sets it, so any flag outside 0–5 yields false. Page_Load
            // only calls this method for payType 0–4, which makes the flag 5 branch unreachable
            // from the shown caller.
            bool result = false;
            if (flag == 1)
            {
                // Form fields are copied into a key-ordered dictionary for payType 1. The posted
                // notify_id and sign values are handed to Notify.Verify separately alongside the
                // full field set.
                SortedDictionary<string, string> sortedDictionary = GetRequestPostIos();
                // An empty form writes "无通知参数" and returns false. Page_Load then also writes
                // "fail", so the response body holds both texts back to back.
                if (sortedDictionary.Count>0)
                {
                    result = aliNotify.Verify(sortedDictionary, Request.Form["notify_id"], Request.Form["sign"]);
                }
                else
                {
                    common.AddLog("支付宝移动支付无通知参数", 2);
                    Response.Write("无通知参数");
                }
            }
            else if(flag==0)
            {
                // payType 0 uses an unordered dictionary of the same form fields and passes only
                // the posted sign to VerifyNotify.
                Dictionary<string, string> sArrayNotifyData = GetRequestPost();
                //验证参数
                if (sArrayNotifyData.Count > 0)
                {
                    result = aliNotify.VerifyNotify(sArrayNotifyData, Request.Form["sign"]);
                }
                else
                {
                    common.AddLog("支付宝Wap支付无通知参数", 2);
                    Response.Write("无通知参数");
                }

            }
            else if (flag == 2)
            {
               //商户接收银联银行通知数据
                Dictionary<string, string> sArrayNotifyData = GetRequestPostUnionpay();
                //验证参数
                if (sArrayNotifyData.Count > 0)
                {
                    // UnionPay callbacks are validated over every posted form field, with UTF-8 as
                    // the encoding.
                    result = SDKUtil.Validate(sArrayNotifyData, Encoding.UTF8);
                }
                else
                {
                    common.AddLog("银联Wap支付无通知参数", 2);
                    Response.Write("无通知参数");
                }
            }
            else if (flag == 3)
            {
                //商户接收通联支付通知数据
                Dictionary<string, string> sArrayNotifyData = GetRequestPostAllInpay();
                //验证参数
                if (sArrayNotifyData.Count > 0)
                {
                    // Compares the posted sign with the "strSign" string that
                    // GetRequestPostAllInpay composes. That method always adds at least its fixed
                    // keys, so whenever it returns normally the count check passes and the
                    // empty-parameter branch is not reached.
                    result = AllInUtil.verify(sArrayNotifyData["strSign"], sArrayNotifyData["sign"]);
                }
                else
                {
                    common.AddLog("通联支付无通知参数", 2);
                    Response.Write("无通知参数");
                }
            }
            else if(flag == 4)
            {
                // payType 4 is accepted without any check of the request contents.
                return true;
            }
            else if(flag == 5)
            {
                return true;
            }
            // Reached only by flags 0–3. The result is whatever the verifier returned, or false
            // when the form was empty.
            return result;
        }

        /// <summary>
        /// Processing order matters. The body must be read by JudgeFrom before any branch parses
        /// it, because `request` is the only copy of the body that the payType 4–10 branches use.
        /// Verification runs before parsing, and parsing before settlement. A branch that writes
        /// its own reply returns early, and every other path ends in the shared status chain at the
        /// bottom.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The precinct short name read here is used only to build Notify for the Alipay
            // verification and decryption. The name used for settlement comes from the parsed
            // subject later on.
            string sPrecinctShortName = Request.Form["PrecinctShortName"];

            //日志路径
            Common common = new Common();
            common.AddLog("PrecinctShortName="+ sPrecinctShortName);
            string request = "";
            // `request` receives the whole body as UTF-8 text and is reused below for
            // channel-specific parsing (XML, JSON, or query-string form).
            int payType = JudgeFrom(out request);
            string payCenterName = "";
            // The readable channel name serves only as a prefix for log lines and messages. An
            // unknown payType leaves it empty.
            if (payType == 1)
            {
                payCenterName = "支付宝移动支付";
            }
            else if (payType == 0)//支付宝 WAP
            { 
                payCenterName = "支付宝Wap支付";
            }
            else if (payType == 2)//银联WAP
            {
                payCenterName = "银联Wap支付";
            }
            else if (payType == 3)//通联支付
            {
                payCenterName = "通联支付";
            }
            else if (payType == 4)//微信
            {
                payCenterName = "微信支付";
            }
            else if (payType == 5)//信E付
            {
                payCenterName = "信E付POS";
            }
            else if (payType == 6)//易生
            {
                payCenterName = "易生支付";
            }
            else if (payType == 7)//通联收银宝
            {
                payCenterName = "通联收银宝支付";
            }
            else if (payType == 8)//易生收银宝
            {
                payCenterName = "易生云收银";
            }
            else if (payType == 9)//光大
            {
                payCenterName = "光大支付";
            }
            else if (payType == 10)//银联
            {
                payCenterName = "银联支付";
            }

            #region//特定公司回调判断
            // Thanks to && short-circuiting, the company lookup query runs only for payType 0. A
            // callback for that company in this format is checked with SM2 signing and encryption
            // rather than Notify.
            if (payType == 0 && GetCompanyID() == 192)
            {
                try
                {
                    // The source id and the secret key are both read from system parameters and
                    // passed to the SM2 helper, which handles verifying, decrypting, encrypting
                    // and signing in this block.
                    string sSourceId = PublicFuction.CNullToStr((new SystemParamValue()).getParamValue("30350208", "2"));
                    string sSecretKey = PublicFuction.CNullToStr((new SystemParamValue()).getParamValue("30350208", "3"));
                    CryptoHelper.SM2CryptoUtil sm2 = new CryptoHelper.SM2CryptoUtil(sSecretKey, sSourceId);
                    // The body has the layout "signature|+|ciphertext". For example,
                    // "SIG|+|CIPHER" splits into ["SIG","CIPHER"]. A body without the separator
                    // makes responseArr[1] throw, and the empty catch then lets processing
                    // continue on the generic path.
                    string[] responseArr = request.Split(new string[] { "|+|" }, StringSplitOptions.RemoveEmptyEntries);
                    //验证签名
                    if (!sm2.Verify2(responseArr[1], responseArr[0]))
                    {
                        common.AddLog(payCenterName + "交易验证失败", 2);
                        Response.Write("fail");
                        return;
                    }
                    //对取值进行解密
                    string decryptedText = sm2.Decrypt2(responseArr[1]);
                    JObject jsonResult = (JObject)JsonConvert.DeserializeObject(decryptedText);
                    // Only orderStatus "02" is settled inside this block. Any other status leaves
                    // the try and continues into the generic verification and parsing below.
                    if (PublicFuction.CNullToStr(jsonResult["body"]["orderStatus"]) == "02")
                    {
                        //交易成功回调
                        string sOrderNo = PublicFuction.CNullToStr(jsonResult["body"]["orderNo"]);
                        // The first character of orderNo is taken as the trade type and the
                        // remainder as the real order number. For example, "A12345" gives type "A"
                        // and order "12345". The trade number is set equal to that order number.
                        string sTradeType = sOrderNo.Substring(0,1);
                        sOrderNo = sOrderNo.Substring(1);
                        string sTradeNo = sOrderNo;
                        string sTradeStatus = "TRADE_SUCCESS";
                        int isUsingDBAccess = GetIsUsingDBAccess();
                        string newPayType = "";
                        ChargeDao cDao = new ChargeDao();
                        string payRet = cDao.AlipayCharge(sOrderNo, 0
                                                            , "", "", 0
                                                            , sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                                            , sTradeStatus, 0, "201"
                                                            , isUsingDBAccess, "", "", sTradeType, "", "", 1
                                                            , 0, 0, "", ref newPayType);
                        // The log message is built from the same values that were passed to
                        // AlipayCharge, with the billing result appended.
                        string message = string.Format(payCenterName + " 物业系统销账 订单号：{0} 银联交易号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, payRet);
                        common.AddLog(message);

                        // The acknowledgement echoes msgId and channelId from the request head,
                        // with respCode "000000" and an empty body.
                        string sBody = "{\"head\": {\"version\": \"1.0.0\",\"trancode\": \"paycallback\",\"msgId\": \"" 
                        + PublicFuction.CNullToStr(jsonResult["head"]["msgId"]) 
                        + "\",\"channelId\": \"" + PublicFuction.CNullToStr(jsonResult["head"]["channelId"]) 
                        + "\",\"respCode\": \"000000\",\"respMsg\": \"success\"},\"body\": {}}";

                        // The reply is encrypted first and the ciphertext signed afterwards. It is
                        // sent in the same "signature|+|ciphertext" layout as the request.
                        string sEncrypt = sm2.Encrypt2(sBody);
                        string sSign = sm2.Sign2(sEncrypt);
                        string sValue = sSign + "|+|" + sEncrypt;

                        Response.Write(sValue);
                        return;
                    }
                }
                catch { }
                
            }
            #endregion

            // Defaults to true, so payType 5–10 are never passed to GetPostAndVerify and go
            // straight to parsing.
            bool bVerified = true;
            // Only payType 0–4 reach the verifier. Each Notify instance is bound to the precinct
            // short name taken from the form.
            if (payType != 5 && payType != 6 && payType != 7 && payType != 8 && payType != 9 && payType != 10)
            {
                #region//提交到支付宝

                Notify aliNotify = new Notify(sPrecinctShortName);
                bVerified = this.GetPostAndVerify(payType, common, aliNotify);

                #endregion
            }

            if (bVerified)
            {
                // These defaults are what AlipayCharge receives whenever a channel branch does not
                // set a value. sTotalFee is filled only for payType 0, and `dt` only for payType 7
                // and 8.
                string sOrderNo = "";
                string sTradeNo = "";
                string sTradeStatus = "";
                string sSubject = "";
                string sTotalFee = "";

                string orderId = "";
                string payOrderId = "";
                string channelPayType = "";
                string tradeType = "";
                decimal tradeFee = 0;
                DateTime dt = DateTime.Now;

                #region 1.参数解析
                // payType 1 reads the callback straight from form fields. The subject is
                // URL-decoded because its "->" segments are split later.
                if (payType == 1)//支付宝 IOS，回调
                {
                    sOrderNo = Request.Form["out_trade_no"];
                    sTradeNo = Request.Form["trade_no"];
                    sTradeStatus = Request.Form["trade_status"];
                    sSubject = HttpUtility.UrlDecode(Request.Form["subject"]);
                }
                else if (payType == 0)//支付宝 WAPI 回调
                {
                    // payType 0 reads the form again, decrypts it through Notify and parses the
                    // notify_data XML. With XmlResolver set to null, no external resources are
                    // loaded while parsing.
                    Dictionary<string, string> sArray_NotifyData = GetRequestPost();
                    Notify aliNotify = new Notify(sPrecinctShortName);
                    sArray_NotifyData = aliNotify.Decrypt(sArray_NotifyData);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(sArray_NotifyData["notify_data"]);
                    // Each of these five nodes must be present. A missing node makes
                    // SelectSingleNode return null, and the InnerText access then throws.
                    sOrderNo = xmlDoc.SelectSingleNode("/notify/out_trade_no").InnerText;
                    sTradeNo = xmlDoc.SelectSingleNode("/notify/trade_no").InnerText;
                    sTradeStatus = xmlDoc.SelectSingleNode("/notify/trade_status").InnerText;
                    sSubject = xmlDoc.SelectSingleNode("/notify/subject").InnerText;
                    sTotalFee = xmlDoc.SelectSingleNode("/notify/total_fee").InnerText;
                    common.AddLog(xmlDoc.OuterXml);
                }
                else if (payType == 2)//
                {
                    //商户接收银联银行通知数据       
                    //商品详情info
                    sSubject =  Request.Form["reqReserved"];
                    //交易号
                    sTradeNo = Request.Form["queryId"];
                    //合同号
                    sOrderNo = Request.Form["orderId"];
                    //折算交易状态
                    sTradeStatus = Request.Form["respCode"];
                }
                else if (payType == 3)
                {
                    Dictionary<string, string> sArray_NotifyData = GetRequestPostAllInpay();

                    //记录扩展参数日志
                    sSubject = sArray_NotifyData["ext"];
                    // Restores the parentheses that the channel sends encoded as AllInUtil's
                    // placeholder tokens, so the subject can be split on "->" later.
                    sSubject = sSubject.Replace(AllInUtil.LEFTParentheses, "(");
                    sSubject = sSubject.Replace(AllInUtil.RightParentheses, ")");
                    common.AddLog("扩展参数 ext=" + sArray_NotifyData["ext"]);

                    sTradeNo = sArray_NotifyData["payOrderNo"];
                    sOrderNo = sArray_NotifyData["orderNo"];
                    sTradeStatus = sArray_NotifyData["status"];

                    // A non-OK status is extended to "status:errorCode:message", for example
                    // "FAIL:E1:msg". That value never equals "OK", so it ends up in the final
                    // failure branch and is written back as the reply.
                    if (!sTradeStatus.ToUpper().Equals("OK"))
                    {
                        sTradeStatus = sTradeStatus + ":" + sArray_NotifyData["errorCode"] + ":" + sArray_NotifyData["message"];
                    }
                }
                else if(payType == 4)
                {
                    //解析返回信息
                    SortedDictionary<string, string> treeDictionary = GetRequestPostWxpay(request);

                    // For payType 4 the attach field doubles as the subject and must carry the
                    // precinct short name as its first "->" segment. All four keys must exist in
                    // the parsed XML, otherwise the indexer throws KeyNotFoundException.
                    sSubject = treeDictionary["attach"];
                    sTradeNo = treeDictionary["transaction_id"];
                    sOrderNo = treeDictionary["out_trade_no"];
                    sTradeStatus = treeDictionary["result_code"];
                }
                else if(payType == 5)
                {
                    //信E付
                    string sSecretKey = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("3035151030", "1"));//密钥
                    // Without a configured key this channel cannot be decrypted, so the page
                    // replies "fail" and returns before any parsing.
                    if (PublicFuction.CNullToStr(sSecretKey) == "")
                    {
                        common.AddLog(payCenterName + "信E付POS解密密钥未配置", 2);
                        Response.Write("fail");
                        return;
                    }
                    new Common().AddLog("信E付POS解密密钥已读取",2);
                    //解析支付通知
                    PosPayTrade item = JsonConvert.DeserializeObject<PosPayTrade>(request);
                    //解密
                    string json = AESDecrypt_XinEFu(item.tradeMessage, sSecretKey);
                    if (string.IsNullOrEmpty(json))
                    {
                        common.AddLog(payCenterName + "解密失败",2);
                        Response.Write("fail");
                    }
                    //解析详细信息
                    PosTradeMessage model = JsonConvert.DeserializeObject<PosTradeMessage>(json);
                    // additionalContent is a JSON string nested inside the decrypted JSON and is
                    // deserialised separately to reach the order number, the POS serial and the
                    // channel type.
                    AdditionalContent additionalInfo = JsonConvert.DeserializeObject<AdditionalContent>(model.additionalContent);
                    if (PublicFuction.CNullToStr(additionalInfo.ordernumber) == "")
                    {
                        common.AddLog(payCenterName + "解密失败或者订单号不存在",2);
                        Response.Write("fail");
                    }
                    else
                    {
                        common.AddLog("解密成功： " + json,2);
                        sSubject = PublicFuction.CNullToStr(model.accountNumber1);//商品标题（POS付款单号）
                        sOrderNo = PublicFuction.CNullToStr(additionalInfo.ordernumber);//订单号
                        sTradeNo = PublicFuction.CNullToStr(additionalInfo.transSerial);//POS交易流水号
                        orderId = PublicFuction.CNullToStr(model.orderId);//订单号
                        payOrderId = PublicFuction.CNullToStr(model.payOrderId);//第三方订单号
                        channelPayType = PublicFuction.CNullToStr(additionalInfo.channelType);//通道类型
                        tradeType = PublicFuction.CNullToStr(model.tradeType);//业务类型
                        // The merchant fee is divided by 100 before use, so 1250 becomes 12.50.
                        tradeFee = PublicFuction.CNullToDec(model.merchantFee) / 100;//交易金额
                        SydeBex.BLL.Charge.ChargeOrder chargeBLL = new SydeBex.BLL.Charge.ChargeOrder();
                        SydeBex.Entity.Charge.ChargeOrderE chargeE = new SydeBex.Entity.Charge.ChargeOrderE();
                        chargeE.OrderNo = sOrderNo;
                        chargeE.ReturnStr = json;
                        // The full decrypted JSON is stored on the order before settlement, so the
                        // raw notification is kept even if billing fails afterwards.
                        chargeBLL.UpdateReturnStr(chargeE);
                    }
                }
                else if(payType == 6)
                {
                    // payType 6 sends JSON. The wxtransactionid field is stored in tradeType, and
                    // its prefix later selects the channel code.
                    JObject model = JObject.Parse(request);
                    sOrderNo = PublicFuction.CNullToStr(model["tradetrace"]);
                    sTradeNo = PublicFuction.CNullToStr(model["wtorderid"]);
                    tradeType = PublicFuction.CNullToStr(model["wxtransactionid"]);
                }
                else if (payType == 7)
                {
                    // payType 7 sends a form-encoded body, which is split by hand into a JObject
                    // without URL-decoding. For "a=1&b=2", "a" maps to "1". A pair without "="
                    // throws on tArr[1], and a repeated key makes JObject.Add throw.
                    JObject dicts = new JObject();
                    var arr = request.Split('&');
                    for (int i = 0; i < arr.Length; i++)
                    {
                        var tArr = arr[i].Split('=');
                        dicts.Add(tArr[0], tArr[1]);
                    }
                    sOrderNo = PublicFuction.CNullToStr(dicts["cusorderid"]);
                    sTradeNo = PublicFuction.CNullToStr(dicts["trxid"]);
                    tradeType = PublicFuction.CNullToStr(dicts["trxcode"]);
                    sTradeStatus = PublicFuction.CNullToStr(dicts["trxstatus"]);
                    string s = PublicFuction.CNullToStr(dicts["paytime"]);
                    // paytime must be exactly 14 digits in yyyyMMddHHmmss form. The
                    // format-and-reparse on the next line keeps the value at whole-second
                    // precision.
                    dt = DateTime.ParseExact(s, "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture);
                    dt = Convert.ToDateTime(dt.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else if (payType == 8)
                {
                    JObject model = JObject.Parse(request);
                    sOrderNo = PublicFuction.CNullToStr(model["orgTrace"]);
                    // The order number is the last 16 characters of orgTrace, so a 20-character
                    // trace drops its first 4. A trace shorter than 16 characters makes Substring
                    // throw.
                    sOrderNo = sOrderNo.Substring(sOrderNo.Length - 16, 16);
                    string bizData = PublicFuction.CNullToStr(model["bizData"]);
                    JObject dicts = JObject.Parse(bizData);
                    sTradeNo = PublicFuction.CNullToStr(dicts["pcTrace"]);
                    tradeType = PublicFuction.CNullToStr(dicts["payFunc"]);
                    // The date and time fields are joined into one 14-digit string so they can be
                    // parsed with the same format as payType 7.
                    string s = PublicFuction.CNullToStr(dicts["tradeDate"]) + PublicFuction.CNullToStr(dicts["tradeTime"]);
                    dt = DateTime.ParseExact(s, "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture);
                    dt = Convert.ToDateTime(dt.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else if (payType == 9)
                {
                    var encode = Encoding.GetEncoding("UTF-8"); //使用的编码格式
                    // Takes the text between "reqdata=" and the next "&", which is empty if no "&"
                    // follows. It is then URL-decoded, Base64-decoded as UTF-8 and parsed as a
                    // flat JSON object of strings.
                    string reqdata = MidStrEx_New(request, "reqdata=", "&");
                    reqdata = HttpUtility.UrlDecode(reqdata);//先解url编码
                    common.AddLog("光大支付reqdata：" + reqdata);
                    reqdata = encode.GetString(Convert.FromBase64String(reqdata));//再解base64
                    common.AddLog("光大支付reqdata解析：" + reqdata);
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(reqdata);
                    sOrderNo = dict["merOrderNo"];
                    sTradeStatus = dict["order_status"];
                    sTradeNo = dict["transacNo"];
                    channelPayType = dict["payType"];
                }
                else if (payType == 10)
                {
                    string merOrderId = "";
                    // The order number is billNo, or else merOrderId, with its first 4 characters
                    // removed. For example, "ABCD123456" becomes "123456". When neither is present
                    // the order number stays empty, and it is reused as the trade number.
                    if (PublicFuction.CNullToStr(Request["billNo"]) != "") {
                        merOrderId = Request["billNo"].Substring(4);
                    }
                    else if(PublicFuction.CNullToStr(Request["merOrderId"]) != "")
                    {
                        merOrderId = Request["merOrderId"].Substring(4);
                    }
                    sOrderNo = merOrderId;
                    sTradeNo = merOrderId;
                    // The billNo form takes its status from billStatus, and the channel code
                    // depends only on whether the raw body contains "WXPay". The other form turns
                    // "TRADE_SUCCESS" into "PAID", so both forms meet the same PAID check below.
                    if ((PublicFuction.CNullToStr(Request["billNo"]) != ""))
                    {
                        sTradeStatus = Request["billStatus"];
                        /*交易类型：P1011银联正扫（23,46）
        P1012银联反扫（23,48）
        P1051微信正扫（25,63）
        P1052微信反扫（25,64）
        P1061支付宝正扫（26,None）
        P1062支付宝反扫（26,None）
        */
                        channelPayType = request.Contains("WXPay") ? "345" : "346";
                    }
                    else
                    {
                        sTradeStatus = Request["status"];
                        if (sTradeStatus == "TRADE_SUCCESS")
                        {
                            sTradeStatus = "PAID";
                        }

                        channelPayType = "345";
                    }   
                }
                #endregion

                #region//判断是否需要走分小区库的销账

                // GetIsUsingDBAccess runs its query once per callback, and the result is passed
                // through to every AlipayCharge call that uses it.
                int isUsingDBAccess = this.GetIsUsingDBAccess();
                ChargeDao cDao = new ChargeDao();
                // A subject with more than two "->" segments supplies the precinct short name as
                // its first segment. For example, "P01->fee->room" gives "P01". payType 9 and 10
                // never set a subject, so the split yields one empty segment and they fall to
                // their own branches.
                string[] subjects = System.Text.RegularExpressions.Regex.Split(sSubject, "->");
                string strPrecinctShortName = string.Empty;
                if (subjects.Length > 2)
                {
                    strPrecinctShortName = subjects[0];

                    if (string.IsNullOrEmpty(strPrecinctShortName))
                    {
                        common.AddLog(payCenterName + "项目简称为空", 2);
                        Response.Write("fail");
                    }
                }
                else if(payType == 4)
                {
                    // For payType 4 the first segment is used even without any separator, so an
                    // attach value with no "->" becomes the whole precinct short name.
                    strPrecinctShortName = subjects[0];
                    if (string.IsNullOrEmpty(strPrecinctShortName))
                    {
                        common.AddLog(payCenterName + "微信支付项目简称为空", 2);
                        Response.Write("fail");
                    }
                }
                else if (payType == 9)//光大支付
                {
                    common.AddLog("光大银行订单号:" + sOrderNo + ",开始销账，trade_status：" + sTradeStatus);
                    // Only status "3" settles here, with the channel code picked from the posted
                    // payType value and "100" as the fallback. Any other status continues into the
                    // shared status chain below with an empty precinct name.
                    if (sTradeStatus == "3")
                    {
                        sTradeStatus = "TRADE_SUCCESS";
                        string newPayType = "";
                        string sNewPayType = "100";
                        //光大使用微信支付
                        if (channelPayType == "1")
                        {
                            sNewPayType = "98";
                        }
                        //中行使用杭州通联公司微信支付
                        if (channelPayType == "2")
                        {
                            sNewPayType = "112";
                        }
                        //中行使用杭州通联公司支付宝支付
                        if (channelPayType == "3")
                        {
                            sNewPayType = "113";
                        }
                        //中行使用易生公司支付宝支付
                        if (channelPayType == "5")
                        {
                            sNewPayType = "217";
                        }
                        // This AlipayCharge overload takes a fee and a payment order id instead of
                        // the integer flags used by the 21-argument calls, and the reply is "ok".
                        string payRet = cDao.AlipayCharge(sOrderNo,0,"",0,sTradeNo,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            sTradeStatus,0,sNewPayType,isUsingDBAccess,strPrecinctShortName,"","0","","", payOrderId, tradeFee, ref newPayType);
                        string message = string.Format(payCenterName + " 物业系统销账光大支付 订单号：{0} 订单号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, payRet);
                        common.AddLog(message);
                        Response.Write("ok");
                        return;

                    }
                }
                else if(payType == 10 && sTradeStatus == "PAID")
                {
                    sTradeStatus = "TRADE_SUCCESS";
                    string newPayType = "";
                    string payRet = cDao.AlipayCharge(sOrderNo, 0, ""
                        , "", 0, sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        ,sTradeStatus, 0, channelPayType, 0, "", ""
                        , "0", "", "", 1, 0, 0, "", ref newPayType);
                    string message = string.Format(payCenterName + " 物业系统销账 订单号：{0} 通联订单号：{1} 交易状态：{2} 销账结果：{3}"
                        , sOrderNo, sTradeNo, sTradeStatus, payRet);
                    common.AddLog(message);
                    Response.Write("SUCCESS");
                    return;
                }
                else
                {
                    // Rejects payType 0–3 whose subject lacks three segments, and payType 10
                    // callbacks whose status is not PAID. Channels 5–8 carry no subject and go on
                    // to their own settlement branches.
                    if (payType != 5 && payType != 6 && payType != 7 && payType != 8)
                    {
                        common.AddLog(payCenterName + "商户商品名称格式不正确", 2);
                        Response.Write("fail");
                        return;
                    }
                }
                // A finished trade is settled with code "99" and no fee amount, and no
                // notification is sent afterwards.
                if (sTradeStatus == "TRADE_FINISHED")
                {
                    string newPayType = "";
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", "", 0, sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, "99", isUsingDBAccess, strPrecinctShortName,"","0","","", 1, 0, 0, "", ref newPayType);
                    string message = string.Format(payCenterName+" 物业系统销账 订单号：{0} 支付宝交易号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    Response.Write("success");
                }
                else if (sTradeStatus == "TRADE_SUCCESS")
                {
                    //通知智慧停车平台支付成功
                    new ParkingCloud().NotifyOrderStatusToParking(sOrderNo);

                    //支付成功 调销账接口
                    string newPayType = "";
                    // Only this branch passes sTotalFee, which is non-empty for payType 0 alone.
                    // The flag 1 channels send no fee here, so the converted value is used.
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", "", PublicFuction.CNullToDec(sTotalFee), sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, "99", isUsingDBAccess, strPrecinctShortName, "", "0", "", "", 1, 0, 0, "", ref newPayType);
                    string message = string.Format(payCenterName + " 物业系统销账 订单号：{0} 支付宝交易号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    //销账成功 调服务推送消息
                    if (returnMsg == "0000" || returnMsg == "2004" || returnMsg == "2005")
                    {
                        cDao.AlipaySendMail(sOrderNo, sTradeNo);
                    }
                    Response.Write("success");
                }
                else if (sTradeStatus == "00" && payType == 2)
                {
                    sTradeStatus = "TRADE_SUCCESS";
                    //支付成功 调销账接口
                    string newPayType = "";
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", "", 0, sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, "98", isUsingDBAccess, strPrecinctShortName,"","0","","", 1, 0, 0, "", ref newPayType);
                    string message = string.Format(payCenterName+" 物业系统销账 订单号：{0} 银联交易号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    //销账成功 调服务推送消息
                    if (returnMsg == "0000" || returnMsg == "2004" || returnMsg == "2005")
                    {
                        cDao.AlipaySendMail(sOrderNo, sTradeNo);
                    }
                    Response.Write("success");
                }
                else if (sTradeStatus.ToUpper().Equals("OK") && payType == 3)//通联支付返回成功
                {
                    sTradeStatus = "TRADE_SUCCESS";
                    //支付成功 调销账接口
                    string newPayType = "";
                    // payType 3 settles with code "100". Unlike the Alipay and UnionPay branches,
                    // it sends no mail afterwards.
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", "", 0, sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, "100", isUsingDBAccess, strPrecinctShortName,"","0","","",1, 0, 0, "", ref newPayType);
                    string message = string.Format(payCenterName+" 物业系统销账 订单号：{0} 通联订单号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    Response.Write("success");
                }
                else if (sTradeStatus.ToUpper().Equals("SUCCESS") && payType == 4)//微信支付返回成功
                {
                    //通知智慧停车平台支付成功
                    new ParkingCloud().NotifyOrderStatusToParking(sOrderNo);

                    sTradeStatus = "TRADE_SUCCESS";
                    //支付成功 调销账接口
                    string newPayType = "";
                    // Unlike the other 21-argument calls, which pass 1, this one passes 101 as the
                    // 17th argument.
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", "", 0, sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, "101", isUsingDBAccess, strPrecinctShortName,"","0","","",101, 0, 0, "", ref newPayType);
                    string message = string.Format(payCenterName+" 物业系统销账 订单号：{0} 微信订单号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    //推送消息
                    cDao.AlipayPayMessage(sOrderNo);
                    //销账成功 调服务推送消息
                    if (returnMsg == "0000" || returnMsg == "2004" || returnMsg == "2005")
                    {
                        cDao.AlipaySendMail(sOrderNo, sTradeNo);
                    }
                    Response.Write("success");
                }
                else if (payType == 5 && sTradeNo != "")
                {
                    //信E付POS 销账
                    sTradeStatus = "TRADE_SUCCESS";
                    string newPayType = "103";
                    if(channelPayType == "0074")
                    {
                        // Within channelType "0074", the trade type is what separates the two
                        // codes.
                        if(tradeType == "pay.weixin.micropay"){
                            newPayType = "1032"; //微信被扫
                        }else{
                            newPayType = "1031"; //微信主扫
                        }
                    }
                    if(channelPayType == "0031" || channelPayType == "0053" || channelPayType == "0030" || channelPayType == "0046")
                    {
                        newPayType = "1032"; //微信被扫
                    }
                    if(channelPayType == "0051" || channelPayType == "0052" || channelPayType == "0061")
                    {
                        newPayType = "1031"; //微信主扫
                    }
                    if(channelPayType == "0024")
                    {
                        newPayType = "1"; //支付宝主扫
                    }
                    if(channelPayType == "0035")
                    {
                        newPayType = "4"; //支付宝被扫
                    }
                    //支付成功 调销账接口
                    string newPayTypes = "";
                    common.AddLog("subject： " + sSubject +
                        "out_trade_no：" + sOrderNo +
                        "trade_no：" + sTradeNo +
                        "orderId：" + orderId +
                        "payOrderId：" + payOrderId +
                        "channelType：" + channelPayType +
                        "tradeType：" + tradeType);
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", 0, sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, newPayType, isUsingDBAccess, strPrecinctShortName, "", "0", channelPayType, orderId, payOrderId, tradeFee, ref newPayTypes);
                    // On either of these two results AlipayCharge is called exactly once more,
                    // after blocking the request thread for 30 seconds. The second result is the
                    // one that gets logged.
                    if(returnMsg == "2004" || returnMsg == "2005")
                    {
                        Thread.Sleep(30000); //返回交易处理中则等30秒再次销账
                        returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", 0, sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, newPayType, isUsingDBAccess, strPrecinctShortName, "", "0", channelPayType, orderId, payOrderId, tradeFee, ref newPayTypes);
                    }
                    string message = string.Format(payCenterName + " 物业系统销账 订单号：{0} 信E付POS订单号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    // The timestamp goes in through Replace rather than string.Format, because the
                    // JSON braces would be read as format items and make Format throw.
                    var jsonSign = "{\"tradeType\":\"601\",\"tradeMessage\":{\"systemTime\":\"{0}\",\"respCode\":\"000000\",\"message\":\"成功\"}}";
                    Response.Write(jsonSign.Replace("{0}", DateTime.Now.ToDateTimeString()));
                }
                else if (payType == 6 && sTradeNo != "")
                {
                    //易生 销账
                    sTradeStatus = "TRADE_SUCCESS";
                    string newPayType = ""; 
                    // In this branch tradeType holds the wxtransactionid field. An empty value
                    // does not start with "420" and therefore gets "215".
                    if (tradeType.StartsWith("420"))
                    {
                        newPayType = "217"; //使用分本公司的微信通道号
                    } else
                    {
                        newPayType = "215"; //使用分本公司的支付宝通道号
                    }                    
                    
                    
                    string newPayTypes = "";
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", 0, sTradeNo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, newPayType, isUsingDBAccess, strPrecinctShortName, "", "0", channelPayType, orderId, payOrderId, tradeFee, ref newPayTypes);
                    string message = string.Format(payCenterName + " 物业系统销账 订单号：{0} 易生订单号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    var jsonSign = "{\"resultcode\":\"00\"}";
                    Response.Write(jsonSign);
                }
                else if (payType == 7 && sTradeStatus == "0000")
                {
                    //通联收银宝 销账
                    sTradeStatus = "TRADE_SUCCESS";
                    string newPayType = ""; 
                    if(tradeType == "VSP501")
                    {
                        newPayType = "217"; //使用分本公司的微信通道号
                    } else
                    {
                        newPayType = "215"; //使用分本公司的支付宝通道号
                    }
                    
                    string newPayTypes = "";
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", 0, sTradeNo, dt.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, newPayType, isUsingDBAccess, strPrecinctShortName, "", "0", channelPayType, orderId, payOrderId, tradeFee, ref newPayTypes);
                    string message = string.Format(payCenterName + " 物业系统销账 订单号：{0} 通联收银宝订单号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    cDao.AlipaySendMail(sOrderNo, sTradeNo);
                    string jsonSign = "success";
                    Response.Write(jsonSign);
                }
                else if (payType == 8 && sTradeNo != "")
                {
                    //易生云收银 销账
                    sTradeStatus = "TRADE_SUCCESS";
                    // Any trade type containing neither "WECHAT" nor "ALIPAY" keeps the default
                    // code "1".
                    string newPayType = "1";
                    if (tradeType.Contains("WECHAT"))
                    {
                        newPayType = "217"; //使用分本公司的微信通道号
                    }
                    else if(tradeType.Contains("ALIPAY"))
                    {
                        newPayType = "215"; //使用分本公司的支付宝通道号
                    }
                
                    string newPayTypes = "";
                    string returnMsg = cDao.AlipayCharge(sOrderNo, 0, "", 0, sTradeNo, dt.ToString("yyyy-MM-dd HH:mm:ss"), sTradeStatus, 0, newPayType, isUsingDBAccess, strPrecinctShortName, "", "0", channelPayType, orderId, payOrderId, tradeFee, ref newPayTypes);
                    string message = string.Format(payCenterName + " 物业系统销账 订单号：{0} 易生订单号：{1} 交易状态：{2} 销账结果：{3}", sOrderNo, sTradeNo, sTradeStatus, returnMsg);
                    common.AddLog(message);
                    var jsonResult = "{\"tradeRetCode\":\"000000\"}";
                    Response.Write(jsonResult);
                }
                else
                {
                    // The status alone is logged and also written back as the reply, so a caller
                    // that sent an unrecognised status receives it echoed.
                    string message = string.Format(payCenterName+" 交易失败 合同号：{0} 支付宝交易号：{1} 交易状态：{2}", sOrderNo, sTradeNo, sTradeStatus);
                    common.AddLog(sTradeStatus, 2);
                    Response.Write(sTradeStatus);
                }
                #endregion
            }
            else
            {
                // Reached when GetPostAndVerify returned false for payType 0–4.
                common.AddLog(payCenterName +"交易验证失败", 2);
                Response.Write("fail");
            }

        }

        /// <summary>
        /// 根据开头与结尾进行截取
        /// </summary>
        /// <param name="sourse"></param>
        /// <param name="startstr">开始</param>
        /// <param name="endstr">结尾</param>
        /// <returns></returns>
        public static string MidStrEx_New(string sourse, string startstr, string endstr)
        {
            // The look-behind and look-ahead leave the delimiters out of the match, and the lazy
            // quantifier stops at the first end marker. For example, ("a=1&reqdata=XYZ&b=2",
            // "reqdata=", "&") gives "XYZ". Both markers are inserted as regex text, so
            // metacharacters in them act as pattern syntax, and no match gives "".
            Regex rg = new Regex("(?<=(" + startstr + "))[.\\s\\S]*?(?=(" + endstr + "))", RegexOptions.Multiline | RegexOptions.Singleline);
            return rg.Match(sourse).Value;
        }

        /// <summary>
        /// 是否使用分小区库访问
        /// </summary>
        /// <returns></returns>
        public int GetIsUsingDBAccess()
        {
            // Returns 1 when the sub-connection configuration table has at least one row,
            // otherwise 0. All rows are loaded only to count them.
            int is_using_DBAccess = 0;
            string ss = "SELECT * FROM Wygl_System_SubConnConfig";
            System.Data.DataTable dt = new System.Data.DataTable();
            DataSource.Query(ss, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                is_using_DBAccess = 1;
            }
            return is_using_DBAccess;
        }

        public int GetCompanyID()
        {
            // Takes the first column of the first row and returns 0 when the table is empty.
            int iCompanyID = 0;
            string strSql = "select CompanyID from System_Company with(nolock)";
            System.Data.DataTable dt = new System.Data.DataTable();
            DataSource.Query(strSql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                iCompanyID = PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return iCompanyID;

        }

        /// <summary>
        /// 获取支付宝POST过来通知消息，并以“参数名=参数值”的形式组成数组
        /// </summary>
        /// <returns>request回来的信息组成的数组</returns>
        public Dictionary<string, string> GetRequestPost()
        {
            // Copies every form field into a dictionary. Repeated form keys arrive as one
            // comma-joined value from Request.Form, so Add does not see duplicates.
            int i = 0;
            Dictionary<string, string> sArray = new Dictionary<string, string>();
            System.Collections.Specialized.NameValueCollection coll;
            //Load Form variables into NameValueCollection variable.
            coll = Request.Form;

            // Get names of all forms into a string array.
            String[] requestItem = coll.AllKeys;

            for (i = 0; i < requestItem.Length; i++)
            {
                sArray.Add(requestItem[i], Request.Form[requestItem[i]]);
            }

            return sArray;
        }

        /// <summary>
        /// Same copy as GetRequestPost, but the resulting dictionary is ordered by key.
        /// </summary>
        public SortedDictionary<string, string> GetRequestPostIos()
        {
            int i = 0;
            SortedDictionary<string, string> sortedDictionary = new SortedDictionary<string, string>();
            System.Collections.Specialized.NameValueCollection coll;
            //Load Form variables into NameValueCollection variable.
            coll = Request.Form;

            // Get names of all forms into a string array.
            String[] requestItem = coll.AllKeys;

            for (i = 0; i < requestItem.Length; i++)
            {
                sortedDictionary.Add(requestItem[i], Request.Form[requestItem[i]]);
            }

            return sortedDictionary;
        }

        /// <summary>
        /// 获取银联WAP POST过来通知消息，并以“参数名=参数值”的形式组成数组
        /// </summary>
        /// <returns>request回来的信息组成的数组</returns>
        public Dictionary<string, string> GetRequestPostUnionpay()
        {
            // Same copy of all form fields, used for UnionPay signature validation and nothing
            // else.
            Dictionary<string, string> sArray = new Dictionary<string, string>();
            System.Collections.Specialized.NameValueCollection coll;
            //Load Form variables into NameValueCollection variable.
            coll = Request.Form;

            // Get names of all forms into a string array.
            String[] requestItem = coll.AllKeys;

            for (int i = 0; i < requestItem.Length; i++)
            {
                sArray.Add(requestItem[i], Request.Form[requestItem[i]]);
            }

            return sArray;
        }

        /// <summary>
        /// 获取通联支付回调消息，并以“参数名=参数值”的形式组成数组
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetRequestPostAllInpay()
        {
            // The four posted fields are added first, so the dictionary is never empty when the
            // method returns. rps must be JSON whose returnValue is itself a JSON string,
            // otherwise JObject.Parse throws.
            Dictionary<string, string> dicts = new Dictionary<string, string>();

            dicts.Add("sysid", PublicFuction.CNullToStr(Request.Form["sysid"]));
            dicts.Add("timestamp", PublicFuction.CNullToStr(Request.Form["timestamp"]));
            dicts.Add("sign", PublicFuction.CNullToStr(Request.Form["sign"]));
            dicts.Add("rps", PublicFuction.CNullToStr(Request.Form["rps"]));
            
            // The signed text is sysid, then the upper-case URL-encoding of rps, then timestamp,
            // joined in that exact order. AllInUtil.verify checks the posted sign against this
            // string.
            string strSign = dicts["sysid"] + AllInUtil.UrlEncoderUpper(dicts["rps"]) + dicts["timestamp"];
            dicts.Add("strSign", strSign);

            string rps = dicts["rps"];
            JObject rpsJson = JObject.Parse(rps);

            string returnValue = PublicFuction.CNullToStr(rpsJson["returnValue"]);
            JObject returnValueJson = JObject.Parse(returnValue);
            dicts.Add("orderNo", PublicFuction.CNullToStr(returnValueJson["orderNo"]));
            dicts.Add("payOrderNo", PublicFuction.CNullToStr(returnValueJson["payOrderNo"]));
            // ext and message are URL-decoded here, so callers receive plain text. The three order
            // fields are copied as they are.
            dicts.Add("ext", HttpUtility.UrlDecode(PublicFuction.CNullToStr(returnValueJson["ext"])));

            dicts.Add("status", PublicFuction.CNullToStr(rpsJson["status"]));
            dicts.Add("errorCode", PublicFuction.CNullToStr(rpsJson["errorCode"]));
            dicts.Add("message", HttpUtility.UrlDecode(PublicFuction.CNullToStr(rpsJson["message"])));

            return dicts;

        }

        public SortedDictionary<string, string> GetRequestPostWxpay(string req)
        {
            // Duplicate element names overwrite each other, and the last one wins.
            SortedDictionary<string, string> dicts = new SortedDictionary<string, string>();

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(req);

            // Only the children of the first node are read. If the body begins with an XML
            // declaration, that declaration is the first node and no fields are collected. The
            // XmlElement cast throws on any text or comment child.
            XmlNode xmlNode = xmldoc.FirstChild;  //获取根节点的所有子节点
            XmlNodeList nodeList = xmlNode.ChildNodes;
            foreach (XmlNode node in nodeList)
            {
                XmlElement xe = (XmlElement)node;

                dicts[xe.Name] = xe.InnerText;
            }

            // return_code must be present, otherwise the indexer throws KeyNotFoundException. Both
            // paths return the same dictionary.
            if (dicts["return_code"] != "SUCCESS")
            {
                return dicts;
            }

            return dicts;
        }

        /// <summary>
        /// Logs the request path, all form fields as "key:value" joined by commas, and then the raw
        /// body. Any exception is logged at level 2 rather than thrown.
        /// </summary>
        private void PrintLog()
        {
            Common common = new Common();
            try
            {
                common.AddLog(this.Request.Url.AbsolutePath);

                var keys = this.Request.Form.AllKeys;
                string all = string.Empty;
                for (int i = 0; i < keys.Length; i++)
                {
                    all += keys[i] + ":" + this.Request.Form[keys[i]] + ",";
                }

                if (all.Length > 0)
                {
                    all = all.Substring(0, all.Length - 1);
                    common.AddLog(all);
                }

                if (Request.InputStream != null)
                {
                    var buffer = new byte[Request.InputStream.Length];
                    Request.InputStream.Read(buffer, 0, buffer.Length);
                    var vls = System.Text.Encoding.UTF8.GetString(buffer);
                    common.AddLog(vls);
                }
            }
            catch (Exception ex)
            {
                common.AddLog(ex.Message + " " + ex.StackTrace, 2);
            }
        }

        /// <summary>
        /// 获取Stream中的数据
        /// </summary>
        /// <returns></returns>
        public string GetData()
        {
            string s = "";
            // The position is reset first because the stream may already have been read. After the
            // using block the request stream is disposed, so this can serve as the only full read
            // of the body.
            System.Web.HttpContext.Current.Request.InputStream.Position = 0;
            using (var stream = System.Web.HttpContext.Current.Request.InputStream)
            {
                byte[] inputStream = new byte[stream.Length];
                stream.Read(inputStream, 0, (int)stream.Length);
                s = System.Text.Encoding.UTF8.GetString(inputStream);
            }
            return s;
        }
        
        /// <summary>
        /// 判断是哪个平台
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        private int JudgeFrom(out string req)
        {
            // Each check is a separate if in a fixed order, so the last matching test decides the
            // code. For example, a body containing both "notify_id=" and "reqdata" yields 9. A
            // body matching nothing yields 0, and the body is logged at level 2 in every case.
            int flag = 0;
            req = "";
            if (Request.InputStream != null)
            {
                req = GetData();
                if (req.Contains("os=ios"))//IOS支付宝
                {
                    flag = 1;
                }
                if(req.Contains("notify_id="))//支付宝WAP
                {
                    flag = 1;
                }
                if (!string.IsNullOrEmpty(Request.Form["reqReserved"]))//银联Wap
                {
                    flag = 2;//2
                }
                //通联
                if (req.Contains("sysid="))
                {
                    flag = 3;
                }
                if (req.Contains("mch_id"))//微信WAP
                {
                    flag = 4;
                }
                if (req.Contains("tradeType"))//信E付POS
                {
                    flag = 5;
                }
                if (req.Contains("tradetrace") && req.Contains("wtorderid"))//易生
                {
                    flag = 6;
                }
                if (req.Contains("cusid") && req.Contains("appid"))//通联收银宝
                {
                    flag = 7;
                }
                if (req.Contains("orgTrace") && req.Contains("bizData"))//易生云收银
                {
                    flag = 8;
                }
                if (req.Contains("reqdata"))//光大
                {
                    flag = 9;
                }
                // The Request indexer also looks beyond the form, so a billNo or merOrderId found
                // anywhere in the request selects 10 over every earlier match.
                if (!string.IsNullOrEmpty(Request["billNo"]) || !string.IsNullOrEmpty(Request["merOrderId"]))//银联
                {
                    flag = 10;
                }

                new Common().AddLog("回调参数" + req, 2);

            }

            return flag;
        }

        private void PrintPostFrom(Dictionary<string, string> dicts)
        {
            // Joins the pairs as "key:value," and trims the trailing comma, so {a:1, b:2} is
            // logged as "a:1,b:2".
            string log = "";
            foreach (var dict in dicts)
            {
                log = log + dict.Key + ":" + dict.Value + ",";
            }

            if (log.Length > 0)
            {
                log = log.Substring(0, log.Length - 1);
            }

            Common common = new Common();
            common.AddLog(log);
        }

        #region 信E付POS加密解密
        /// <summary>
        /// 信E付支付加密算法
        /// </summary>
        /// <param name="encryptString">加密明文</param>
        /// <param name="encryptKey">加密秘钥</param>
        /// <returns>Hex格式密文</returns>
        public static string AESEncode_XinEFu(string encryptString, string encryptKey)
        {
            // An empty or null plaintext returns null instead of throwing.
            if (String.IsNullOrEmpty(encryptString))
                return null;
            byte[] bytesToEncode = Encoding.UTF8.GetBytes(encryptString);
            RijndaelManaged rDel = new RijndaelManaged();
            // The key comes from a hex string, so 32 hex characters give a 16-byte key and 64 give
            // a 32-byte key. RijndaelManaged with its default 128-bit block is AES here. With ECB
            // and PKCS7, a 2-byte plaintext pads to one block and comes out as 32 upper-case hex
            // characters.
            rDel.Key = strToToHexByte(encryptKey);
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = rDel.CreateEncryptor();
            byte[] encoded = cTransform.TransformFinalBlock(bytesToEncode, 0, bytesToEncode.Length);
            return byteToHexStr(encoded);
        }

        /// <summary>
        /// 信E付支付解密
        /// </summary>
        /// <param name="toDecrypt">加密密文</param>
        /// <param name="encryptKey">加密秘钥</param>
        /// <returns>UTF-8明文</returns>
        public static string AESDecrypt_XinEFu(string toDecrypt, string encryptKey)
        {
            // Both the key and the ciphertext are hex text. A wrong key or corrupted data makes
            // TransformFinalBlock throw CryptographicException, which is not caught here or in
            // Page_Load.
            byte[] keyArray = strToToHexByte(encryptKey);
            byte[] toEncryptArray = strToToHexByte(toDecrypt);
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = rDel.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Encoding.UTF8.GetString(resultArray);
        }

        ///<summary>
        /// 把16进制数组转换成字符出
        ///</summary>
        ///<param name="bytes">待加密的Byte[]</param>
        ///<returns>结果字符串</returns>
        public static string byteToHexStr(byte[] bytes)
        {
            // Each byte becomes two upper-case hex digits, so {0x0A, 0xFF} gives "0AFF". A null
            // array gives "".
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    returnStr += bytes[i].ToString("X2");
                }
            }
            return returnStr;
        }

        ///<summary>
        /// 把字符出转换成16进制数组
        ///</summary>
        ///<param name="hexString">待加密的字符串</param>
        ///<returns>结果字符串</returns>
        private static byte[] strToToHexByte(string hexString)
        {
            // Spaces are removed first, so "0A FF" becomes {0x0A, 0xFF}. Each pair of characters
            // is parsed as base-16, and a non-hex character makes Convert.ToByte throw
            // FormatException.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
        #endregion

    }
}
