/*
 * Each value is a salt length in bytes, e.g. Salt128 = 16.
 */
namespace belmetro.core.Utils.Crypto;

public enum AutoSaltSizes
{
    Salt32 = 32 / 8,
    Salt64 = 64 / 8,
    Salt128 = 128 / 8,
    Salt192 = 192 / 8,
    Salt256 = 256 / 8,
    Salt384 = 384 / 8,
    Salt512 = 512 / 8,
}
