// Stand-in for the Active Directory domain controller behind System.DirectoryServices: the directory
// (objects by distinguished name, each with its attributes) lives in a JSON file, read and written
// whole under one lock for every operation. memberOf and distinguishedName are computed, as AD does;
// moving, renaming or deleting an object updates the groups' member values; passwords are kept only as
// a hash in unicodePwd, which no read returns. The file is named by DIRECTORY_STANDIN_FILE (default
// ActiveDirectory.json in the current folder):
//   { "minPasswordLength": 7,
//     "objects": [ { "dn": "DC=ship,DC=local", "objectClass": ["top", "domainDNS"] },
//                  { "dn": "CN=admin,CN=Users,DC=ship,DC=local", "objectClass": ["top", "person", "organizationalPerson", "user"],
//                    "sAMAccountName": ["admin"], "userAccountControl": [512], "unicodePwd": ["sha256:<hex of SHA-256 of the UTF-16LE password>"] } ] }
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.DirectoryServices;

internal sealed class DirectoryObject
{
    public string Dn { get; set; } = "";
    public Dictionary<string, List<object>> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<object> Get(string name) => Attributes.TryGetValue(name, out var values) ? values : [];
    public bool Has(string name, string value) => Get(name).Any(v => string.Equals(v.ToString(), value, StringComparison.OrdinalIgnoreCase));
}

internal sealed class DirectoryStore
{
    public const string FileVariable = "DIRECTORY_STANDIN_FILE";
    private const int AccountDisabled = 0x2;
    private const int PasswordNotRequired = 0x20;
    private static readonly object Gate = new();

    public int MinPasswordLength { get; private set; } = 7;
    public List<DirectoryObject> Objects { get; } = [];

    public static string FilePath => Environment.GetEnvironmentVariable(FileVariable) is { Length: > 0 } path
        ? path
        : Path.Combine(Directory.GetCurrentDirectory(), "ActiveDirectory.json");

    public static T Read<T>(Func<DirectoryStore, T> read)
    {
        lock (Gate) return read(Load());
    }

    public static T Write<T>(Func<DirectoryStore, T> change)
    {
        lock (Gate)
        {
            var store = Load();
            var result = change(store);
            store.Save();
            return result;
        }
    }

    private static DirectoryStore Load()
    {
        if (!File.Exists(FilePath))
            throw new DirectoryServicesCOMException("The server is not operational.", unchecked((int)0x8007203A), 0);

        var root = JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject();
        var store = new DirectoryStore();
        if (root["minPasswordLength"] is JsonValue min) store.MinPasswordLength = min.GetValue<int>();
        foreach (var node in root["objects"]?.AsArray() ?? [])
        {
            var obj = new DirectoryObject { Dn = node!["dn"]!.GetValue<string>() };
            foreach (var (name, value) in node.AsObject())
            {
                if (name == "dn") continue;
                var values = value is JsonArray array ? array.ToList() : [value];
                obj.Attributes[name] = values.Select(v => v!.GetValueKind() == JsonValueKind.Number ? (object)v.GetValue<int>() : v.GetValue<string>()).ToList();
            }
            store.Objects.Add(obj);
        }
        return store;
    }

