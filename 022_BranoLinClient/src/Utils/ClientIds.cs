/*
 * Holds the client id strings that the worker uses when it requests secrets and registers
 * applications, and that handlers compare against.
 */
namespace BranoLin.Client.Utils;

/// <summary>
/// Well-known OpenIddict application client ids.
/// </summary>
public static class ClientIds
{
    public const string Roundcube = "roundcube";
    public const string Imap = "imap";
    public const string Ldap = "ldap";
    public const string ShipApi = "shipapi";
    public const string Smtp = "smtp";
    public const string Pop3 = "pop3";
    public const string ShipGui = "shipgui";
    public const string EmailClient = "emailclient";
    public const string WorkspaceNative = "workspace-native";

    /// <summary>
    /// All lists eight ids; WorkspaceNative is not among them.
    /// </summary>
    public static string[] All => [Roundcube, Imap, Ldap, ShipApi, Smtp, Pop3, ShipGui, EmailClient];
}
