namespace belmetro.core.Utils.Crypto;

public enum PaddingMode
{
    // 0 Bytes remaining at the end of the block, unable to remove the padding (=0 error)
    None,
    // Value of each byte added is set to the total number of bytes inserted, then all bytes are added so that there are no 0 bytes left
    PKCS7,
    // Each remaining byte at the end is set to 0
    Zeros,
    // The last byte is set to the total number of bytes added, the rest to 0
    ANSIX923,
    // Value of each added byte is a random number, except for the last byte, which contains the total number of bytes added
    ISO10126
}
