/*
 * Reads and writes an encrypted file format made of a 12-byte header (magic plus an 8-byte nonce
 * prefix) and a run of AES-GCM records, each holding one chunk of plaintext. Every method walks
 * the records in index order. It puts the record index into the last four nonce bytes and passes
 * Aad(index, last), so each tag binds the record's position and whether it ends the file.
 * Whole-stream readers do not store the last flag: they try last=false and retry with true on a
 * tag mismatch. The range methods find records by arithmetic, because every record before the
 * final one holds a full chunk.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRex.Shared;

/// <summary>
/// AES-GCM chunked stream format: 1 MiB plaintext chunks, each written as [u32 len][cipher][16 B tag].
/// Nonce = 8 B per-file prefix + 4 B LE chunk index. AAD = index + last-flag, so chunk
/// reorder/truncate fails auth.
/// Header = "PJM1" + 8 B prefix.
/// </summary>
public static class PjCrypto
{
    /// <summary>
    /// Every record except the final one is 4 + ChunkSize + 16 = 1,048,596 bytes long, and the
    /// range methods rely on that stride.
    /// </summary>
    public const int ChunkSize = 1 * 1024 * 1024;

    /// <summary>
    /// The first four header bytes. Writers emit them and every reader checks them before touching
    /// any record.
    /// </summary>
    private static readonly byte[] Magic = "PJM1"u8.ToArray();

    /// <summary>Fill buf completely; stream reads may come back short.</summary>
    private static async Task<int> ReadFullAsync(Stream s, Memory<byte> buf, CancellationToken ct)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = await s.ReadAsync(buf[total..], ct);
            // A zero-byte read means end of stream, so a short total tells callers the data was
            // cut off.
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>
    /// Builds 5 bytes: the index in little-endian, then 1 for the final record or 0 otherwise. For
    /// example, index 3 and last give 03 00 00 00 01.
    /// </summary>
    private static byte[] Aad(uint index, bool last)
    {
        byte[] a = new byte[5];
        BinaryPrimitives.WriteUInt32LittleEndian(a, index);
        a[4] = last ? (byte)1 : (byte)0;
        return a;
    }

    /// <summary>
    /// Empty input still yields one record, with length 0 and last=true, so readers always find a
    /// final record.
    /// </summary>
    public static async Task EncryptAsync(Stream input, Stream output, byte[] key, CancellationToken ct = default)
    {
        await output.WriteAsync(Magic, ct);
        byte[] prefix = RandomNumberGenerator.GetBytes(8);
        await output.WriteAsync(prefix, ct);
        using var gcm = new AesGcm(key, 16);
        var cur = new byte[ChunkSize];
        // There are two plaintext buffers so the following chunk can be read ahead and the last
        // flag known before the current chunk is encrypted.
        var next = new byte[ChunkSize];
        var cipher = new byte[ChunkSize];
        var tag = new byte[16];
        var len = new byte[4];
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);

        int curN = await ReadFullAsync(input, cur, ct);
        for (uint i = 0; ; i++)
        {
            // A short current chunk means the input has ended, so no read-ahead happens. For a 2
            // MiB input, chunk 1 is full, the read-ahead returns 0, and chunk 1 is marked last,
            // with no empty trailing record.
            int nextN = curN == ChunkSize ? await ReadFullAsync(input, next, ct) : 0;
            bool last = nextN == 0;
            BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(8), i);
            gcm.Encrypt(nonce, cur.AsSpan(0, curN), cipher.AsSpan(0, curN), tag, Aad(i, last));
            BinaryPrimitives.WriteInt32LittleEndian(len, curN);
            await output.WriteAsync(len, ct);
            await output.WriteAsync(cipher.AsMemory(0, curN), ct);
            await output.WriteAsync(tag, ct);
            if (last) break;
            (cur, next) = (next, cur);
            curN = nextN;
        }
    }

    /// <summary>
    /// progress receives the running total of plaintext bytes written, after each chunk.
    /// </summary>
    public static async Task DecryptAsync(Stream input, Stream output, byte[] key,
        Action<long>? progress = null, CancellationToken ct = default)
    {
        var head = new byte[12];
        if (await ReadFullAsync(input, head, ct) != 12 || !head.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("Not a PELSAREX mod file");
        var nonce = new byte[12];
        head.AsSpan(4, 8).CopyTo(nonce);
        using var gcm = new AesGcm(key, 16);
        var len = new byte[4];
        var tag = new byte[16];
        var cipher = new byte[ChunkSize];
        var plain = new byte[ChunkSize];
        long done = 0;
        for (uint i = 0; ; i++)
        {
            if (await ReadFullAsync(input, len, ct) != 4) throw new InvalidDataException("Mod file is cut off");
            int n = BinaryPrimitives.ReadInt32LittleEndian(len);
            // The bound keeps n inside the ChunkSize buffers before any read or decrypt uses it.
            if (n < 0 || n > ChunkSize) throw new InvalidDataException("Mod file is corrupted");
            if (await ReadFullAsync(input, cipher.AsMemory(0, n), ct) != n ||
                await ReadFullAsync(input, tag, ct) != 16)
                throw new InvalidDataException("Mod file is cut off");
            BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(8), i);
            bool last;
            // If both the false and the true trial fail, the mismatch exception from the second
            // Decrypt propagates. The loop stops only after a record authenticates as last, so no
            // bytes after it are read.
            try
            {
                gcm.Decrypt(nonce, cipher.AsSpan(0, n), tag, plain.AsSpan(0, n), Aad(i, false));
                last = false;
            }
            catch (AuthenticationTagMismatchException)
            {
                // The last chunk is authenticated with last=true.
                gcm.Decrypt(nonce, cipher.AsSpan(0, n), tag, plain.AsSpan(0, n), Aad(i, true));
                last = true;
            }
            // Each chunk is written as soon as its tag checks. Output can therefore already hold
            // earlier chunks when a later record fails.
            await output.WriteAsync(plain.AsMemory(0, n), ct);
            done += n;
            progress?.Invoke(done);
            if (last) break;
        }
    }

    /// <summary>
    /// Decrypts just the bytes [off, off+len) of plaintext by fetching only the covering chunks
    /// (fetch(offset,count) is the encrypted-file segment reader).
    /// </summary>
    public static async Task<byte[]> DecryptRangeAsync(Func<long, int, Task<byte[]>> fetch, long encLength,
        byte[] key, long off, int len)
    {
        byte[] head = await fetch(0, 12);
        if (!head.AsSpan(0, 4).SequenceEqual(Magic)) throw new InvalidDataException("Not a PELSAREX mod file");
        var nonce = new byte[12];
        head.AsSpan(4, 8).CopyTo(nonce);
        // Take off=1,500,000 and len=1,000,000: first=1 and lastC=2,499,999/1,048,576=2, so
        // records 1 and 2 are fetched.
        long first = off / ChunkSize, lastC = (off + len - 1) / ChunkSize;
        // Continuing that example, encOff=12+1,048,596=1,048,608. The end is capped by encLength
        // because the final record may be shorter.
        long encOff = 12 + first * (4 + 16 + ChunkSize);
        long encEnd = Math.Min(encLength, 12 + (lastC + 1) * (4 + 16 + ChunkSize));
        byte[] buf = await fetch(encOff, (int)(encEnd - encOff));
        // pt is sized for full chunks. w tracks how many bytes were actually decrypted.
        var pt = new byte[(lastC - first + 1) * ChunkSize];
        using var gcm = new AesGcm(key, 16);
        // p is the read offset within buf, and w is the write offset within pt.
        int p = 0, w = 0;
        // A chunk past the file's last record ends the loop; the range check below then rejects it.
        for (long i = first; i <= lastC && p + 4 <= buf.Length; i++)
        {
            int n = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(p, 4));
            if (n < 0 || n > ChunkSize || p + 4 + n + 16 > buf.Length)
                throw new InvalidDataException("Mod file is corrupted");
            BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(8), (uint)i);
            var c = buf.AsSpan(p + 4, n);
            var t = buf.AsSpan(p + 4 + n, 16);
            var d = pt.AsSpan(w, n);
            try { gcm.Decrypt(nonce, c, t, d, Aad((uint)i, false)); }
            catch (AuthenticationTagMismatchException) { gcm.Decrypt(nonce, c, t, d, Aad((uint)i, true)); }
            p += 4 + n + 16;
            w += n;
        }
        // In the example, skip=1,500,000-1,048,576=451,424. A range running past the plaintext's
        // end leaves w too small and is rejected.
        long skip = off - first * ChunkSize;
        if (skip + len > w) throw new InvalidDataException("Mod file is cut off");
        return pt.AsSpan((int)skip, len).ToArray();
    }

    /// <summary>
    /// Re-encrypts old→new in one pass over the chunks, overlaying byte patches at plaintext offsets.
    /// With plainHash set, the re-encrypted plaintext is appended to it as it passes.
    /// Optional prefix fixes the new file's nonce prefix; null = fresh random prefix.
    /// </summary>
    public static async Task ReencryptAsync(Stream input, byte[] oldKey, Stream output, byte[] newKey,
        IReadOnlyList<(long Off, byte[] Data)> patches, IncrementalHash? plainHash = null,
        Action<long>? progress = null, CancellationToken ct = default, byte[]? prefix = null)
    {
        // The output keeps each record's length and last flag, so it has exactly the old file's
        // plaintext length and record layout.
        var head = new byte[12];
        if (await ReadFullAsync(input, head, ct) != 12 || !head.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("Not a PELSAREX mod file");
        var inNonce = new byte[12];
        head.AsSpan(4, 8).CopyTo(inNonce);
        prefix ??= RandomNumberGenerator.GetBytes(8);
        var outNonce = new byte[12];
        prefix.CopyTo(outNonce, 0);
        await output.WriteAsync(Magic, ct);
        await output.WriteAsync(prefix, ct);
        using var dec = new AesGcm(oldKey, 16);
        using var enc = new AesGcm(newKey, 16);
        var len = new byte[4];
        var tag = new byte[16];
        var cipher = new byte[ChunkSize];
        var plain = new byte[ChunkSize];
        // pos is the plaintext offset where the current chunk starts.
        long pos = 0;
        for (uint i = 0; ; i++)
        {
            if (await ReadFullAsync(input, len, ct) != 4) throw new InvalidDataException("Mod file is cut off");
            int n = BinaryPrimitives.ReadInt32LittleEndian(len);
            if (n < 0 || n > ChunkSize) throw new InvalidDataException("Mod file is corrupted");
            if (await ReadFullAsync(input, cipher.AsMemory(0, n), ct) != n ||
                await ReadFullAsync(input, tag, ct) != 16)
                throw new InvalidDataException("Mod file is cut off");
            BinaryPrimitives.WriteUInt32LittleEndian(inNonce.AsSpan(8), i);
            bool last;
            try
            {
                dec.Decrypt(inNonce, cipher.AsSpan(0, n), tag, plain.AsSpan(0, n), Aad(i, false));
                last = false;
            }
            catch (AuthenticationTagMismatchException)
            {
                // The last chunk is authenticated with last=true.
                dec.Decrypt(inNonce, cipher.AsSpan(0, n), tag, plain.AsSpan(0, n), Aad(i, true));
                last = true;
            }
            foreach (var (off, data) in patches)
            {
                // A patch at Off=1,048,570 with 10 bytes puts data[0..6) at plain[1,048,570] in
                // chunk 0 and data[6..10) at plain[0] in chunk 1. Bytes past the plaintext's end
                // are dropped. Where patches overlap, later list entries overwrite earlier ones.
                long s = Math.Max(off, pos), e = Math.Min(off + data.Length, pos + n);
                if (s < e) data.AsSpan((int)(s - off), (int)(e - s)).CopyTo(plain.AsSpan((int)(s - pos)));
            }
            // The hash sees the patched plaintext, in file order.
            plainHash?.AppendData(plain, 0, n);
            BinaryPrimitives.WriteUInt32LittleEndian(outNonce.AsSpan(8), i);
            // The new ciphertext overwrites the old one in cipher, which is no longer needed once
            // decrypted.
            enc.Encrypt(outNonce, plain.AsSpan(0, n), cipher.AsSpan(0, n), tag, Aad(i, last));
            // len still holds the n read from the old record, and it stays valid because the chunk
            // size is unchanged.
            await output.WriteAsync(len, ct);
            await output.WriteAsync(cipher.AsMemory(0, n), ct);
            await output.WriteAsync(tag, ct);
            pos += n;
            progress?.Invoke(pos);
            if (last) break;
        }
    }

    /// <summary>
    /// Re-encrypts a byte range of the output file: fetch(offset,count) reads the old encrypted file,
    /// output receives [from,to) of the new one. Each covering chunk is decrypted, patched and re-encrypted.
    /// </summary>
    public static async Task ReencryptRangeAsync(Func<long, int, Task<byte[]>> fetch, long encLength,
        byte[] oldKey, byte[] newKey, byte[] newPrefix,
        IReadOnlyList<(long Off, byte[] Data)> patches, long from, long to, Stream output,
        CancellationToken ct = default)
    {
        byte[] head = await fetch(0, 12);
        if (!head.AsSpan(0, 4).SequenceEqual(Magic)) throw new InvalidDataException("Not a PELSAREX mod file");
        var inNonce = new byte[12];
        head.AsSpan(4, 8).CopyTo(inNonce);
        var outNonce = new byte[12];
        newPrefix.CopyTo(outNonce, 0);
        // For from=4 and to=100, only the prefix bytes h[4..12) are written here, and record
        // output then starts at 12.
        if (from < 12)
        {
            var h = new byte[12];
            Magic.CopyTo(h, 0); newPrefix.CopyTo(h, 4);
            await output.WriteAsync(h.AsMemory((int)from, (int)(Math.Min(to, 12) - from)), ct);
            from = 12;
        }
        using var dec = new AesGcm(oldKey, 16);
        using var enc = new AesGcm(newKey, 16);
        // The rented array may be larger than ChunkSize, but only its first n bytes are used.
        var plain = System.Buffers.ArrayPool<byte>.Shared.Rent(ChunkSize);
        try
        {
            // For from=1,048,700: (1,048,688)/1,048,596=1, so output starts inside record 1,
            // at=1,048,608, skipping 92 bytes.
            for (long i = (from - 12) / (4 + 16 + ChunkSize); from < to; i++)
            {
                long at = 12 + i * (4 + 16 + ChunkSize);
                int recLen = (int)Math.Min(4 + 16 + ChunkSize, encLength - at);
                byte[] buf = await fetch(at, recLen);
                int n = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(0, 4));
                // The fetched size must match the record's own length. This holds for full records
                // and for the shorter final record.
                if (n < 0 || n > ChunkSize || 4 + n + 16 != recLen) throw new InvalidDataException("Mod file is corrupted");
                // encLength tells whether this is the final record, so a single Decrypt with the
                // right flag is enough.
                bool last = at + recLen == encLength;
                BinaryPrimitives.WriteUInt32LittleEndian(inNonce.AsSpan(8), (uint)i);
                dec.Decrypt(inNonce, buf.AsSpan(4, n), buf.AsSpan(4 + n, 16), plain.AsSpan(0, n), Aad((uint)i, last));
                long pos = i * ChunkSize;
                foreach (var (off, data) in patches)
                {
                    long s = Math.Max(off, pos), e = Math.Min(off + data.Length, pos + n);
                    if (s < e) data.AsSpan((int)(s - off), (int)(e - s)).CopyTo(plain.AsSpan((int)(s - pos)));
                }
                BinaryPrimitives.WriteUInt32LittleEndian(outNonce.AsSpan(8), (uint)i);
                // The record is re-encrypted in place inside buf. Its length prefix is unchanged,
                // so buf now holds the new record's bytes.
                enc.Encrypt(outNonce, plain.AsSpan(0, n), buf.AsSpan(4, n), buf.AsSpan(4 + n, 16), Aad((uint)i, last));
                int skip = (int)(from - at);
                int take = (int)Math.Min(recLen, to - at);
                await output.WriteAsync(buf.AsMemory(skip, take - skip), ct);
                // Advancing from to the end of what was written makes the next pass start at the
                // following record's first byte.
                from = at + take;
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(plain); }
    }

    /// <summary>
    /// Hashes from the stream's current position to its end, as lowercase hex.
    /// </summary>
    public static string Sha256Hex(Stream s)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(s)).ToLowerInvariant();
    }

    /// <summary>
    /// Base64url with the trailing padding removed.
    /// </summary>
    public static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a 22-character input gets (4-2)%4=2 '=' signs, and a 24-character
        // input gets none.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
