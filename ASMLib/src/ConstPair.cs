/// <summary>
/// Holds a constant's name and value, both kept as strings.
/// </summary>
public struct ConstPair{public string Name , Val;}
