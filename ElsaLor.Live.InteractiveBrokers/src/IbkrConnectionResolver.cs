namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>
/// The operator's non-secret IBKR connection settings, resolved for one session: which Gateway to dial and
/// which account it holds. Secrets (the Gateway's login) never land here — Gateway carries them.
/// </summary>
/// <param name="Host">Gateway host name; a hostname or IP.</param>
/// <param name="Port">Gateway API port; the paper port differs from live's.</param>
/// <param name="ClientId">The API client id of this connection.</param>
/// <param name="Account">The account under it; null when the login resolves to exactly one account.</param>
public sealed record IbkrConnectionOptions(string Host, int Port, int ClientId, string? Account);

/// <summary>
/// Resolves an <see cref="IbkrConnectionOptions"/> from the session's dedicated Gateway settings JSON
/// (`{"host","port","clientId","accountId"}`) plus command-line overrides, which always win.
/// <list type="bullet">
/// <item>Host: override, else the settings <c>host</c>, else <c>127.0.0.1</c> — same-host Gateway reaches over loopback.</item>
/// <item>Port: override, else the settings <c>port</c>, else <c>4002</c> (the Gateway paper port).</item>
/// <item>ClientId: override, else the settings <c>clientId</c>, else <c>1</c>.</item>
/// <item>Account: override, else the settings <c>accountId</c>; null lets Gateway's single-account login carry it.</item>
/// </list>
/// </summary>
public static class IbkrConnectionResolver
{
    // The literal the connection card stores for the host until the operator types one.
    private const string Placeholder = "CHANGE_ME";

    /// <summary>Resolves the connection for a session from its settings JSON, then overrides.</summary>
    public static IbkrConnectionOptions Resolve(string settingsJson, IbkrConnectionOptions? overrides = null)
    {
        var settings = IbkrSettingsJson.Parse(settingsJson);
        // With an overrides record present, its Host wins unless it is null. Clean turns a blank
        // or placeholder host into null, so the loopback default applies.
        var host = overrides?.Host ?? Clean(settings.String("host")) ?? "127.0.0.1";
        // Port and ClientId are plain ints, so once overrides is passed they always come from it.
        // The settings values and the 4002 and 1 defaults apply only when no overrides record is
        // given.
        var port = overrides?.Port ?? settings.Int("port") ?? 4002;
        var clientId = overrides?.ClientId ?? settings.Int("clientId") ?? 1;
        // Account has no default. A null account is passed on as it stands, leaving the account to
        // the Gateway login.
        var account = overrides?.Account ?? Clean(settings.String("accountId"));
        return new IbkrConnectionOptions(host, port, clientId, account);
    }

    // An unfilled, whitespace or placeholder value is no value at all.
    private static string? Clean(string? v) =>
        string.IsNullOrWhiteSpace(v) || v.Trim() == Placeholder ? null : v.Trim();
}
