namespace TelnoMex.App.Controllers;

/// <summary>A page of results plus the total match count (for the pager's "X to Y of N").</summary>
public sealed record Paged<T>(List<T> Items, int Total);
