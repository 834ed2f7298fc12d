using System.IO;
using System.Runtime.CompilerServices;
using belmetro.core.Common;
using belmetro.core.Utils.Compression;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Utils
{
    public static class MessageHelper
    {
        /// <summary>
        /// Extracts a message so long as the required password has been given.
        /// </summary>
        /// <param name="message">The encrypted message object.</param>
        /// <param name="password">The password in effect for the message, or null when
        /// none is provided: an encrypted message then has nothing to open and is an error here, not data to
        /// silently accept still-encrypted (or worse, still-compressed) as if it were opened.</param>
        /// <param name="maxDecompressed">Ceiling for any inflated payload (defaults to 64 MiB).</param>
        public static Message ExtractMessage(Message message, string? password = null, long maxDecompressed = DecompressionBuffer.DefaultMaxOutput)
        {
            // Decrypt before decompress: the sender compresses first and then encrypts,
            // so decryption must come first to reverse the order
            if (message.IsEncrypted && message.HasData)
            {
                // Refusing here keeps ciphertext from being passed on as if it were plaintext.
                if (password is null)
                {
                    throw new InvalidDataException("An encrypted message where no key is in force; refused.");
                }

                // The salt size, algorithm and padding must match the sender's settings, or
                // decryption fails.
                DecryptionBuffer decrypter = new(password, AutoSaltSizes.Salt32, SymmetricCryptoAlgorithm.AES_256_CBC, PaddingMode.PKCS7);
                decrypter.AddData(message.RequiredData, lastData: true);
                message.Data = decrypter.GetData();
                // The flag is cleared so a second call does not decrypt again; the same message
                // instance is changed in place and returned.
                message.IsEncrypted = false;
            }

            // This also runs for messages that were compressed but never encrypted.
            if (message.IsCompressed && message.HasData)
            {
                // The maximum is 64 MiB, which is 64 × 1024 × 1024 = 67108864 bytes, and it bounds
                // how large a small payload may inflate.
                DecompressionBuffer decompressor = new(maxDecompressed, false);
                decompressor.AddData(message.RequiredData, lastData: true);
                message.Data = decompressor.GetData();
                message.IsCompressed = false;
            }

            return message;
        }
    }
}
