namespace ObteLix.PayInterface
{
    /// <summary>
    /// 信E付POS支付通知
    /// </summary>
    public class PosPayTrade
    {
        /// <summary>
        /// AES 加密（Hex）的交易信息 PosTradeMessage
        /// </summary>
        public string tradeMessage { get; set; }
    }
}
