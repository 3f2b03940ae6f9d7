namespace DalbeLor.LicenseServer;
public sealed record LicenseSetupRequest(string Token);
public sealed record LicenseSetupContact(string Email,string Company,ContactDetails Contact)
 { public string? DeviceLabel { get; init; } }
public sealed record LicenseSetupDetails(string Key,string Email,string Company,
 ContactDetails Contact,string PortalLink)
 { public string? DeviceLabel { get; init; } }
public static class LicenseSetupLink
{ public const string Scheme="alrivan"; public const string InstalledScheme="alrivan-installed";
 public static string Native(string token)
 { if(!Protocol.IsHash(token))throw new ArgumentException("Ungültiger Einrichtungscode.");
  return $"{Scheme}://setup/{token}"; }
 public static string? Parse(string value)
 { if(value.Length>180||!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme is not(Scheme or InstalledScheme)
   ||u.Host!="setup"||u.UserInfo.Length>0||!u.IsDefaultPort||u.Query.Length>0||u.Fragment.Length>0) return null;
  var result=u.AbsolutePath.TrimStart('/');
  // Comparing the raw path with "/" plus the token rejects extra leading slashes such as
  // "//token", which TrimStart alone would accept.
  return Protocol.IsHash(result)&&u.AbsolutePath=="/"+result?result:null; }
}
