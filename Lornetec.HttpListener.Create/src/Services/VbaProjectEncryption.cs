namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The Data Encryption a VBA project's PROJECT stream keeps its protection and visibility
/// states under (MS-OVBA 2.4.3): a seeded running XOR, undone here to read those states.
/// </summary>
internal static class VbaProjectEncryption
{
    /// <summary>The data a hex-written encrypted value holds, or null where it is not one.</summary>
    public static byte[]? Decrypt(string hex)
    {
        byte[] encrypted;
        try
        {
            encrypted = Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return null;
        }
        if (encrypted.Length < 7 || (encrypted[0] ^ encrypted[1]) != 2)
            return null;

        var seed = encrypted[0];
        int unencrypted1 = seed ^ encrypted[2], encrypted1 = encrypted[2], encrypted2 = encrypted[1];
        var at = 3;
        int Next()
        {
            var byteEnc = encrypted[at++];
            var plain = byteEnc ^ ((encrypted2 + unencrypted1) & 0xFF);
            (encrypted2, encrypted1, unencrypted1) = (encrypted1, byteEnc, plain);
            return plain;
        }

        // The ignored bytes only advance the state.
        var ignored = (seed & 6) / 2;
        if (encrypted.Length < at + ignored + 4)
            return null;
        for (var i = 0; i < ignored; i++)
            Next();
        long length = 0;
        for (var i = 0; i < 4; i++)
            length |= (long)Next() << (8 * i);
        if (encrypted.Length - at != length)
            return null;
        var data = new byte[length];
        for (var i = 0; i < length; i++)
            data[i] = (byte)Next();
        return data;
    }
}
