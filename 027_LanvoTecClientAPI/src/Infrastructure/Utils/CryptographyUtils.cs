/*
 * Generates fresh asymmetric key pairs and returns both halves as Base64 strings, private key
 * first. RSA pairs come from the platform RSA provider. ML-KEM pairs come from BouncyCastle, using
 * the ML-KEM-768 parameter set held in a shared static field.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace LanvoTec.Client.API.Infrastructure.Utils;

public static class CryptographyUtils
{
    private static readonly MLKemParameters _mlkemParam = MLKemParameters.ml_kem_768;

    public static (string PrivateKey, string PublicKey) GenerateRSAKeys(int keySizeInBits = 2048)
    {
        // The export methods produce PKCS#1 DER rather than PKCS#8 or SubjectPublicKeyInfo, so a
        // reader must use the matching ImportRSAPrivateKey and ImportRSAPublicKey calls.
        using var rsa = RSA.Create(keySizeInBits);

        return (
            Convert.ToBase64String(rsa.ExportRSAPrivateKey()),
            Convert.ToBase64String(rsa.ExportRSAPublicKey())
        );
    }

    public static (string PrivateKey, string PublicKey) GenerateMLKemKeys()
    {
        // Each call creates its own SecureRandom to seed key generation.
        var random = new SecureRandom();

        var keyGenParams = new MLKemKeyGenerationParameters(random, _mlkemParam);
        var generator = new MLKemKeyPairGenerator();
        generator.Init(keyGenParams);

        AsymmetricCipherKeyPair kp = generator.GenerateKeyPair();

        var pub = (MLKemPublicKeyParameters)kp.Public;
        var priv = (MLKemPrivateKeyParameters)kp.Private;

        var pubBytes = pub.GetEncoded();
        var privBytes = priv.GetEncoded();

        // The tuple returns the private key first, matching GenerateRSAKeys, although the
        // encodings above are computed public first.
        return (
            Convert.ToBase64String(privBytes),
            Convert.ToBase64String(pubBytes)
        );
    }
}
