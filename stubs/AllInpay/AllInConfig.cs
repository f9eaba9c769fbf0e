// Stand-in for AllInPay's SDK settings (ObteLix.PayInterface.AllInpay.AllInConfig), which can't be had here.
namespace ObteLix.PayInterface.AllInpay
{
    public static class AllInConfig
    {
        /// <summary>
        /// 通联的证书（不入库，由运维放置）
        /// </summary>
        public const string CertPath = "~/App_Data/allinpay.cer";
    }
}
