namespace Lornetec.CDiff;

/// <summary>One step of an <see cref="EditScript"/>: text both sides keep, or text one side has in place of the other's.</summary>
public abstract record Edit;

/// <summary>A stretch both texts have.</summary>
public sealed record Equal(ReadOnlyMemory<char> Eq) : Edit;

/// <summary>A stretch of the first text (<see cref="Del"/>) standing where the second has <see cref="Ins"/>; either may be empty.</summary>
public sealed record DelIns(ReadOnlyMemory<char> Del, ReadOnlyMemory<char> Ins) : Edit;
