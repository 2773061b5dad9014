/*
 * Lenient JSON reading: trailing commas allowed, comments skipped rather than rejected.
 */
using System.Text.Json;

namespace AICockpit.Core;

public static class JsonOptionen
{
    public static readonly JsonDocumentOptions Lesen = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };
}
