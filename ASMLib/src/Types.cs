/// <summary>
/// Type codes. Each value is also the type's size in bytes, and "mov", "push", "pop", "add" and
/// the like followed by the value name the instruction of that size; Err is none of them.
/// </summary>
public static class Types
{
    public const byte Err = 0;
    public const byte Bool = 1;
    public const byte Char = 2;
    public const byte Z = 4;
    public const byte R = 8;
}
