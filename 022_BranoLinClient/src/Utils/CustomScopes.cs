/*
 * Names of the two custom scopes, mail and api.
 */
namespace BranoLin.Client.Utils;

public class CustomScopes
{
    public const string Mail = "mail";
    public const string Api = "api";
}
