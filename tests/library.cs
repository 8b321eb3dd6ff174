/*
 * Checks the shared helpers: AES text comes back only with the same password, and the base64
 * extensions round-trip UTF-8 text while turning input that is not base64 into an empty string.
 */
using StatServer;
using Utilities.Encryption;
using Xunit;

namespace tests
{
    public class library
    {
        [Fact]
        public void aes_gives_the_text_back_only_with_the_same_password()
        {
            string cipher = AESEncryption.Encrypt("[{\"host\":\"rdsh1\"}]", "examplekey", "examplekey20261213", "SHA1", 2, "ExampleVector-16", 256);
            Assert.Equal("[{\"host\":\"rdsh1\"}]", AESEncryption.Decrypt(cipher, "examplekey", "examplekey20261213", "SHA1", 2, "ExampleVector-16", 256));
            string wrong;
            // A wrong password may either throw on padding or give other text, so both count as a
            // pass, with the exception mapped to null.
            try
            {
                wrong = AESEncryption.Decrypt(cipher, "otherkey", "examplekey20261213", "SHA1", 2, "ExampleVector-16", 256);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                wrong = null;
            }
            Assert.NotEqual("[{\"host\":\"rdsh1\"}]", wrong);
        }

        [Fact]
        public void base64_round_trips_utf8_and_gives_empty_for_invalid_input()
        {
            Assert.Equal("Zoë ☃", "Zoë ☃".toBase64().fromBase64());
            Assert.Equal("", "not base64!".fromBase64());
        }
    }
}
