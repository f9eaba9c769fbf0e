/*
 * Holds the extra fields of a POS trade, carried inside its message as JSON text.
 */
namespace ObteLix.PayInterface
{
    /// <summary>
    /// 信E付POS交易附加信息
    /// </summary>
    public class AdditionalContent
    {
        public string ordernumber { get; set; }

        public string transSerial { get; set; }

        public string channelType { get; set; }
    }
}
