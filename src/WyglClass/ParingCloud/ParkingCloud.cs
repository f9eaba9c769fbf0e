/*
 * Tells the parking platform that an order is paid. It posts the JSON {orderNo, status: "paid"} to
 * the ParkingCloudUrl setting and logs the platform's raw answer. Exceptions from the request are
 * caught and logged as type 2 errors rather than passed to the caller.
 */
using System;
using System.Configuration;
using System.Net;
using System.Text;
using COSystemLib;
using Newtonsoft.Json;

namespace WyglClass.ParingCloud
{
    public class ParkingCloud
    {
        /// <summary>
        /// 通知智慧停车平台订单已支付（地址见 Web.config ParkingCloudUrl），失败只记日志
        /// </summary>
        public void NotifyOrderStatusToParking(string orderNo)
        {
            Common common = new Common();
            try
            {
                using (WebClient client = new WebClient())
                {
                    // UTF-8 keeps Chinese text in the answer readable in the log.
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string answer = client.UploadString(ConfigurationManager.AppSettings["ParkingCloudUrl"],
                        JsonConvert.SerializeObject(new { orderNo = orderNo, status = "paid" }));
                    common.AddLog("通知停车平台 订单号：" + orderNo + " 返回：" + answer);
                }
            }
            catch (Exception ex)
            {
                common.AddLog("通知停车平台失败 订单号：" + orderNo + " " + ex.Message, 2);
            }
        }
    }
}
