using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using static System.StringComparison;

namespace Fenneza.Backup;

public sealed record DriveEntry(
    String Id, String Name, String Path, Int64 Size,
    DateTimeOffset? Modified = null, String? Md5 = null);
public sealed record DriveStorage(Int64 Used, Int64? Limit);
