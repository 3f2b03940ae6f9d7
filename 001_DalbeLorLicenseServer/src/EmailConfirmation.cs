/*
 * Checks that an email address is well formed and extracts its host as a lowercase ASCII domain.
 * Invalid input returns false with an empty domain. EmailConfirmation pairs an id with a token.
 */
using System.Globalization;
using System.Linq;
using System.Net.Mail;
namespace DalbeLor.LicenseServer;
public static class EmailSyntax
{ public static bool TryDomain(string email,out string domain)
 { domain="";
  if(string.IsNullOrWhiteSpace(email)||email.Length>254||email.Any(char.IsControl)
   ||!MailAddress.TryCreate(email,out var address)||address.Address!=email||address.User.Length>64)return false;
  try{domain=new IdnMapping().GetAscii(address.Host).ToLowerInvariant();}catch(ArgumentException){return false;}
  // The domain needs at least one dot, and each label must be 1 to 63 ASCII letters, digits or
  // hyphens that neither starts nor ends with a hyphen.
  return domain.Length<=253&&domain.Contains('.')&&domain.Split('.').All(x=>x.Length is>0 and <=63
   &&x[0]!='-'&&x[^1]!='-'&&x.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'));
 }
}
public sealed record EmailConfirmation(Guid Id,string Token);