    private void Save()
    {
        var objects = new JsonArray();
        foreach (var obj in Objects)
        {
            var node = new JsonObject { ["dn"] = obj.Dn };
            foreach (var (name, values) in obj.Attributes)
                node[name] = new JsonArray(values.Select(v => v is int i ? JsonValue.Create(i) : (JsonNode)JsonValue.Create(v.ToString())).ToArray());
            objects.Add(node);
        }
        var root = new JsonObject { ["minPasswordLength"] = MinPasswordLength, ["objects"] = objects };
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, FilePath, true);
    }

    public DirectoryObject Find(string dn) =>
        Objects.FirstOrDefault(o => string.Equals(o.Dn, dn, StringComparison.OrdinalIgnoreCase));

    public DirectoryObject Get(string dn) => Find(dn) ?? throw NoSuchObject();

    public IEnumerable<DirectoryObject> Subtree(string dn) =>
        Objects.Where(o => string.Equals(o.Dn, dn, StringComparison.OrdinalIgnoreCase) || IsUnder(o.Dn, dn));

    /// <summary>The attributes a read returns: the stored ones but unicodePwd, plus the computed ones.</summary>
    public Dictionary<string, List<object>> View(DirectoryObject obj)
    {
        var view = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, values) in obj.Attributes)
            if (!name.Equals("unicodePwd", StringComparison.OrdinalIgnoreCase)) view[name] = values.ToList();
        view["distinguishedName"] = [obj.Dn];
        var memberOf = Objects.Where(g => g.Has("member", obj.Dn)).Select(g => (object)g.Dn).ToList();
        if (memberOf.Count > 0) view["memberOf"] = memberOf;
        return view;
    }

    /// <summary>Checks a bind: the user named by sAMAccountName, DOMAIN\sAMAccountName, UPN or DN, enabled, with this password.</summary>
    public void Authenticate(string username, string password)
    {
        var name = username ?? "";
        var sam = name.Contains('\\') ? name[(name.IndexOf('\\') + 1)..] : name;
        var user = Objects.FirstOrDefault(o => o.Has("sAMAccountName", sam) || o.Has("userPrincipalName", name)
                                              || string.Equals(o.Dn, name, StringComparison.OrdinalIgnoreCase));
        if (user == null || !user.Has("unicodePwd", Hash(password ?? "")) || (UserAccountControl(user) & AccountDisabled) != 0)
            throw new DirectoryServicesCOMException("The user name or password is incorrect.", unchecked((int)0x8007052E), 0x52E);
    }

    public static int UserAccountControl(DirectoryObject obj) =>
        obj.Get("userAccountControl").FirstOrDefault() is int value ? value : 0;

    /// <summary>Sets a password after the domain's policy (minimum length) accepted it.</summary>
    public void SetPassword(DirectoryObject obj, string password, bool throughInvoke)
    {
        if ((password ?? "").Length < MinPasswordLength)
        {
            const string message = "The password does not meet the password policy requirements.";
            if (throughInvoke) throw new System.Runtime.InteropServices.COMException(message, unchecked((int)0x800708C5));
            throw new DirectoryServicesCOMException(message, unchecked((int)0x8007052D), 0x52D);
        }
        obj.Attributes["unicodePwd"] = [Hash(password)];
    }

    /// <summary>A new user that is enabled and requires a password must come with one (AD: WILL_NOT_PERFORM, 0000052D).</summary>
    public static void CheckNewUserPassword(DirectoryObject obj)
    {
        var uac = UserAccountControl(obj);
        if (obj.Has("objectClass", "user") && !obj.Attributes.ContainsKey("unicodePwd")
            && (uac & (AccountDisabled | PasswordNotRequired)) == 0)
            throw new DirectoryServicesCOMException("The server is unwilling to process the request.", unchecked((int)0x80072035), 0x52D);
    }

    /// <summary>Gives an object (and everything under it) a new DN; the groups' member values follow.</summary>
    public void ChangeDn(DirectoryObject obj, string newDn)
    {
        if (Find(newDn) != null) throw AlreadyExists();
        var oldDn = obj.Dn;
        foreach (var o in Subtree(oldDn).ToList())
        {
            var renamed = string.Equals(o.Dn, oldDn, StringComparison.OrdinalIgnoreCase) ? newDn : o.Dn[..^oldDn.Length] + newDn;
            foreach (var group in Objects.Where(g => g.Has("member", o.Dn)))
                group.Attributes["member"] = group.Get("member").Select(m => string.Equals(m.ToString(), o.Dn, StringComparison.OrdinalIgnoreCase) ? renamed : m).ToList();
            o.Dn = renamed;
        }
    }

    public void DeleteTree(DirectoryObject obj)
    {
        foreach (var o in Subtree(obj.Dn).ToList())
        {
            Objects.Remove(o);
            foreach (var group in Objects.Where(g => g.Has("member", o.Dn)))
                group.Attributes["member"] = group.Get("member").Where(m => !string.Equals(m.ToString(), o.Dn, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    public static string Hash(string password) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.Unicode.GetBytes(password)));

    public static bool IsUnder(string dn, string parentDn) =>
        dn.EndsWith("," + parentDn, StringComparison.OrdinalIgnoreCase);

    public static DirectoryServicesCOMException NoSuchObject() =>
        new("There is no such object on the server.", unchecked((int)0x80072030), 0x208D);

    public static DirectoryServicesCOMException AlreadyExists() =>
        new("The object already exists.", unchecked((int)0x80071392), 0x2071);

    /// <summary>Splits "CN=a\,b,OU=x,DC=y" into "CN=a\,b" and "OU=x,DC=y" (escaped commas stay).</summary>
    public static (string Rdn, string Parent) SplitDn(string dn)
    {
        for (var i = 0; i < dn.Length; i++)
        {
            if (dn[i] == '\\') i++;
            else if (dn[i] == ',') return (dn[..i], dn[(i + 1)..]);
        }
        return (dn, "");
    }

    /// <summary>The value of an RDN ("CN=a\,b" gives "a,b"), escapes undone.</summary>
    public static string RdnValue(string rdn) => Unescape(rdn[(rdn.IndexOf('=') + 1)..]);

    public static string Unescape(string value) =>
        Regex.Replace(value, @"\\([0-9A-Fa-f]{2}|.)", m => m.Groups[1].Value.Length == 2
            ? ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()
            : m.Groups[1].Value);
}
