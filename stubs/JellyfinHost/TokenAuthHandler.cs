// Stand-in for the Jellyfin server's sign-in: a user's access token, sent in Jellyfin's header form
// (MediaBrowser Token="..."), signs the request in with the claim Jellyfin-UserId.
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace JellyfinHost;

public class TokenAuthHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, Users users)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "MediaBrowser";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.Count > 0
            ? Request.Headers.Authorization.ToString()
            : Request.Headers["X-Emby-Authorization"].ToString();
        var token = Regex.Match(header, "Token=\"([^\"]+)\"").Groups[1].Value;
        var user = users.ByToken(token);
        if (user is null) return Task.FromResult(AuthenticateResult.NoResult());

        var identity = new ClaimsIdentity([new Claim("Jellyfin-UserId", user.Id)], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
