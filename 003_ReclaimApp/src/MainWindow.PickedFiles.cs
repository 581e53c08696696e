using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;

namespace Reclaim.App;

public sealed partial class MainWindow
{
    // What a support reply sent as a JSON request needs of the strip of files.
    private sealed partial class PickedFiles
    {
        public void ClearProblem() => Problem.Visibility = Visibility.Collapsed;

        /// <summary>The names of the files, as the request lists them.</summary>
        public JsonArray NamesJson() => new(Items.Select(i => (JsonNode?)JsonValue.Create(i.Name)).ToArray());

        /// <summary>Says why the desk refused the files: "too" for too large, "type" for a kind it does not take.</summary>
        public void ShowProblem(string code, string limits)
            => Say(Str.Get(code == "too" ? "Attach.DeskTooBig" : "Attach.DeskType") + " " + limits);

        /// <summary>Puts the files themselves in the request, as its uploads.</summary>
        public static void AttachRequest(JsonObject request, PickedFiles picked)
            => request["uploads"] = JsonSerializer.SerializeToNode(picked.ToUploads(), SupportJson.Default.IReadOnlyListUpload);
    }
}
