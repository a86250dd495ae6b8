/*
 * These xUnit tests run HashingAlg on a slash-joined license request that holds non-ASCII text.
 * They check that the request comes back whole, that a wrong passphrase does not return it, and
 * that Base64 detection works.
 */
using System;
using System.Security.Cryptography;
using MSS65_Binary_Modification_Tool;
using Xunit;

namespace Tests
{
    public class HashingAlgTests
    {
        private const string Passphrase = "request passphrase";

        //Built the way RegistrationWindow.GenerateButton_Click builds a license request
        private static readonly string[] RequestParts = { "0f8fad5b-d9cb-469f-a165-70867728950e", "jürgen@mail.test", "SingleVIN", "WBS00000000000000", "MSS65-V1", "Jürgen Müller" };

        [Fact]
        public void RequestComesBackWholeWithTheSamePassphrase()
        {
            string encrypted = HashingAlg.EncryptRijndael(string.Join("/", RequestParts), Passphrase);

            // No part contains a slash, so splitting gives back exactly the six parts.
            Assert.Equal(RequestParts, HashingAlg.DecryptRijndael(encrypted, Passphrase).Split('/'));
        }

        [Fact]
        public void AnotherPassphraseDoesNotGiveTheRequestBack()
        {
            string request = string.Join("/", RequestParts);
            string encrypted = HashingAlg.EncryptRijndael(request, Passphrase);

            // A wrong key usually fails the padding check and throws, which leaves this null. If
            // it yields garbage instead, the comparison still fails.
            string decrypted = null;
            try
            {
                decrypted = HashingAlg.DecryptRijndael(encrypted, "another passphrase");
            }
            catch (CryptographicException)
            {
            }
            Assert.NotEqual(request, decrypted);
        }

        [Fact]
        public void IsBase64StringAcceptsOnlyBase64Text()
        {
            Assert.True(HashingAlg.IsBase64String(HashingAlg.EncryptRijndael(string.Join("/", RequestParts), Passphrase)));
            Assert.False(HashingAlg.IsBase64String(""));
            // Ignoring its spaces, this text has 26 characters, which is not a multiple of four,
            // so parsing fails.
            Assert.False(HashingAlg.IsBase64String("Paste your activation key here"));
        }
    }
}
