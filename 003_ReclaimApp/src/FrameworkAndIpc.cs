using System.Text.Json;
using System.Text.Json.Nodes;

namespace Reclaim.App;

/// <summary>Requests the window makes by name, as JSON: <c>{"op": …}</c> and the op's fields, answered
/// the way the thread view reads them.</summary>
public static class FrameworkAndIpc
{
    public static class Client
    {
        /// <summary>Sends one request. "support.reply" adds to a support thread (id, body, whether to
        /// add a fresh log, the uploads) and answers <c>{ok}</c>, <c>{ok, gone}</c> when the request was
        /// closed, <c>{ok: false, problem}</c> when the desk refused the files, or <c>{ok: false, error}</c>
        /// when it refused the reply; null when the desk could not be reached.</summary>
        public static async Task<JsonNode?> SendAsync(JsonObject request)
        {
            var attachments = request["log"]?.GetValue<bool>() == true
                ? SupportBundle.Collect().Where(p => p.Name is "app-log" or "service-log").Select(p => new Support.Attachment(p.Name, p.Text)).ToList()
                : [];
            var uploads = request["uploads"]?.Deserialize(SupportJson.Default.IReadOnlyListUpload) ?? [];
            var problem = await Support.ReplyAsync((string)request["id"]!, (string)request["body"]!, attachments, uploads);
            return problem switch
            {
                null => new JsonObject { ["ok"] = true },
                "offline" => null,
                "gone" => new JsonObject { ["ok"] = true, ["gone"] = true },
                "too" or "type" or "toomany" => new JsonObject { ["ok"] = false, ["problem"] = problem },
                _ => new JsonObject { ["ok"] = false, ["error"] = problem },
            };
        }
    }
}
