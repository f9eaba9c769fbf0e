/*
 * Writes off online payments in Wygl_Charge_Order and queues payment messages in Wygl_Message.
 * Both AlipayCharge overloads pass only the order number, trade number, pay time, pay type and the
 * two routing values to WriteOff. WriteOff picks a precinct database through GetPrecinctConnString
 * when asked to, and marks the order paid only if it is still unpaid. It then reports 0000, 2001
 * or 2002. The mail and push methods each insert one message row through AddMessage.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace WyglClass.Charge
{
    public class ChargeDao
    {
        /// <summary>
        /// 在线支付销账：未付订单记为已付（状态 1、交易号、支付时间、支付方式）。
        /// 使用分小区库（isUsingDBAccess 为 1）且该小区配置了连接串时在小区库销账，否则在主库。
        /// reserved 参数由调用方传入，销账不使用。
        /// </summary>
        /// <returns>0000 销账成功，2001 订单不存在，2002 订单已付（不变）</returns>
        public string AlipayCharge(string orderNo, int reservedInt1, string reservedStr1, string reservedStr2, decimal totalFee
            , string tradeNo, string payTime, string tradeStatus, int reservedInt2, string payType
            , int isUsingDBAccess, string precinctShortName, string reservedStr3, string tradeType, string orderId, string payOrderId
            , int reservedInt3, int reservedInt4, decimal reservedDec1, string reservedStr4, ref string newPayType)
        {
            // The remaining arguments, including totalFee and tradeStatus, do not affect the
            // write-off.
            return WriteOff(orderNo, tradeNo, payTime, payType, isUsingDBAccess, precinctShortName, ref newPayType);
        }

        /// <summary>
        /// 在线支付销账（带通道类型、第三方订单号与交易金额），同上
        /// </summary>
        public string AlipayCharge(string orderNo, int reservedInt1, string reservedStr1, decimal totalFee
            , string tradeNo, string payTime, string tradeStatus, int reservedInt2, string payType
            , int isUsingDBAccess, string precinctShortName, string reservedStr2, string tradeType
            , string channelType, string orderId, string payOrderId, decimal tradeFee, ref string newPayType)
        {
            return WriteOff(orderNo, tradeNo, payTime, payType, isUsingDBAccess, precinctShortName, ref newPayType);
        }

        /// <summary>
        /// 支付成功邮件，交给消息服务发送
        /// </summary>
        public void AlipaySendMail(string orderNo, string tradeNo)
        {
            AddMessage(orderNo, string.Format("订单 {0} 已支付，交易号：{1}", orderNo, tradeNo));
        }

        /// <summary>
        /// 支付成功推送消息，交给消息服务发送
        /// </summary>
        public void AlipayPayMessage(string orderNo)
        {
            AddMessage(orderNo, string.Format("订单 {0} 支付成功", orderNo));
        }

        private string WriteOff(string orderNo, string tradeNo, string payTime, string payType
            , int isUsingDBAccess, string precinctShortName, ref string newPayType)
        {
            // Only an isUsingDBAccess value of 1 looks up a precinct. A missing config row or a
            // NULL value yields null, which DataSource treats as the main database.
            string connString = isUsingDBAccess == 1 ? GetPrecinctConnString(precinctShortName) : null;
            // The Status = 0 condition makes this a no-op for an order already paid, so a repeated
            // notification keeps the first trade number and pay time.
            int rows = DataSource.Execute("UPDATE Wygl_Charge_Order SET Status = 1, TradeNo = @TradeNo, PayTime = @PayTime, PayType = @PayType WHERE OrderNo = @OrderNo AND Status = 0",
                new[] { new SqlParameter("@TradeNo", tradeNo), new SqlParameter("@PayTime", payTime), new SqlParameter("@PayType", payType), new SqlParameter("@OrderNo", orderNo) }, connString);
            if (rows > 0)
            {
                // newPayType changes only on success. On 2001 or 2002 it keeps the value the
                // caller passed in.
                newPayType = payType;
                return "0000";
            }
            // Zero updated rows means either there is no such order or the order is not at status
            // 0. This read, on the same database, tells the two cases apart.
            DataTable dt = new DataTable();
            DataSource.Query("SELECT Status FROM Wygl_Charge_Order WHERE OrderNo = @OrderNo", new[] { new SqlParameter("@OrderNo", orderNo) }, dt, connString);
            // For example, a second notification for a paid order finds the row and gets 2002,
            // while an unknown order number gets 2001. Any status other than 0 counts as 2002.
            return dt.Rows.Count == 0 ? "2001" : "2002";
        }

        /// <summary>
        /// 小区库连接串，未配置时为 null（用主库）
        /// </summary>
        private string GetPrecinctConnString(string precinctShortName)
        {
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ConnString FROM Wygl_System_SubConnConfig WHERE PrecinctShortName = @PrecinctShortName",
                new[] { new SqlParameter("@PrecinctShortName", precinctShortName) }, dt);
            // When a precinct has several rows, the first one wins. A NULL value becomes null, so
            // the main database is used.
            return dt.Rows.Count > 0 ? dt.Rows[0]["ConnString"] as string : null;
        }

        private void AddMessage(string orderNo, string content)
        {
            // No connection string is passed, so messages always go to the main database, even for
            // orders written off in a precinct database.
            DataSource.Execute("INSERT INTO Wygl_Message (OrderNo, Content, CreateTime) VALUES (@OrderNo, @Content, @CreateTime)",
                new[] { new SqlParameter("@OrderNo", orderNo), new SqlParameter("@Content", content), new SqlParameter("@CreateTime", DateTime.Now.ToDateTimeString()) });
        }
    }
}
