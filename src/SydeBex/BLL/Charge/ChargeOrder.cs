/*
 * Saves the payment platform's returned content onto the order row with the same OrderNo. The
 * returned count is 0 when no order has that number.
 */
using System.Data.SqlClient;
using COSystemLib.Ado;
using SydeBex.Entity.Charge;

namespace SydeBex.BLL.Charge
{
    public class ChargeOrder
    {
        /// <summary>
        /// 保存订单的支付平台返回内容
        /// </summary>
        public int UpdateReturnStr(ChargeOrderE order)
        {
            return DataSource.Execute("UPDATE Wygl_Charge_Order SET ReturnStr = @ReturnStr WHERE OrderNo = @OrderNo",
                new[] { new SqlParameter("@ReturnStr", order.ReturnStr), new SqlParameter("@OrderNo", order.OrderNo) });
        }
    }
}
