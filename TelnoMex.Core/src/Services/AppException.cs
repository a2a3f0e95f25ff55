namespace TelnoMex.Core.Services;

/// <summary>A refusal meant for the user; Status is the HTTP status the server answers with.</summary>
public sealed class AppException(string message, int status = 400) : Exception(message)
{
    public int Status { get; } = status;
}
