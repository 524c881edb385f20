// Stand-in for Chilkat's SshKey (Chilkat is not served by NuGet).
// A real DSA key made and read with BouncyCastle: traditional OpenSSH/OpenSSL PEM for the
// private key, RFC 4716 for the public key.
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Chilkat
{
    public class SshKey
    {
        private static readonly SecureRandom random = new SecureRandom();
        private AsymmetricCipherKeyPair keyPair;

        public string Password { get; set; }

        public bool GenerateDsaKey(int numBits) {
            try {
                // ssh-dss signs with SHA-1, so q has 160 bits; p = k*q + 1 has numBits bits.
                BigInteger q = new BigInteger(160, 100, random);
                BigInteger p;
                do {
                    BigInteger k = new BigInteger(numBits - 161, random).SetBit(numBits - 162);
                    p = k.ShiftLeft(1).Multiply(q).Add(BigInteger.One);
                } while (p.BitLength != numBits || !p.IsProbablePrime(100));

                BigInteger exponent = p.Subtract(BigInteger.One).Divide(q);
                BigInteger h = BigInteger.Two;
                BigInteger g = h.ModPow(exponent, p);
                while (g.Equals(BigInteger.One)) {
                    h = h.Add(BigInteger.One);
                    g = h.ModPow(exponent, p);
                }

                DsaKeyPairGenerator generator = new DsaKeyPairGenerator();
                generator.Init(new DsaKeyGenerationParameters(random, new DsaParameters(p, q, g)));
                keyPair = generator.GenerateKeyPair();
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        public string ToOpenSshPrivateKey(bool bEncrypt) {
            if (keyPair == null) {
                return null;
            }
            StringWriter text = new StringWriter();
            PemWriter writer = new PemWriter(text);
            if (bEncrypt) {
                writer.WriteObject(new MiscPemGenerator(keyPair.Private, "DES-EDE3-CBC", (Password ?? "").ToCharArray(), random));
            }
            else {
                writer.WriteObject(keyPair.Private);
            }
            writer.Writer.Flush();
            return text.ToString();
        }

        public string ToRfc4716PublicKey() {
            if (keyPair == null) {
                return null;
            }
            DsaPublicKeyParameters key = (DsaPublicKeyParameters)keyPair.Public;
            MemoryStream blob = new MemoryStream();
            WriteSshString(blob, Encoding.ASCII.GetBytes("ssh-dss"));
            WriteSshString(blob, key.Parameters.P.ToByteArray());
            WriteSshString(blob, key.Parameters.Q.ToByteArray());
            WriteSshString(blob, key.Parameters.G.ToByteArray());
            WriteSshString(blob, key.Y.ToByteArray());

            string base64 = Convert.ToBase64String(blob.ToArray());
            StringBuilder text = new StringBuilder("---- BEGIN SSH2 PUBLIC KEY ----\n");
            for (int i = 0; i < base64.Length; i += 70) {
                text.Append(base64.Substring(i, Math.Min(70, base64.Length - i))).Append('\n');
            }
            return text.Append("---- END SSH2 PUBLIC KEY ----\n").ToString();
        }

        public bool FromOpenSshPrivateKey(string keyStr) {
            try {
                PemReader reader = new PemReader(new StringReader(keyStr), new PasswordFinder(Password));
                AsymmetricCipherKeyPair read = reader.ReadObject() as AsymmetricCipherKeyPair;
                if (read == null || !(read.Private is DsaPrivateKeyParameters)) {
                    return false;
                }
                keyPair = read;
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        private static void WriteSshString(Stream stream, byte[] data) {
            byte[] length = BitConverter.GetBytes(data.Length);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(length);
            }
            stream.Write(length, 0, 4);
            stream.Write(data, 0, data.Length);
        }

        private class PasswordFinder : IPasswordFinder
        {
            private readonly string password;

            public PasswordFinder(string password) {
                this.password = password ?? "";
            }

            public char[] GetPassword() {
                return password.ToCharArray();
            }
        }
    }
}
