/*
 * Converts sync payload strings to and from compact text: Compress deflates the UTF-8 bytes,
 * base64-encodes them and adds the "Z:" prefix, and Decompress reverses this only for prefixed
 * strings, so plain payloads still read back unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace JaldaRel.SkillTree;

/// <summary>deflate + base64 동기화 payload 코덱. "Z:" 접두사가 없는 문자열은 그대로 통과.</summary>
internal static class SyncPayloadCodec
{
    private const string Prefix = "Z:";

    internal static string Compress(string text, string label)
    {
        // Null or empty input comes back unprefixed, which Decompress also passes through.
        if (string.IsNullOrEmpty(text)) return text;
        var raw = Encoding.UTF8.GetBytes(text);
        using var ms = new MemoryStream();
        // leaveOpen is true so ms stays readable after the deflate stream closes.
        using var def = new DeflateStream(ms, CompressionMode.Compress, true);
        def.Write(raw, 0, raw.Length);
        // Closing flushes the last deflate block; reading ms before this would give truncated
        // data.
        def.Close();
        var packed = Prefix + Convert.ToBase64String(ms.ToArray());
        Plugin.Log.LogDebug($"[SyncPayload] {label} 압축: {raw.Length}B → {packed.Length}B");
        return packed;
    }

    internal static string Decompress(string payload)
    {
        if (string.IsNullOrEmpty(payload) || !payload.StartsWith(Prefix, StringComparison.Ordinal)) return payload;
        var data = Convert.FromBase64String(payload.Substring(Prefix.Length));
        using var ms = new MemoryStream(data);
        using var def = new DeflateStream(ms, CompressionMode.Decompress);
        using var outp = new MemoryStream();
        def.CopyTo(outp);
        return Encoding.UTF8.GetString(outp.ToArray());
    }
}
