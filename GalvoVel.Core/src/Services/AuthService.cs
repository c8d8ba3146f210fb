/*
 * Decides whether a proxy client may connect under the configured AuthMode, and returns an
 * AuthResult that carries the matched account when user credentials were checked.
 * AuthenticateAsync runs its checks in a fixed order: the IP allow-list, then the MAC allow-list,
 * then the account lookup with its per-account limits, and last the ScheduleService time window.
 * The first check that fails returns a failure with its message. NeedsIp, NeedsMac and NeedsUser
 * map each combined mode to the checks it includes, and IpAllowed uses CidrMatch for range
 * entries.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

public class AuthService
{
    private readonly ProxySettings _settings;
    private readonly ScheduleService _schedule;

    public AuthService(ProxySettings settings, ScheduleService schedule)
    {
        _settings = settings;
        _schedule = schedule;
    }

    public async Task<AuthResult> AuthenticateAsync(string clientIp, string? mac, string? user, string? pass, string protocol)
    {
        // AuthMode.None skips every check, including the schedule, and succeeds with no account.
        if (_settings.AuthMode == AuthMode.None)
            return Ok(null);

        // A MAC passed in by the caller is kept as is. Otherwise it is looked up from the client
        // IP in every mode except None, including modes that do not check the MAC, so the
        // per-account AllowedMac check below also sees a resolved value.
        mac ??= await MacResolver.ResolveAsync(clientIp);

        if (NeedsIp() && !IpAllowed(clientIp))
            return Fail("IP izinli değil");

        if (NeedsMac())
        {
            if (string.IsNullOrEmpty(mac))
                return Fail("MAC adresi alınamadı");
            // An empty MAC allow-list accepts any MAC that could be resolved; in MAC modes only a
            // missing MAC fails.
            if (_settings.AllowedMacAddresses.Count > 0 &&
                !_settings.AllowedMacAddresses.Any(m => MacResolver.Matches(mac!, m)))
                return Fail("MAC izinli değil");
        }

        ProxyAccount? account = null;
        if (NeedsUser())
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
                return Fail("Kimlik bilgisi gerekli");
            account = _settings.Accounts.FirstOrDefault(a =>
                a.Enabled &&
                string.Equals(a.Username, user, StringComparison.OrdinalIgnoreCase) &&
                a.Password == pass);
            if (account == null)
                return Fail("Geçersiz kullanıcı/şifre");

            // Reaching AutoDisableAt switches the shared account object to disabled. Later lookups
            // then skip the account because of the Enabled filter and report invalid credentials
            // instead of this message.
            if (account.AutoDisableAt != null && account.AutoDisableAt <= DateTime.Now)
            {
                account.Enabled = false;
                return Fail("Hesap otomatik devre dışı");
            }
            if (account.ExpiresAt != null && account.ExpiresAt < DateTime.Now)
                return Fail("Hesap süresi dolmuş");
            if (!string.IsNullOrEmpty(account.AllowedIp) && account.AllowedIp != clientIp)
                return Fail("IP bu hesap için geçerli değil");
            if (!string.IsNullOrEmpty(account.AllowedMac) && !MacResolver.Matches(mac!, account.AllowedMac!))
                return Fail("MAC bu hesap için geçerli değil");
            if (account.AllowedProtocols.Count > 0 &&
                !account.AllowedProtocols.Any(p => string.Equals(p, protocol, StringComparison.OrdinalIgnoreCase)))
                return Fail("Protokol " + protocol + " izinli değil");

            // The account is passed in so that its own schedule, when set, takes precedence over
            // the global one.
            var sched = _schedule.Check(account);
            if (!sched.Ok)
                return Fail(sched.Reason ?? "Zaman kısıtı");
        }
        else
        {
            // Without user checks there is no account, so only the global schedule can refuse the
            // connection.
            var sched = _schedule.Check(null);
            if (!sched.Ok)
                return Fail(sched.Reason ?? "Zaman kısıtı");
        }

        return Ok(account);
    }

    private bool NeedsIp() =>
        _settings.AuthMode is AuthMode.IpAddress or AuthMode.IpAndUserPassword
            or AuthMode.IpAndMac or AuthMode.IpMacAndUserPassword;

    private bool NeedsMac() =>
        _settings.AuthMode is AuthMode.MacAddress or AuthMode.MacAndUserPassword
            or AuthMode.IpAndMac or AuthMode.IpMacAndUserPassword;

    public bool NeedsUser() =>
        _settings.AuthMode is AuthMode.UserPassword or AuthMode.IpAndUserPassword
            or AuthMode.MacAndUserPassword or AuthMode.IpMacAndUserPassword;

    private bool IpAllowed(string ip)
    {
        // An empty range list allows every client. An address that does not parse is refused, even
        // if a listed entry equals it as text.
        if (_settings.AllowedIpRanges.Count == 0)
            return true;
        if (!IPAddress.TryParse(ip, out var addr))
            return false;

        foreach (var entry in _settings.AllowedIpRanges)
        {
            if (entry == ip)
                return true;
            if (entry.Contains('/'))
            {
                if (CidrMatch(addr, entry))
                    return true;
            }
        }
        return false;
    }

    private static bool CidrMatch(IPAddress ip, string cidr)
    {
        var parts = cidr.Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var net))
            return false;
        if (!int.TryParse(parts[1], out var bits))
            return false;
        var ipBytes = ip.GetAddressBytes();
        var netBytes = net.GetAddressBytes();
        if (ipBytes.Length != netBytes.Length)
            return false;
        if (bits < 0 || bits > ipBytes.Length * 8)
            return false;
        int fullBytes = bits / 8;
        int rem = bits % 8;
        for (int i = 0; i < fullBytes; i++)
            if (ipBytes[i] != netBytes[i])
                return false;
        if (rem > 0 && fullBytes < ipBytes.Length)
        {
            int mask = 0xFF << (8 - rem);
            if ((ipBytes[fullBytes] & mask) != (netBytes[fullBytes] & mask))
                return false;
        }
        return true;
    }

    private static AuthResult Ok(ProxyAccount? a) => new()
    {
        Success = true,
        Account = a,
        Username = a?.Username
    };

    private static AuthResult Fail(string e) => new()
    {
        Success = false,
        Error = e
    };
}
