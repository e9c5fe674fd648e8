/*
 * Passage preview reply: engine-reported count, page and scene object.
 */
using System.Text.Json.Nodes;
namespace Fenneza.Library;
public sealed record PassagePreview(int Count, int Page, JsonObject Scene);
