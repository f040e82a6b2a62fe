using CrossScreen.Core.Abstractions;
using CrossScreen.Core.Protocol;

namespace CrossScreen.Core.Media;

/// <summary>Splits and rebuilds H.264 Annex B byte streams (start-code delimited NAL units).</summary>
public static class AnnexBNalParser
{
    private static readonly byte[] StartCode = [0, 0, 0, 1];

    /// <summary>
    /// Splits on 3- and 4-byte start codes; the zero byte before a 4-byte start code and any other
    /// trailing zeros belong to no NAL unit. Empty units are skipped.
    /// </summary>
    public static List<EncodedNalUnit> ParseNalUnits(byte[] annexB)
    {
        var units = new List<EncodedNalUnit>();
        int start = -1;
        int i = 0;
        while (i + 2 < annexB.Length)
        {
            if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1)
            {
                if (start >= 0) AddUnit(units, annexB, start, i);
                i += 3;
                start = i;
                continue;
            }
            i++;
        }

        if (start >= 0) AddUnit(units, annexB, start, annexB.Length);
        return units;
    }

    private static void AddUnit(List<EncodedNalUnit> units, byte[] source, int start, int end)
    {
        while (end > start && source[end - 1] == 0) end--;
        if (end <= start) return;
        units.Add(new EncodedNalUnit((byte)(source[start] & 0x1F), source[start..end]));
    }

    /// <summary>
    /// Remembers the latest SPS and PPS seen. An access unit with an IDR but without SPS or PPS gets
    /// a new list with the cached ones before its first IDR; otherwise the same list is returned.
    /// </summary>
    public static IReadOnlyList<EncodedNalUnit> NormalizeWithParameterSets(
        IReadOnlyList<EncodedNalUnit> units, ref byte[]? cachedSps, ref byte[]? cachedPps)
    {
        bool hasSps = false, hasPps = false;
        int firstIdr = -1;
        for (int i = 0; i < units.Count; i++)
        {
            switch (units[i].NalType)
            {
                case ProtocolConstants.NalTypeSps: cachedSps = units[i].Data; hasSps = true; break;
                case ProtocolConstants.NalTypePps: cachedPps = units[i].Data; hasPps = true; break;
                case ProtocolConstants.NalTypeIdr when firstIdr < 0: firstIdr = i; break;
            }
        }

        if (firstIdr < 0 || (hasSps && hasPps) || cachedSps is null || cachedPps is null)
        {
            return units;
        }

        var normalized = new List<EncodedNalUnit>(units.Count + 2);
        for (int i = 0; i < units.Count; i++)
        {
            if (i == firstIdr)
            {
                if (!hasSps) normalized.Add(new EncodedNalUnit(ProtocolConstants.NalTypeSps, cachedSps));
                if (!hasPps) normalized.Add(new EncodedNalUnit(ProtocolConstants.NalTypePps, cachedPps));
            }
            normalized.Add(units[i]);
        }
        return normalized;
    }

    public static byte[] BuildAnnexB(IReadOnlyList<EncodedNalUnit> units)
    {
        var stream = new MemoryStream();
        foreach (var unit in units)
        {
            stream.Write(StartCode);
            stream.Write(unit.Data);
        }
        return stream.ToArray();
    }

    public static bool ContainsIdr(IReadOnlyList<EncodedNalUnit> units) =>
        units.Any(u => u.NalType == ProtocolConstants.NalTypeIdr);
}
