namespace ObteLix.PayInterface
{
    /// <summary>
    /// 信E付POS交易信息
    /// </summary>
    public class PosTradeMessage
    {
        public string accountNumber1 { get; set; }

        public string orderId { get; set; }

        public string payOrderId { get; set; }

        public string tradeType { get; set; }

        /// <summary>
        /// 交易金额（分）
        /// </summary>
        public string merchantFee { get; set; }

        /// <summary>
        /// 附加信息 AdditionalContent 的 JSON
        /// </summary>
        public string additionalContent { get; set; }
    }
}
