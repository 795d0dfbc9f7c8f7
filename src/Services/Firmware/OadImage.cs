using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenbeTro.Services.Firmware;

// A Sysanix OAD image: the validated .bin plus exactly the fields the wire
// protocol needs.
//
// Header word 0 is a software CRC16 over the WHOLE image from byte 4.
//
// The wire payloads live here too. A block payload is 18 bytes -- index
// LITTLE-endian, then 16 data bytes.

/// <summary>A Sysanix OAD image and the wire payloads derived from it.</summary>
public sealed class OadImage
{
    /// <summary>OAD flash page size.</summary>
    public const int PageSize = 2048;

    /// <summary>Longest application image that fits the application area.</summary>
    public const int MaxSize = 151_552;

    /// <summary>The image bytes.</summary>
    public byte[] Bytes { get; }

    /// <summary>
    /// The constructor is private, so every OadImage has passed the checks in From.
    /// </summary>
    private OadImage(byte[] bytes) => Bytes = bytes;

    // -- header --------------------------------------------------------

    private int U16(int off) => Bytes[off] | (Bytes[off + 1] << 8);

    /// <summary>Header CRC16.</summary>
    public int Crc0 => U16(0); // CRC16 over the whole image from byte 4

    /// <summary>Reserved CRC word (must be 0xFFFF).</summary>
    public int Crc1 => U16(2);

    /// <summary>Header app version word.</summary>
    public int OadVersion => U16(4);

    /// <summary>The numeric app version (OadVersion >> 1).</summary>
    public int Version => OadVersion >> 1;

    /// <summary>Image length in 4-byte words.</summary>
    public int LengthWords => U16(6); // image length in 4-byte words

    /// <summary>The 4-byte UserId string ("CHGx").</summary>
    public string UserId => System.Text.Encoding.ASCII.GetString(Bytes, 8, 4);

    /// <summary>The product letter (A, C, P, ...).</summary>
    public char Product => UserId[3];

    /// <summary>Number of 16-byte transfer blocks.</summary>
    public int BlockCount => Bytes.Length / OadUuids.BlockSize;

    /// <summary>SHA-256 of the image.</summary>
    public string Sha256 =>
        Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();

    // -- the wire payloads --

    /// <summary>8 bytes: version · length · UserId.</summary>
    public byte[] IdentifyPayload() => Bytes.Skip(4).Take(OadUuids.IdentifySize).ToArray();

    /// <returns>
    /// <c>index:u16 LE · 16 B data</c> = 18 bytes.
    /// </returns>
    public byte[] BlockPayload(int index)
    {
        // The index is checked against BlockCount, so a u16 index never wraps on a valid image.
        if (index < 0 || index >= BlockCount)
            throw new ArgumentOutOfRangeException(nameof(index), $"block {index} out of range 0..{BlockCount - 1}");
        var payload = new byte[OadUuids.BlockWriteSize];
        // The index goes low byte first; block 300 (0x012C) is sent as 2C 01.
        payload[0] = (byte)(index & 0xFF);
        payload[1] = (byte)((index >> 8) & 0xFF);
        System.Array.Copy(Bytes, index * OadUuids.BlockSize, payload, 2, OadUuids.BlockSize);
        return payload;
    }

    /// <summary>Validate a candidate file's bytes; throws InvalidImage.</summary>
    public static OadImage From(byte[] raw)
    {
        OadException Bad(string m) => new(OadErrorKind.InvalidImage, m);

        if (raw is null || raw.Length < 16)
            throw Bad($"image shorter than its 16-byte header ({raw?.Length ?? 0} bytes)");
        // The input is cloned, so later changes to the caller's array cannot alter a validated
        // image.
        var img = new OadImage((byte[])raw.Clone());
        string uid = img.UserId;
        // Non-ASCII bytes decode to '?', so the range test mostly acts on the 4th character.
        if (!uid.StartsWith("CHG", StringComparison.Ordinal) || uid.Any(ch => ch > 127))
            throw Bad($"uid '{uid}' is not a Sysanix application image");
        // The product letter is checked against Products before any size or CRC check.
        if (!Products.ContainsKey(img.Product))
            throw Bad($"unknown product letter '{img.Product}'");
        // An application version word always has bit 0 set; Version drops that bit.
        if ((img.OadVersion & 1) != 1)
            throw Bad($"ver 0x{img.OadVersion:X4} is not an application (Image B) version");
        // The header length is in 4-byte words, so 0x0800 words must match a 8192-byte file
        // exactly.
        if (img.LengthWords * OadUuids.FlashWordSize != raw.Length)
            throw Bad($"header len {img.LengthWords} words != file size {raw.Length}");
        // Whole pages also make the size a multiple of 16, so BlockCount covers every byte with no
        // partial last block.
        if (raw.Length % PageSize != 0)
            throw Bad($"size {raw.Length} is not a whole number of 2 KB pages");
        if (raw.Length > MaxSize)
            throw Bad($"size {raw.Length} exceeds the application area ({MaxSize})");
        if (img.Crc1 != 0xFFFF)
            throw Bad("crc1 must be 0xFFFF in an OTA image");
        // 0x0000 and 0xFFFF are refused even when the computed CRC would match them.
        if (img.Crc0 == 0x0000 || img.Crc0 == 0xFFFF)
            throw Bad($"crc0 0x{img.Crc0:X4} is reserved");
        // The CRC starts at byte 4 because bytes 0..3 hold the two CRC words themselves.
        int computedCrc = OadCrc16.Compute(img.Bytes);
        if (computedCrc != img.Crc0)
            throw Bad($"CRC mismatch: header 0x{img.Crc0:X4}, data 0x{computedCrc:X4}");
        return img;
    }

    /// <summary>Known product letters.</summary>
    public static readonly IReadOnlyDictionary<char, string> Products =
        new Dictionary<char, string>
        {
            ['A'] = "Sysanix A",
            ['C'] = "Sysanix C Basic",
            ['P'] = "Sysanix PD / Laptops",
        };
}
