/*
 * Signs strings and checks signatures with one RSA key pair built into the class. Both public
 * methods build a fresh RSA object from the key XML through CreateRsa, use it for a single call
 * and dispose it, so no key object is shared between calls or threads. A signature from
 * GenerateSignature passes VerifySignature only when the data string is the same character for
 * character, because both hash its UTF-8 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.MiriZo.Http.Signature
{
    /// <summary>
    /// RSA signatures with SHA-256 (PKCS#1 v1.5) over the UTF-8 bytes of the data, in base64.
    /// </summary>
    public static class SignatureHelper
    {
        /// <summary>
        /// The plug-in's 2048-bit RSA key pair.
        /// </summary>
        private const string KeyXml = "<RSAKeyValue><Modulus>xIwTSPyj05AEyGkkTICrGhGCfqpPqhzrbhuE9xjkXQXsiKrs+lcNJhBA678suweyzGZGCi7fdJLPE1lNEHteFt3j+94kqewCZIXjHC/+01jyIJ5hEqlV/bRP4O3IUba9T7tDIO+L9QDpJiagvudq+rIhmQkQ6HYCtADeS5GsboDrG/1bt3yTpFFAug5fZ4vaUiwHI8Hxte/ofDfZOG4LsMyHCuOg4dJp6RHjqVFGoNKW20dh3VEn+LnK+GqCAr6RSuuym2WTBbmWct9FLFzrCbEkVkdTbe0pr9A6S8FjK8qT3OOCn/GPdnYbi791IXXnpGAiqBsSjSLDJt6dyH4fEw==</Modulus><Exponent>AQAB</Exponent><P>3CQCyIq9RyTFC92Ovr9wuc1ifWlZHwCvCWqli5TvtR8RixycPBlF9VhJ/H80ohoG6OVIKfm0I8YPjTW7p6z8TafWqQyC5pEGKbzFovlTfwKi+tjvR1Q7bXpUp+yTA3NIACcGY971XGcYgx8rRYO+UmW+pDGJwzqQeNgyK1LrIP0=</P><Q>5JAzzpNiFCiMhrTDxumDcdACu/XbQjAmNFas4kwOqmbVuVHaRCBEIdEdtl+fCeY7dqFAX+849ROLTT1ODd+nqvz+Mz4ypEERTEreJbOAvO7zBV7FPoenrUxF7EMwoHeEb59apzSWnOPS98CzZAZDdOXGGZ7eXuFzZQpR7hKSBU8=</Q><DP>PtxhlxZW+iu7wKmhi0JrVAMb7qfYdQvi75Nudi8vS871WX3v9xFYcrilV96TDv7Tnklqk+Hj2JtD8ZS4Yyb4XMxidZ9G+cPLuLtYzDLZ7ti35V1w5jNdTOOzrMfXKxMOKkz6fCY8dghSbY7G8nCuNiUrjQNATWk5u+gwW0KwNZk=</DP><DQ>ZQqKnIvzE85JMVPAKLMadLnsO4OYhk4a1ZBrpS7SXOpRGTfiMbPB6uEzLWhgOlQZfXwTpVVv7IfTUTYEx4VT7fchuS2J3asWJpACXNBZ3SwVKw6WS+pUafwJ/URGvumXFnFv9fL9kiX1IamCpHlQYOEjDjh5PaCVDtndFk4HV2k=</DQ><InverseQ>zPsKCbixhO8BjvDm114SoSANQAuTMmxIm9WWAk+IdeFvlm5wLqnvJ9dwePdc5puHoLGGoBeXza2mOFYFlDFReR9D6/TjH98XrbqkGuD2VoAy34N9tVgItmy6FxcH+tl7YqIN/DT+LVynchlGtKmCOVcD3SiqCqxpZP59ww97+dg=</InverseQ><D>EMYHi04MSSzcS6I1d9XvRD1ETr0IKXNoYDA3C8NzEcFEq3Ey4jZ1p87xS204SwngJ3N+/LV9WnyA8ZzIZ+SvZfIv17nglSPQHHYUqL4r2CuaFlCN5kLPVOSDgKWqV9bplxlbJD9tSU53l0rqowAq8BQtq9rLN5uCpYwBbJ+VAKUXoF2lP5VmDn6phTiR36MgRMtGmkSelc1tzp9vprmgDtUb9y+U/ueVMEg8+7r2bEeCgVf8JB458CT6z9cv+9BPQLVoOuCbApUOgThFarjmgH8oePd8Vb9IAH0UnQTtwoUt3UHrI+8zfqnJBoIbveQqMosesw3RWUYSuN+ktrJJiQ==</D></RSAKeyValue>";

        public static string GenerateSignature(string data)
        {
            // The RSA object is disposed when the method returns, so every call parses the key XML
            // again.
            using var rsa = CreateRsa();
            // Example: for the data "abc", the three UTF-8 bytes are hashed with SHA-256 and
            // signed. With the 2048-bit key the signature is 256 bytes, which is 344 base64
            // characters.
            return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// False for a signature the key did not make, including one that is not base64.
        /// </summary>
        public static bool VerifySignature(string signature, string data)
        {
            try
            {
                using var rsa = CreateRsa();
                // On bad base64, Convert.FromBase64String throws FormatException, and the filter
                // below turns that into false. Any other exception, such as one from a null
                // argument, still propagates.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return false;
            }
        }

        private static RSA CreateRsa()
        {
            // A new provider gets its key only from FromXmlString. That loads every part of the
            // pair, so the same object can sign as well as verify.
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(KeyXml);
            return rsa;
        }
    }
}
