// Stand-in for the bank's SM2 helper (CryptoHelper.SM2CryptoUtil), which can't be had here: hands the SM2
// work (sm2p256v1, BouncyCastle's default cipher layout, SM3withSM2 signatures and their check) to BouncyCastle.
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;

namespace CryptoHelper
{
    public class SM2CryptoUtil
    {
        private readonly ECPrivateKeyParameters privateKey;
        private readonly ECPublicKeyParameters publicKey;
        private readonly byte[] userId;

        /// <param name="secretKey">Hex 私钥，公钥由它导出</param>
        /// <param name="sourceId">签名用的用户 ID</param>
        public SM2CryptoUtil(string secretKey, string sourceId)
        {
            ECDomainParameters domain = new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1"));
            privateKey = new ECPrivateKeyParameters(new BigInteger(secretKey, 16), domain);
            publicKey = new ECPublicKeyParameters(domain.G.Multiply(privateKey.D).Normalize(), domain);
            userId = Encoding.UTF8.GetBytes(sourceId);
        }

        /// <summary>
        /// 解密 Hex 密文，得 UTF-8 明文
        /// </summary>
        public string Decrypt2(string hex)
        {
            SM2Engine engine = new SM2Engine();
            engine.Init(false, privateKey);
            byte[] data = Hex.Decode(hex);
            return Encoding.UTF8.GetString(engine.ProcessBlock(data, 0, data.Length));
        }

        /// <summary>
        /// 加密 UTF-8 明文，得 Hex 密文
        /// </summary>
        public string Encrypt2(string text)
        {
            SM2Engine engine = new SM2Engine();
            engine.Init(true, new ParametersWithRandom(publicKey, new SecureRandom()));
            byte[] data = Encoding.UTF8.GetBytes(text);
            return Hex.ToHexString(engine.ProcessBlock(data, 0, data.Length));
        }

        /// <summary>
        /// SM3withSM2 签名（用户 ID 为 sourceId），得 Hex
        /// </summary>
        public string Sign2(string text)
        {
            SM2Signer signer = new SM2Signer();
            signer.Init(true, new ParametersWithID(privateKey, userId));
            byte[] data = Encoding.UTF8.GetBytes(text);
            signer.BlockUpdate(data, 0, data.Length);
            return Hex.ToHexString(signer.GenerateSignature());
        }

        /// <summary>
        /// 验证 Hex 格式的 SM3withSM2 签名（用户 ID 为 sourceId）
        /// </summary>
        public bool Verify2(string text, string signHex)
        {
            SM2Signer signer = new SM2Signer();
            signer.Init(false, new ParametersWithID(publicKey, userId));
            byte[] data = Encoding.UTF8.GetBytes(text);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(Hex.Decode(signHex));
        }
    }
}
