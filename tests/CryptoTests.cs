/*
 * Exercises PjCrypto's chunked format with one random 32-byte key per run: full round trips,
 * refusal of altered, cut, foreign or wrongly keyed files, range reads that fetch only the needed
 * records, and re-encryption under a new key with patches applied. The sizes checked here are a
 * 12-byte header plus one record per chunk, each record adding 20 bytes to its plaintext. Crypto
 * failures surface as CryptographicException and layout failures as InvalidDataException.
 */
using System.Security.Cryptography;
using PelsaRex.Shared;

namespace TellaNex.Tests;

public class CryptoTests
{
    const int C = PjCrypto.ChunkSize;
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Seeded with the length, so a given size yields the same bytes on every call.
    /// </summary>
    static byte[] Plain(int n) { var b = new byte[n]; new Random(n).NextBytes(b); return b; }

    static async Task<byte[]> Enc(byte[] plain)
    {
        using var o = new MemoryStream();
        await PjCrypto.EncryptAsync(new MemoryStream(plain), o, Key);
        return o.ToArray();
    }

    static async Task<byte[]> Dec(byte[] enc, byte[]? key = null)
    {
        using var o = new MemoryStream();
        await PjCrypto.DecryptAsync(new MemoryStream(enc), o, key ?? Key);
        return o.ToArray();
    }

    // Empty (one empty record), exactly one chunk (no empty trailer), and across a chunk boundary.
    [Theory]
    [InlineData(0)]
    [InlineData(C)]
    [InlineData(C + 1000)]
    public async Task RoundTrip(int size)
    {
        var plain = Plain(size);
        var enc = await Enc(plain);
        // One record per started chunk and at least one: size 0 gives 12 + 20 = 32 bytes, size C
        // gives 12 + 20 + C, size C+1000 gives 12 + 40 + C + 1000.
        Assert.Equal(12 + Math.Max(1, (size + C - 1) / C) * 20 + size, enc.Length);
        Assert.Equal(plain, await Dec(enc));
    }

    [Fact]
    public async Task ChangedOrCutFileIsRefused()
    {
        var enc = await Enc(Plain(C + 1000));
        var changed = (byte[])enc.Clone();
        // Flips one bit inside the first record's encrypted bytes, past the 12-byte header and the
        // record's first 4 bytes.
        changed[12 + 4 + 5] ^= 1;
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Dec(changed));
        // A different key fails authentication the same way a changed byte does.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Dec(enc, RandomNumberGenerator.GetBytes(32)));
        // Without its last record the file ends after a chunk that was not sealed as the last one.
        await Assert.ThrowsAsync<InvalidDataException>(() => Dec(enc[..(12 + 4 + C + 16)]));
        // Five bytes cut off the end leave the last record incomplete, which is a layout error
        // rather than a failed check.
        await Assert.ThrowsAsync<InvalidDataException>(() => Dec(enc[..^5]));
        var notOurs = (byte[])enc.Clone();
        // A changed first header byte marks the file as not in this format before any decryption
        // is tried.
        notOurs[0] = (byte)'X';
        await Assert.ThrowsAsync<InvalidDataException>(() => Dec(notOurs));
    }

    [Fact]
    public async Task RangeFetchesOnlyItsChunks()
    {
        var plain = Plain(2 * C + 500);
        var enc = await Enc(plain);
        long fetched = 0;
        // Adds up every byte requested, so the test can see how much of the file a range read
        // pulled.
        Task<byte[]> Fetch(long off, int n) { fetched += n; return Task.FromResult(enc[(int)off..((int)off + n)]); }
        Task<byte[]> Range(long off, int n) => PjCrypto.DecryptRangeAsync(Fetch, enc.Length, Key, off, n);

        // This range straddles the end of the first chunk, so both of the first two records are
        // needed.
        Assert.Equal(plain[(C - 10)..(C + 10)], await Range(C - 10, 20));
        fetched = 0;
        Assert.Equal(plain[(2 * C + 100)..(2 * C + 400)], await Range(2 * C + 100, 300));
        // The last record holds 500 plaintext bytes, so a read inside it costs 12 + 500 + 20 bytes
        // and nothing of the two full records before it.
        Assert.Equal(12 + 20 + 500, fetched);   // the header and the short last record
        // Ending at 2*C+600, this range runs 100 bytes past the 2*C+500 plaintext end and is
        // refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Range(2 * C + 400, 200));
    }

    [Fact]
    public async Task ReencryptPatchesUnderTheNewKey()
    {
        var plain = Plain(C + 100);
        var enc = await Enc(plain);
        var newKey = RandomNumberGenerator.GetBytes(32);
        var prefix = RandomNumberGenerator.GetBytes(8);
        // One patch across the chunk boundary, one running past the end (its tail is dropped).
        var patches = new List<(long, byte[])> { (C - 6, Enumerable.Repeat((byte)0xAB, 10).ToArray()), (C + 95, new byte[10]) };
        var want = (byte[])plain.Clone();
        Array.Fill(want, (byte)0xAB, C - 6, 10);
        // The second patch starts at C+95 of a C+100 byte file, so only its first 5 zero bytes
        // land.
        Array.Clear(want, C + 95, 5);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var o = new MemoryStream();
        // The hash is fed the new plaintext as it goes out, so it must equal SHA-256 of the
        // patched content.
        await PjCrypto.ReencryptAsync(new MemoryStream(enc), Key, o, newKey, patches, hash, prefix: prefix);
        var re = o.ToArray();
        // Re-encryption keeps the record layout, so the size is unchanged even though one patch
        // ran past the end.
        Assert.Equal(enc.Length, re.Length);
        Assert.Equal(want, await Dec(re, newKey));
        Assert.Equal(SHA256.HashData(want), hash.GetHashAndReset());
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Dec(re));

        // A byte range of the new file, made from the old one, is the same slice.
        using var part = new MemoryStream();
        // Both calls take the same prefix and patches, which is what lets this slice be compared
        // byte for byte with the full re-encryption.
        await PjCrypto.ReencryptRangeAsync((off, n) => Task.FromResult(enc[(int)off..((int)off + n)]), enc.Length,
            Key, newKey, prefix, patches, 5, C + 50, part);
        Assert.Equal(re[5..(C + 50)], part.ToArray());
    }
}
