namespace Cashier.Licensing;

/// <summary>Transformarea aplicată fișierului de stare la scriere și la citire.</summary>
internal static class Protect
{
    /// <summary>
    /// Applied to the whole serialized state before Save writes it.
    /// </summary>
    public static byte[] ProtectBytes(byte[] data)
    {
        return data;
    }

    /// <summary>
    /// Must undo ProtectBytes, or Load falls back to an empty state.
    /// </summary>
    public static byte[] Unprotect(byte[] data)
    {
        return data;
    }
}
