namespace CydeNor;

/// <summary>What the lobby needs to start a module: its program beside the lobby, and whether it plays online.</summary>
public sealed record GameDefinition(string Program, bool Online);
