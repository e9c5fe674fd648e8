using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenneza.Backup;

/// <summary>Loads and saves the account a backup is kept under.</summary>
public interface IGoogleVault
{
    GoogleAccount Load();
    void Save(GoogleAccount account);
}
