/*
 * Shared web-default (camelCase) JSON options used for every bridge reply.
 */
using System.Text.Json;

namespace TelnoMex.App.Desktop;

/// <summary>camelCase JSON used for every chrome.webview message.</summary>
internal static class Json
{
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
}
