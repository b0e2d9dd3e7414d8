/*
 * Supplies RSA public keys for signature checks by numeric id, from a fixed set of PEM texts in
 * the code, through one shared instance.
 */
using System.Security.Cryptography;

namespace SolvaRio.Licensing.Parser;

public class KeyStore : IKeyStore
{
    /// <summary>
    /// The private constructor makes Default the only instance created here.
    /// </summary>
    private KeyStore() { }

    public static KeyStore Default = new KeyStore();

    public RSAParameters? GetKey(int keyId)
    {
        // Ids 1, 2 and 3 are known. Any other id, including zero or a negative one, gives null,
        // which KeyParser reports as an unknown key.
        var keyString_base64_encrypted = keyId switch
        {
            1 => @"-----BEGIN PUBLIC KEY-----
MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCnMzN40N+54v49FYML8eDHy6+i
Tl/SWjHIaeUjPWL7rdF/MUJ7tK7rXF73UI+H1DGoZSa3PcLfT/BlnJyaU/aNUaPD
S0Qdy3vGofoGfnoO2tGcVSwmJKKP7J/X9JLkwjDwOr4qI7LFccN3Ly5clJSnEMZf
DJ01ORo1QlaWuaEi+wIDAQAB
-----END PUBLIC KEY-----
",
            2 => @"-----BEGIN PUBLIC KEY-----
MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC+LidYQN+CXAKGD819kaGHplJA
u1FpzBogeAmN37fDEbXq08qmVYL8DIreD7Z8dbO3Vc6bq/f103bfW9ZyLCB0y++a
UwRReWQLDeguzRWXpDDyURkDpV6EPwUNVW4V4+gdbtTVRfsZbjc+k2g8D1ICBwy7
9BkR69xDD1gwrCtc8wIDAQAB
-----END PUBLIC KEY-----
",
            3 => @"-----BEGIN PUBLIC KEY-----
MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDXdl5HExjl6+f+K9Mupu3Q98k3
mA4gC3HZobSD9nfu2Hr3QwN0/R0GLKM4ajO0SQxW35TZYS5dSGKxSgbKl5654gjX
Qx28XKPD4vvFdBVId05MmRZwPgUERULqRB6zlxgXhvOdF9hbzypbSzHYiH9x2qeB
ujCYkzyUG8QMADulvwIDAQAB
-----END PUBLIC KEY-----
",


            _ => null
        };
        if (keyString_base64_encrypted == null)
        {
            return null;
        }

        var rsa = RSA.Create();
        rsa.ImportFromPem(keyString_base64_encrypted);
        // Only the public modulus and exponent are exported.
        return rsa.ExportParameters(includePrivateParameters: false);
    }
}
