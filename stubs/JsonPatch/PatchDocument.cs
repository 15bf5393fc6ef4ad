// Stand-in for the JSON Patch library's PatchDocument (Parse, ApplyTo a JToken): a thin front to the served package
// Microsoft.AspNetCore.JsonPatch, which does the patching (RFC 6902) on Json.NET tokens.
using Microsoft.AspNetCore.JsonPatch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class PatchDocument
{
	readonly JsonPatchDocument document;

	PatchDocument(JsonPatchDocument document) { this.document = document; }

	/// <summary>Reads a JSON array of patch operations.</summary>
	public static PatchDocument Parse(string json)
	{
		return new PatchDocument(JsonConvert.DeserializeObject<JsonPatchDocument>(json));
	}

	/// <summary>Applies the operations, in order, to the token tree in place.</summary>
	public void ApplyTo(JToken target)
	{
		document.ApplyTo(target);
	}
}
