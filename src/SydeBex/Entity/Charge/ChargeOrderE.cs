namespace SydeBex.Entity.Charge
{
    /// <summary>
    /// 收费订单
    /// </summary>
    public class ChargeOrderE
    {
        public string OrderNo { get; set; }

        /// <summary>
        /// 支付平台返回的通知内容
        /// </summary>
        public string ReturnStr { get; set; }
    }
}
