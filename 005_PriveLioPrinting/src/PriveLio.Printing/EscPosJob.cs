namespace PriveLio.Printing;

/// <summary>A byte sequence to send to an ESC/POS printer, and what could not be encoded in it.</summary>
/// <param name="Bytes">The ESC/POS command bytes.</param>
/// <param name="HasUnsupportedCharacters">Whether any character could not be encoded in the printer code page.</param>
public sealed record EscPosJob(byte[] Bytes, bool HasUnsupportedCharacters);
